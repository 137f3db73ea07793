/*
 * These tests check access decisions and decision auditing. They cover allow and deny outcomes
 * with their evidence and risk levels, how actions and child features are covered, when a
 * binding's scope covers a request, scope caps on role permissions, denial reasons, effective
 * permission listings, and which decisions RecordAccessDecisionAsync writes to the audit log.
 * Decisions come from host.DecideAsync, which takes optional app, resource and tenant context, and
 * from host.Decisions.
 */
namespace BrinoRex.AccessControl.Tests;

public sealed class DecisionAndAuditTests
{
    [Fact]
    public async Task RoleGrantAllowsWithEvidenceAndRisk()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("op@example.com", AccessControlRoles.ConsoleOperator);

        // The padded mixed-case feature key shows up in the evidence as "infrastructure.terminal",
        // so feature keys are normalised before matching.
        var decision = await host.DecideAsync(user, " Infrastructure.Terminal ", AccessAction.Execute);

        Assert.True(decision.Allowed);
        Assert.Null(decision.DenialReason);
        Assert.Equal(AccessDecisionRisk.Critical, decision.Risk);
        var evidence = Assert.Single(decision.Evidence);
        Assert.Equal((AccessDecisionEvidenceKind.DirectRoleBinding, AccessControlRoles.ConsoleOperator, "infrastructure.terminal"), (evidence.Kind, evidence.RoleKey, evidence.GrantedFeatureKey));
        // The summary follows the pattern "<role> grants <feature>.<Action>.", and the risk for
        // terminal Execute is Critical.
        Assert.Equal("console.operator grants infrastructure.terminal.Execute.", evidence.Summary);
    }

    [Fact]
    public async Task DenyWinsOverAllowAndReportsRisk()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("op@example.com", AccessControlRoles.ConsoleOperator, AccessControlRoles.ConsoleOwner);
        var group = await host.Service.CreateGroupAsync(new CreateGroupRequest("No terminal"), TestHost.None);
        await host.Service.AddUserToGroupAsync(user.Id, group.Id, TestHost.None);
        // This group Deny on console.operator has no scope arguments, so it applies globally to
        // the member.
        await host.Service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.Group, group.Id, AccessControlRoles.ConsoleOperator, Effect: AccessBindingEffect.Deny), TestHost.None);

        var decision = await host.DecideAsync(user, "infrastructure.terminal", AccessAction.Execute);

        // The decision is a denial but still carries the Critical risk of the requested action.
        // Its only evidence entry is the group deny, with no entry for the allow.
        Assert.False(decision.Allowed);
        Assert.Equal(AccessDecisionRisk.Critical, decision.Risk);
        Assert.Equal(AccessDecisionEvidenceKind.GroupDenyBinding, Assert.Single(decision.Evidence).Kind);
        // The deny does not block infrastructure.servers Write for this user.
        Assert.True((await host.DecideAsync(user, "infrastructure.servers", AccessAction.Write)).Allowed);
    }

    [Fact]
    public async Task ActionCoverageAndChildFeaturesFollowTheHierarchy()
    {
        using var host = await TestHost.SeededAsync();
        var owner = await host.RegisterAsync("owner@example.com", AccessControlRoles.ConsoleOwner);
        var viewer = await host.RegisterAsync("viewer@example.com", AccessControlRoles.ConsoleViewer);
        var worker = await host.RegisterAsync("worker@example.com", AccessControlRoles.WorkdeskUser);

        // The owner gets Write on bss.orders but not Owner on bss itself. "bssx" is refused, which
        // shows that feature matching is not a plain string-prefix test.
        Assert.True((await host.DecideAsync(owner, "bss.orders", AccessAction.Write)).Allowed);
        Assert.True((await host.DecideAsync(owner, "admin.access-control", AccessAction.Owner)).Allowed);
        Assert.False((await host.DecideAsync(owner, "bss", AccessAction.Owner)).Allowed);
        Assert.False((await host.DecideAsync(owner, "bssx", AccessAction.Read)).Allowed);
        // The viewer role grants admin.console Read, as the effective-permission test shows. View
        // is allowed here and Write is not, so Read covers View but not Write.
        Assert.True((await host.DecideAsync(viewer, "admin.console", AccessAction.View)).Allowed);
        Assert.False((await host.DecideAsync(viewer, "admin.console", AccessAction.Write)).Allowed);
        Assert.False((await host.DecideAsync(viewer, "admin.access-control", AccessAction.Read)).Allowed);
        Assert.True((await host.DecideAsync(worker, "workdesk.tasks", AccessAction.Read)).Allowed);
        Assert.False((await host.DecideAsync(worker, "workdesk.tasks", AccessAction.Manage)).Allowed);
    }

    [Theory]
    [InlineData(AccessControlScopeType.App, "bss", null, null, null, true)]
    [InlineData(AccessControlScopeType.App, "sites", null, null, null, false)]
    [InlineData(AccessControlScopeType.App, "portal", "portal", null, null, true)]
    [InlineData(AccessControlScopeType.Feature, "bss", null, null, null, true)]
    [InlineData(AccessControlScopeType.Feature, "bss.products", null, null, null, false)]
    [InlineData(AccessControlScopeType.Resource, "Order:A1", null, "a1", null, true)]
    [InlineData(AccessControlScopeType.Resource, "order:a1", null, null, null, false)]
    [InlineData(AccessControlScopeType.Tenant, "acme", null, null, "ACME", true)]
    [InlineData(AccessControlScopeType.Tenant, "acme", null, null, null, false)]
    [InlineData(AccessControlScopeType.Tenant, " ", null, null, null, false)]
    public async Task BindingScopeMustCoverTheRequest(AccessControlScopeType scopeType, string scopeKey, string? appKey, string? resourceId, string? tenantKey, bool allowed)
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("scoped@example.com");
        await host.Service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, AccessControlRoles.ConsoleOwner, scopeType, scopeKey), TestHost.None);

        // The type " ORDER " is padded and upper-case, yet it matches the scope key "Order:A1"
        // once the id "a1" is supplied.
        var resource = resourceId is null ? null : new AccessResourceRef(" ORDER ", resourceId);
        Assert.Equal(allowed, (await host.DecideAsync(user, "bss.orders", AccessAction.Write, appKey, resource, tenantKey)).Allowed);
    }

    [Fact]
    public async Task GrantMaxScopeRejectsWiderBindings()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("capped@example.com");
        await host.Service.UpsertRoleDefinitionAsync(new UpsertRoleDefinitionRequest("orders.app", "Orders", "App",
            Permissions: [new AccessPermissionGrant("orders.app", "bss.orders", AccessAction.Write, AccessControlScopeType.App, null!, false)]), TestHost.None);
        var tenant = await host.Service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, "orders.app", AccessControlScopeType.Tenant, "acme"), TestHost.None);

        Assert.False((await host.DecideAsync(user, "bss.orders", AccessAction.Write, tenantKey: "acme")).Allowed);
        await host.Service.RevokeRoleBindingAsync(tenant.Id, null, TestHost.None);
        await host.Service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, "orders.app", AccessControlScopeType.App, "bss"), TestHost.None);
        Assert.True((await host.DecideAsync(user, "bss.orders", AccessAction.Write)).Allowed);
    }

    [Fact]
    public async Task InactiveUnknownOrUngrantedUsersAreDeniedWithoutRisk()
    {
        using var host = await TestHost.SeededAsync();
        var suspended = await host.RegisterAsync("s@example.com", AccessControlRoles.ConsoleOwner);
        await host.Service.UpdateUserAsync(suspended.Id, new UpdateUserRequest(null, AccessControlUserStatus.Suspended, null, null), TestHost.None);
        var plain = await host.RegisterAsync("p@example.com");

        // This builds three decisions: a suspended user who holds Owner, a user id that does not
        // exist, and a registered user with no roles.
        var decisions = new[]
        {
            await host.DecideAsync(suspended, "bss", AccessAction.Read),
            await host.DecideAsync(suspended with { Id = "missing" }, "bss", AccessAction.Read),
            await host.DecideAsync(plain, "bss", AccessAction.Read)
        };

        // Each case has its own fixed denial reason. None of them carries risk, because no grant
        // was ever evaluated for these users.
        Assert.Equal(["User status is Suspended.", "User was not found.", "No matching permission grant was found."], decisions.Select(x => x.DenialReason));
        Assert.All(decisions, x => Assert.Equal((false, AccessDecisionRisk.None), (x.Allowed, x.Risk)));
        // A whitespace-only user id is rejected with an exception, not turned into a denial.
        await Assert.ThrowsAsync<ArgumentException>(() => host.DecideAsync(plain with { Id = " " }, "bss", AccessAction.Read));
    }

    [Fact]
    public async Task EffectivePermissionsListAllowAndDenyEntriesForUsersOnly()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("ep@example.com", AccessControlRoles.ConsoleViewer);
        await host.Service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, AccessControlRoles.ConsoleViewer, AccessControlScopeType.Tenant, "acme", Effect: AccessBindingEffect.Deny), TestHost.None);

        var permissions = await host.Decisions.GetEffectivePermissionsAsync(new AccessPrincipal(AccessControlPrincipalType.User, user.Id), TestHost.None);

        // Each entry names the feature, action, scope, role and evidence kind. The global allow
        // has no scope key, while the tenant deny lists "acme" and carries Deny as its effect.
        Assert.Equal(
            [new EffectivePermission("admin.console", AccessAction.Read, AccessControlScopeType.Global, null!, AccessControlRoles.ConsoleViewer, AccessDecisionEvidenceKind.DirectRoleBinding),
             new EffectivePermission("admin.console", AccessAction.Read, AccessControlScopeType.Tenant, "acme", AccessControlRoles.ConsoleViewer, AccessDecisionEvidenceKind.DirectDenyBinding, AccessBindingEffect.Deny)],
            permissions);
        // This queries a Group principal that reuses the user's id, and it must list nothing.
        Assert.Empty(await host.Decisions.GetEffectivePermissionsAsync(new AccessPrincipal(AccessControlPrincipalType.Group, user.Id), TestHost.None));
    }

    [Fact]
    public async Task RecordAccessDecisionAuditsDenialsAndHighRiskChangesOnly()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("audit@example.com", AccessControlRoles.ConsoleOwner);
        // Registration already writes audit events, so this count is taken first and only the
        // events after it are compared.
        var before = (await host.Service.ListAuditEventsAsync(TestHost.None)).Count;

        // The four requests are: Owner on bss (denied), Write on infrastructure.servers (allowed
        // with High risk), Read on infrastructure.servers, and Manage on admin.console.
        foreach (var (feature, action) in new[]
                 {
                     ("bss", AccessAction.Owner),
                     ("infrastructure.servers", AccessAction.Write),
                     ("infrastructure.servers", AccessAction.Read),
                     ("admin.console", AccessAction.Manage)
                 })
        {
            await host.Service.RecordAccessDecisionAsync(await host.DecideAsync(user, feature, action), "actor", TestHost.None);
        }

        var events = (await host.Service.ListAuditEventsAsync(TestHost.None)).Skip(before).ToArray();
        // Only two events appear: the denial and the high-risk authorisation. The other two
        // decisions are recorded without any audit event.
        Assert.Equal(2, events.Length);
        // For a denial event, the summary is the denial reason and the target id is the requested
        // feature key.
        Assert.Equal((AccessAuditEventKind.AccessDecisionDenied, "No matching permission grant was found.", "bss"), (events[0].Kind, events[0].Summary, events[0].TargetId));
        // For the high-risk event, the summary names the feature, action and risk level, the
        // target user is the decided user, and the actor is the id passed to
        // RecordAccessDecisionAsync.
        Assert.Equal((AccessAuditEventKind.HighRiskActionAuthorized, "infrastructure.servers.Write authorized with High risk.", user.Id, "actor"),
            (events[1].Kind, events[1].Summary, events[1].TargetUserId, events[1].ActorUserId));
    }
}
