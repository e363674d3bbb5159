// Part of the game-server stand-in (not a core type): loads mod assemblies from the mods folder,
// registers [Injectable] types, runs IOnLoad hooks and dispatches StaticRouter routes.
using System.Reflection;
using System.Runtime.Loader;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Models.Alderel.Mod;
using CydeLia.Server.Core.Models.Common;
using Microsoft.Extensions.DependencyInjection;

namespace CydeLia.Server.StandIn;

/// <summary>One loaded mod: its folder, its assemblies and its metadata.</summary>
public sealed record LoadedMod(string Directory, IModMetadata Metadata, IReadOnlyList<Assembly> Assemblies);

public static partial class ModLoader
{
    private static readonly List<string> ProbeDirectories = [];

    static ModLoader()
    {
        // A mod's own dependencies (not part of the host) are found in the mod folders.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            lock (ProbeDirectories)
            {
                var path = ProbeDirectories.Select(d => Path.Combine(d, name.Name + ".dll")).FirstOrDefault(File.Exists);
                return path == null ? null : context.LoadFromAssemblyPath(path);
            }
        };
    }

    /// <summary>Loads every mod subfolder of modsDirectory that holds a public IModMetadata class.</summary>
    public static List<LoadedMod> LoadMods(string modsDirectory, Action<string>? log = null)
    {
        var mods = new List<LoadedMod>();
        if (!Directory.Exists(modsDirectory))
        {
            log?.Invoke($"No mods folder at {modsDirectory}");
            return mods;
        }

        foreach (var dir in Directory.GetDirectories(modsDirectory).OrderBy(d => d, StringComparer.Ordinal))
        {
            lock (ProbeDirectories)
            {
                if (!ProbeDirectories.Contains(dir)) ProbeDirectories.Add(dir);
            }

            var assemblies = new List<Assembly>();
            foreach (var file in Directory.GetFiles(dir, "*.dll"))
            {
                var assembly = LoadAssembly(file);
                if (assembly != null && ReferencesCore(assembly)) assemblies.Add(assembly);
            }

            var metadataType = assemblies.SelectMany(SafeTypes)
                .FirstOrDefault(t => t is { IsPublic: true, IsAbstract: false } && typeof(IModMetadata).IsAssignableFrom(t));
            if (metadataType == null)
            {
                log?.Invoke($"Skipped {dir}: no public IModMetadata class");
                continue;
            }

            var metadata = (IModMetadata)Activator.CreateInstance(metadataType)!;
            mods.Add(new LoadedMod(dir, metadata, assemblies));
            log?.Invoke($"Loaded mod {metadata.Name ?? metadataType.Assembly.GetName().Name} {metadata.Version} from {dir}");
        }

        return mods;
    }

    /// <summary>
    /// Registers every [Injectable] class of the assemblies, in TypePriority order (lowest first), with its lifetime,
    /// as itself and as each of its own interfaces and base classes (so IOnLoad and StaticRouter collect them).
    /// </summary>
    public static void RegisterInjectables(IServiceCollection services, IEnumerable<Assembly> assemblies)
    {
        var types = assemblies.Distinct().SelectMany(SafeTypes)
            .Select(t => (Type: t, Attribute: t.GetCustomAttribute<InjectableAttribute>(false)))
            .Where(x => x.Attribute != null && x.Type is { IsClass: true, IsAbstract: false })
            .OrderBy(x => x.Attribute!.TypePriority)
            .ToList();

        foreach (var (type, attribute) in types)
        {
            var lifetime = attribute!.InjectionType switch
            {
                InjectionType.Transient => ServiceLifetime.Transient,
                InjectionType.Scoped => ServiceLifetime.Scoped,
                _ => ServiceLifetime.Singleton
            };

            if (type.IsGenericTypeDefinition)
            {
                foreach (var service in ServiceTypes(type).Where(s => s.IsGenericType))
                {
                    services.Add(new ServiceDescriptor(service.GetGenericTypeDefinition(), type, lifetime));
                }

                continue;
            }

            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var service in ServiceTypes(type))
            {
                services.Add(new ServiceDescriptor(service, sp => sp.GetRequiredService(type), lifetime));
            }
        }
    }

    /// <summary>Runs every IOnLoad in registration (TypePriority) order, within one scope.</summary>
    public static async Task RunOnLoadAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        await using var scope = services.CreateAsyncScope();
        foreach (var onLoad in scope.ServiceProvider.GetServices<IOnLoad>())
        {
            await onLoad.OnLoadAsync(cancellationToken);
        }
    }

    /// <summary>Answers a POST: the first StaticRouter with a route of exactly this URL; null when none has it.</summary>
    public static async ValueTask<string?> DispatchAsync(IServiceProvider services, string url, string? body, MongoId sessionId,
        CancellationToken cancellationToken = default)
    {
        var router = services.GetServices<StaticRouter>().FirstOrDefault(r => r.CanHandle(url));
        return router == null ? null : await router.HandleAsync(url, body, sessionId, string.Empty, cancellationToken);
    }

    private static IEnumerable<Type> ServiceTypes(Type type)
    {
        var interfaces = type.GetInterfaces().Where(i => !IsFramework(i));
        var bases = new List<Type>();
        for (var b = type.BaseType; b != null && !IsFramework(b); b = b.BaseType) bases.Add(b);
        return interfaces.Concat(bases);
    }

    private static bool IsFramework(Type t) =>
        t.Namespace == null || t.Namespace.StartsWith("System", StringComparison.Ordinal) || t.Namespace.StartsWith("Microsoft", StringComparison.Ordinal);

    private static Assembly? LoadAssembly(string file)
    {
        AssemblyName name;
        try
        {
            name = AssemblyName.GetAssemblyName(file);
        }
        catch (BadImageFormatException)
        {
            return null; // a native library
        }

        // The host's own copy (or an already loaded one) wins over a copy in the mod folder.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name) && a.GetName().Name == name.Name);
        if (loaded != null) return loaded;
        try
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyName(name);
        }
        catch (FileNotFoundException)
        {
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
        }
    }

    private static bool ReferencesCore(Assembly assembly)
    {
        var core = typeof(ModLoader).Assembly.GetName().Name;
        return assembly.GetName().Name != core && assembly.GetReferencedAssemblies().Any(r => r.Name == core);
    }

    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }
}
