using Microsoft.AspNetCore.Authorization;            // AddPolicy(), AuthorizationPolicyBuilder — required to configure MCP authorization policies
using Microsoft.Extensions.DependencyInjection;       // AddAuthorizationBuilder(), AddMcpAuthorizationPolicies() extension on IServiceCollection

namespace OBMENIA.Api.Auth;

/// <summary>
/// Registers named authorization policies used to gate MCP operations.
/// Call <see cref="AddMcpAuthorizationPolicies"/> in the service collection setup.
/// </summary>
/// <remarks>
/// 3 policies are registered:
/// <list type="bullet">
///   <item><description><see cref="Viewer"/> — satisfied by Viewer, Operator and Admin roles.</description></item>
///   <item><description><see cref="Operator"/> — satisfied by Operator and Admin roles.</description></item>
///   <item><description><see cref="Admin"/> — satisfied by Admin only.</description></item>
/// </list>
/// </remarks>
public static class McpAuthorizationPolicies
{
    /// <summary>
    /// <b>Viewer</b> tier policy. Satisfied by Viewer, Operator and Admin roles.
    /// </summary>
    public const string Viewer   = "McpViewer";

    /// <summary>
    /// <b>Operator</b> tier policy. Satisfied by Operator and Admin roles.
    /// </summary>
    public const string Operator = "McpOperator";

    /// <summary>
    /// <b>Admin</b> tier policy. Satisfied by Admin role only.
    /// </summary>
    public const string Admin    = "McpAdmin";

    /// <summary>
    /// Adds MCP-specific authorization policies to the service collection.
    /// </summary>
    public static IServiceCollection AddMcpAuthorizationPolicies(this IServiceCollection services)
    {
        // Roles are listed cumulatively so that a higher role also passes every lower tier;
        // RequireRole succeeds if any one listed role matches.
        services.AddAuthorizationBuilder()
            .AddPolicy(Viewer,   policy => policy.RequireRole("Viewer", "Operator", "Admin"))
            .AddPolicy(Operator, policy => policy.RequireRole("Operator", "Admin"))
            .AddPolicy(Admin,    policy => policy.RequireRole("Admin"));
        // Returning the same collection lets this call be chained with other registrations.
        return services;
    }
}
