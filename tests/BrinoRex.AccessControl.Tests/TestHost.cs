/*
 * Builds a service collection through AddBrinoRexAccessControl, optionally setting the data
 * directory and applying extra registrations. Every service is then resolved from one scope, which
 * stays open until Dispose. Helpers seed system roles, register global-role users, create
 * sessions, request access decisions and read audit event kinds, all through those services with
 * an uncancelled token.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.AccessControl.Tests;

/// <summary>
/// Joins the services as a caller does, through AddBrinoRexAccessControl, inside one scope.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public static readonly CancellationToken None = CancellationToken.None;

    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public TestHost(string? dataDirectory = null, Action<IServiceCollection>? extra = null)
    {
        var services = new ServiceCollection();
        // With no directory, no configure delegate is passed, so the options stay at their
        // defaults.
        services.AddBrinoRexAccessControl(dataDirectory is null ? null : options => options.DataDirectory = dataDirectory);
        // Extra registrations run after the library's own, so in the catalog merge any added
        // provider comes later than the built-in ones.
        extra?.Invoke(services);
        _provider = services.BuildServiceProvider();
        // Every Get call resolves from this single scope, so scoped services are shared for the
        // whole life of one host.
        _scope = _provider.CreateScope();
    }

    public AccessControlService Service => Get<AccessControlService>();

    public IAccessControlService Facade => Get<IAccessControlService>();

    public IAccessDecisionService Decisions => Get<IAccessDecisionService>();

    public IAccessControlStore Store => Get<IAccessControlStore>();

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Seeding system roles up front lets tests assign built-in role keys at once.
    /// </summary>
    public static async Task<TestHost> SeededAsync(string? dataDirectory = null)
    {
        var host = new TestHost(dataDirectory);
        await host.Service.EnsureSystemRolesAsync(None);
        return host;
    }

    /// <summary>Registers an active local user holding each role globally.</summary>
    public Task<ConsoleUser> RegisterAsync(string email, params string[] globalRoles)
        => Service.RegisterLocalUserAsync(
            new RegisterLocalUserRequest(
                "", email, null, null, AccessControlUserStatus.Active, "en-US", "UTC",
                globalRoles.Select(role => new InvitationRoleGrant(role, AccessControlScopeType.Global, null!)).ToArray()),
            None);

    /// <summary>
    /// The session id is a random hex GUID, and the session expires one hour from now.
    /// </summary>
    public static ConsoleSession SessionFor(ConsoleUser user)
        => new(Guid.NewGuid().ToString("N"), user.Id, DateTimeOffset.UtcNow.AddHours(1));

    /// <summary>
    /// Builds an AccessPermissionRequest from the user's id and the optional app, resource and
    /// tenant, and passes it to the decision service.
    /// </summary>
    public Task<AccessDecision> DecideAsync(ConsoleUser user, string featureKey, AccessAction action, string? appKey = null, AccessResourceRef? resource = null, string? tenantKey = null)
        => Decisions.AuthorizeAsync(new AccessPermissionRequest(user.Id, featureKey, action, appKey, resource, tenantKey), None);

    public async Task<IReadOnlyList<AccessAuditEventKind>> AuditKindsAsync()
        => (await Service.ListAuditEventsAsync(None)).Select(x => x.Kind).ToArray();

    public void Dispose()
    {
        // The scope is disposed before the provider that created it.
        _scope.Dispose();
        _provider.Dispose();
    }
}
