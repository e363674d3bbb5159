/*
 * Validates routable components before they are used. It gathers exported component types that
 * carry a route attribute. Each route template is then parsed, its inline constraints are checked
 * for resolvability, and it is tested against every route already accepted to detect two routes
 * matching the same paths. FindRouteError stops at the first problem and returns a message, or
 * null when all routes pass. Because comparisons are made against earlier routes, component order
 * decides which route of a clashing pair is named first.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Constraints;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.Options;

namespace CydeLia.Server.Web;

public static class ModRouteValidator
{
    /// <summary>
    /// Only public types are scanned, and components marked as excluded from interactive routing
    /// are skipped even if they carry a route.
    /// </summary>
    public static List<Type> GetRoutableComponents(IEnumerable<Assembly> assemblies) =>
        assemblies
            .SelectMany(assembly => assembly.ExportedTypes)
            .Where(type =>
                typeof(IComponent).IsAssignableFrom(type)
                && type.IsDefined(typeof(RouteAttribute))
                && !type.IsDefined(typeof(ExcludeFromInteractiveRoutingAttribute))
            )
            .ToList();

    public static string? FindRouteError(IEnumerable<Type> components, IServiceProvider services)
    {
        var routeOptions = Options.Create(new RouteOptions());
        // Registering the regex constraint explicitly lets templates such as {id:regex(...)}
        // resolve rather than be reported as unknown.
        routeOptions.Value.SetParameterPolicy<RegexInlineRouteConstraint>("regex");
        var constraintResolver = new DefaultInlineConstraintResolver(routeOptions, services);

        var recognizedRoutes = new List<ParsedRoute>();

        foreach (var component in components)
        {
            // With inherit false, only attributes declared on the component itself count; a
            // component with several routes has each checked separately.
            foreach (var routeAttribute in component.GetCustomAttributes<RouteAttribute>(inherit: false))
            {
                RoutePattern pattern;

                try
                {
                    pattern = RoutePatternFactory.Parse(routeAttribute.Template);
                }
                catch (RoutePatternException exception)
                {
                    return $"The route '{routeAttribute.Template}' in '{component.FullName}' is invalid. {exception.Message}";
                }

                // Policies with null content are ignored; any other policy the resolver cannot map
                // to a constraint is reported.
                var unknownConstraint = pattern
                    .Parameters
                    .SelectMany(parameter => parameter.ParameterPolicies)
                    .FirstOrDefault(policy =>
                        policy.Content is not null
                        && constraintResolver.ResolveConstraint(policy.Content) is null
                    );
                if (unknownConstraint is not null)
                {
                    return $"The route '{routeAttribute.Template}' in '{component.FullName}' uses the unknown constraint '{unknownConstraint.Content}'";
                }

                // Precedence encodes the kinds of segments, so routes with different precedence
                // are never considered ambiguous.
                var precedence = RoutePrecedence.ComputeInbound(new RouteTemplate(pattern));
                var parsedRoute = new ParsedRoute(component, pattern, precedence);

                var ambiguousRoute = recognizedRoutes.FirstOrDefault(existing => IsAmbiguous(existing, parsedRoute));
                if (ambiguousRoute is not null)
                {
                    return $"The following routes are ambiguous: '{ambiguousRoute.Pattern.RawText?.Trim('/')}' in '{ambiguousRoute.Component.FullName}' and '{pattern.RawText?.Trim('/')}' in '{component.FullName}'";
                }

                recognizedRoutes.Add(parsedRoute);
            }
        }

        return null;
    }

    /// <summary>
    /// Parameter parts match anything, so "users/{id}" and "Users/{name}" clash: same precedence
    /// and shape, and the only literal pair, "users" against "Users", is equal ignoring case.
    /// </summary>
    private static bool IsAmbiguous(ParsedRoute first, ParsedRoute second)
    {
        var firstSegments = first.Pattern.PathSegments;
        var secondSegments = second.Pattern.PathSegments;
        if (first.Precedence != second.Precedence || firstSegments.Count != secondSegments.Count)
        {
            return false;
        }

        for (var segmentIndex = 0; segmentIndex < firstSegments.Count; segmentIndex++)
        {
            var firstParts = firstSegments[segmentIndex].Parts;
            var secondParts = secondSegments[segmentIndex].Parts;
            if (firstParts.Count != secondParts.Count)
            {
                return false;
            }

            for (var partIndex = 0; partIndex < firstParts.Count; partIndex++)
            {
                if (
                    firstParts[partIndex] is RoutePatternLiteralPart firstLiteral
                    && secondParts[partIndex] is RoutePatternLiteralPart secondLiteral
                    && !string.Equals(firstLiteral.Content, secondLiteral.Content, StringComparison.OrdinalIgnoreCase)
                )
                {
                    return false;
                }
            }
        }

        return true;
    }

    private sealed record ParsedRoute(Type Component, RoutePattern Pattern, decimal Precedence);
}
