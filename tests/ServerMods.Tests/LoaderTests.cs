using System.Net;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.StandIn;
using Microsoft.Extensions.DependencyInjection;

namespace ServerMods.Tests;

public static class LoadCalls
{
    public static readonly List<string> Names = [];
}

[Injectable(TypePriority = 500)]
public class LateLoad : IOnLoad
{
    public Task OnLoadAsync(CancellationToken cancellationToken)
    {
        LoadCalls.Names.Add("late");
        return Task.CompletedTask;
    }
}

[Injectable(InjectionType.Scoped, int.MaxValue, TypePriority = 5)]
public class EarlyLoad : IOnLoad
{
    public Task OnLoadAsync(CancellationToken cancellationToken)
    {
        LoadCalls.Names.Add("early");
        return Task.CompletedTask;
    }
}

[Injectable(InjectionType.Transient)]
public class TransientPart;

public class LoaderTests
{
    [Fact]
    public async Task Injectables_RunOnLoadInTypePriorityOrderWithTheirLifetimes()
    {
        var services = new ServiceCollection();
        ModLoader.RegisterInjectables(services, [typeof(LoaderTests).Assembly]);
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        LoadCalls.Names.Clear();

        await ModLoader.RunOnLoadAsync(provider);

        Assert.Equal(["early", "late"], LoadCalls.Names);
        // a singleton is one instance under each of its service types; a scoped one is one a scope; a transient is new each time
        using var scope1 = provider.CreateScope();
        using var scope2 = provider.CreateScope();
        Assert.Same(provider.GetRequiredService<LateLoad>(), scope1.ServiceProvider.GetServices<IOnLoad>().OfType<LateLoad>().Single());
        Assert.Same(scope1.ServiceProvider.GetRequiredService<EarlyLoad>(), scope1.ServiceProvider.GetServices<IOnLoad>().OfType<EarlyLoad>().Single());
        Assert.NotSame(scope1.ServiceProvider.GetRequiredService<EarlyLoad>(), scope2.ServiceProvider.GetRequiredService<EarlyLoad>());
        Assert.NotSame(provider.GetRequiredService<TransientPart>(), provider.GetRequiredService<TransientPart>());
    }

    [Fact]
    public async Task UnknownUrl_AnswersNotFound()
    {
        await using var server = await TestServer.StartAsync();

        var post = await server.Http.PostAsync("/casino/sendmoney/extra", new StringContent("{}"));
        var get = await server.Http.GetAsync("/casino/sendmoney");

        Assert.Equal(HttpStatusCode.NotFound, post.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, get.StatusCode);
    }
}
