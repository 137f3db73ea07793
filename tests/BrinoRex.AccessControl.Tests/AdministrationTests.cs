/*
 * These xUnit tests drive the administration side of the access-control service: user registration
 * and updates, groups and memberships, custom role definitions, role bindings and effective-role
 * queries. Each test creates its own seeded host with TestHost.SeededAsync and disposes it through
 * using. Most tests first write through host.Service. They then read the results back as lists,
 * audit event kinds or access decisions, and so check both the returned records and what the
 * writes left in the stores and the audit log.
 */
namespace BrinoRex.AccessControl.Tests;

public sealed class AdministrationTests
{
    [Fact]
    public async Task RegisteringTheSameEmailAgainUpdatesTheUser()
    {
        using var host = await TestHost.SeededAsync();
        // The first registration uses a mixed-case email and grants one role, which is why the
        // expected audit trail starts with UserCreated followed by RoleGranted.
        var first = await host.RegisterAsync("Ann@Example.com", AccessControlRoles.ConsoleViewer);
        // The email differs only in case and the username is empty, so this call must find the
        // existing user, not create one. The expected username "annb" is built from the display
        // name "Ann B!", lower-cased, with the space and the "!" dropped.
        var again = await host.Service.RegisterLocalUserAsync(
            new RegisterLocalUserRequest("", "ann@example.com", "Ann B", "Ann B!", AccessControlUserStatus.Active, null, null, []), TestHost.None);

        Assert.Equal(first.Id, again.Id);
        Assert.Equal(("ann@example.com", "Ann B", "annb"), (again.Email, again.DisplayName, again.Username));
        Assert.Single(await host.Service.ListUsersAsync(TestHost.None));
        // Registering again adds only UserUpdated, never a second UserCreated, and Assert.Single
        // above confirms the store still holds one user.
        Assert.Equal([AccessAuditEventKind.UserCreated, AccessAuditEventKind.RoleGranted, AccessAuditEventKind.UserUpdated], await host.AuditKindsAsync());
    }

    [Fact]
    public async Task UpdateUserAuditKindFollowsTheStatusChange()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("bob@example.com");

        // Each call sends the same padded display name and culture and a blank time zone. Only the
        // status changes, so the returned last audit kind shows how the service classifies that
        // one transition.
        async Task<AccessAuditEventKind> UpdateAsync(AccessControlUserStatus status)
        {
            await host.Service.UpdateUserAsync(user.Id, new UpdateUserRequest(" Bob ", status, " de-DE ", " "), TestHost.None);
            return (await host.AuditKindsAsync())[^1];
        }

        // Suspending an active user is audited as UserSuspended. Repeating Suspended is not a
        // status change and falls back to UserUpdated. Returning to Active gives UserActivated,
        // and Deleted gives UserDeleted.
        Assert.Equal(AccessAuditEventKind.UserSuspended, await UpdateAsync(AccessControlUserStatus.Suspended));
        Assert.Equal(AccessAuditEventKind.UserUpdated, await UpdateAsync(AccessControlUserStatus.Suspended));
        Assert.Equal(AccessAuditEventKind.UserActivated, await UpdateAsync(AccessControlUserStatus.Active));
        Assert.Equal(AccessAuditEventKind.UserDeleted, await UpdateAsync(AccessControlUserStatus.Deleted));
        var updated = await host.Service.GetUserByIdAsync(user.Id, TestHost.None);
        // The padded values are expected back trimmed, and the whitespace-only time zone is
        // expected back as null rather than as an empty string.
        Assert.Equal(("Bob", "de-DE", (string?)null), (updated!.DisplayName, updated.PreferredCulture, updated.TimeZoneId));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Service.UpdateUserAsync("missing", new UpdateUserRequest(null, AccessControlUserStatus.Active, null, null), TestHost.None));
    }

    [Fact]
    public async Task DeleteUserKeepsTheRecordAndBindingsButDeniesAccess()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("carl@example.com", AccessControlRoles.ConsoleAdmin);

        // Deletion is a status change, not removal: the same record is still returned by id
        // afterwards.
        var deleted = await host.Service.DeleteUserAsync(user.Id, "actor", TestHost.None);

        Assert.Equal(AccessControlUserStatus.Deleted, deleted.Status);
        Assert.Equal(deleted, await host.Service.GetUserByIdAsync(user.Id, TestHost.None));
        // The ConsoleAdmin binding from registration survives the delete. Access is refused by the
        // status check, and the decision reports that as its reason.
        Assert.Single(await host.Service.ListRoleBindingsAsync(TestHost.None));
        Assert.Equal("User status is Deleted.", (await host.DecideAsync(user, "admin.console", AccessAction.Read)).DenialReason);
    }

    [Fact]
    public async Task GroupBindingsCountForMembersAndGoWithTheGroup()
    {
        using var host = await TestHost.SeededAsync();
        var service = host.Service;
        var user = await host.RegisterAsync("dana@example.com");
        // The name " Ops " is trimmed, and the blank Kind is replaced by "Local".
        var group = await service.CreateGroupAsync(new CreateGroupRequest(" Ops ", Kind: " "), TestHost.None);
        Assert.Equal(("Ops", "Local"), (group.Name, group.Kind));
        // The update replaces name and kind and trims the external source id. The fourth argument,
        // "key", is not asserted here.
        var renamed = await service.UpdateGroupAsync(group.Id, new UpdateGroupRequest("Operators", "External", " src ", "key"), TestHost.None);
        Assert.Equal(("Operators", "External", "src"), (renamed.Name, renamed.Kind, renamed.ExternalSourceId));
        await service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.Group, group.Id, AccessControlRoles.ConsoleOperator), TestHost.None);

        await service.AddUserToGroupAsync(user.Id, group.Id, TestHost.None);
        // The role is bound to the group, not to the user, so HasRoleAsync sees it only through
        // the membership; removing the membership removes the role.
        Assert.True(await service.HasRoleAsync(user.Id, AccessControlRoles.ConsoleOperator, null, null, TestHost.None));
        await service.RemoveUserFromGroupAsync(user.Id, group.Id, null, TestHost.None);
        Assert.False(await service.HasRoleAsync(user.Id, AccessControlRoles.ConsoleOperator, null, null, TestHost.None));

        await service.AddUserToGroupAsync(user.Id, group.Id, TestHost.None);
        // Deleting the group also removes its memberships and its role bindings.
        // ListRoleBindingsAsync is empty because this user was registered without any roles.
        await service.DeleteGroupAsync(group.Id, null, TestHost.None);
        Assert.Empty(await service.ListGroupsAsync(TestHost.None));
        Assert.Empty(await service.ListGroupMembershipsAsync(TestHost.None));
        Assert.Empty(await service.ListRoleBindingsAsync(TestHost.None));
        // The group id no longer resolves, so adding a member to it fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddUserToGroupAsync(user.Id, group.Id, TestHost.None));
    }

    [Fact]
    public async Task CustomRolesTakeCatalogPermissionsAndStayWhileAssigned()
    {
        using var host = await TestHost.SeededAsync();
        var service = host.Service;
        var user = await host.RegisterAsync("eve@example.com");

        // The role key " Orders.Clerk " is expected to be stored as "orders.clerk". The blank
        // display name falls back to the key and the blank scope to "Global". The feature key "
        // BSS.Orders " becomes "bss.orders".
        await service.UpsertRoleDefinitionAsync(new UpsertRoleDefinitionRequest(" Orders.Clerk ", " ", " ",
            Permissions: [Grant(" BSS.Orders ", AccessAction.Write)]), TestHost.None);
        var role = Assert.Single(await service.ListRoleDefinitionsAsync(TestHost.None), x => x.RoleKey == "orders.clerk");
        Assert.Equal(("orders.clerk", "Global", false), (role.DisplayName, role.Scope, role.IsSystem));
        Assert.Contains(await service.ListRolePermissionsAsync(TestHost.None), x => x is { RoleKey: "orders.clerk", FeatureKey: "bss.orders", IsSystem: false });

        // The replacement swaps the whole permission set: only bss.products remains. A feature key
        // the catalog does not know is rejected, and so is a Write grant on bss.emails.
        var replaced = await service.ReplaceRolePermissionsAsync(new ReplaceRolePermissionsRequest("orders.clerk", [Grant("bss.products", AccessAction.Read)]), TestHost.None);
        Assert.Equal("bss.products", Assert.Single(replaced).FeatureKey);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReplaceRolePermissionsAsync(new ReplaceRolePermissionsRequest("orders.clerk", [Grant("no.such", AccessAction.Read)]), TestHost.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReplaceRolePermissionsAsync(new ReplaceRolePermissionsRequest("orders.clerk", [Grant("bss.emails", AccessAction.Write)]), TestHost.None));

        var binding = await service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, "orders.clerk"), TestHost.None);
        // A role cannot be deleted while a binding still references it. Once the binding is
        // revoked, the delete works even with an upper-case key, and the role's permissions go
        // with it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteRoleDefinitionAsync("orders.clerk", null, TestHost.None));
        await service.RevokeRoleBindingAsync(binding.Id, null, TestHost.None);
        await service.DeleteRoleDefinitionAsync("ORDERS.CLERK", null, TestHost.None);
        Assert.DoesNotContain(await service.ListRolePermissionsAsync(TestHost.None), x => x.RoleKey == "orders.clerk");
    }

    [Fact]
    public async Task GrantIsIdempotentKeepsAllowAndDenyApartAndRevokes()
    {
        using var host = await TestHost.SeededAsync();
        var service = host.Service;
        var user = await host.RegisterAsync("finn@example.com");
        // The request carries a padded, mixed-case role key and scope key. The second grant passes
        // the already-normalised values and must return the same binding, so duplicates are
        // detected after normalisation.
        var request = new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, " Console.Admin ", AccessControlScopeType.App, " BSS ");

        var allow = await service.GrantRoleAsync(request, TestHost.None);
        Assert.Equal(allow, await service.GrantRoleAsync(request with { RoleKey = "console.admin", ScopeKey = "bss" }, TestHost.None));
        // A Deny binding with the same role and scope is a separate binding with its own id and is
        // audited as RoleDenied. The repeated allow adds no audit event between RoleGranted and
        // RoleDenied.
        var deny = await service.GrantRoleAsync(request with { Effect = AccessBindingEffect.Deny }, TestHost.None);

        Assert.NotEqual(allow.Id, deny.Id);
        Assert.Equal(("console.admin", "bss"), (allow.RoleKey, allow.ScopeKey));
        Assert.Equal([AccessAuditEventKind.RoleGranted, AccessAuditEventKind.RoleDenied], (await host.AuditKindsAsync()).TakeLast(2));
        // Revoking returns the removed binding. A second revoke of the same id throws, so
        // revocation is not idempotent the way granting is.
        Assert.Equal(deny, await service.RevokeRoleBindingAsync(deny.Id, null, TestHost.None));
        Assert.Equal([allow], await service.ListRoleBindingsAsync(TestHost.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RevokeRoleBindingAsync(deny.Id, null, TestHost.None));
    }

    [Fact]
    public async Task DenyRemovesTheAllowOnlyWithinTheFilteredScope()
    {
        using var host = await TestHost.SeededAsync();
        var service = host.Service;
        // The user holds Admin and Viewer globally. The group adds a Deny on Admin limited to App
        // scope "bss", giving three effective bindings.
        var user = await host.RegisterAsync("gail@example.com", AccessControlRoles.ConsoleAdmin, AccessControlRoles.ConsoleViewer);
        var group = await service.CreateGroupAsync(new CreateGroupRequest("Blocked"), TestHost.None);
        await service.AddUserToGroupAsync(user.Id, group.Id, TestHost.None);
        await service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.Group, group.Id, AccessControlRoles.ConsoleAdmin, AccessControlScopeType.App, "bss", Effect: AccessBindingEffect.Deny), TestHost.None);

        Assert.Equal(3, (await service.GetEffectiveRoleBindingsAsync(user.Id, TestHost.None)).Count);
        // With no scope filter the deny is applied and Admin drops out. With the Global filter the
        // App-scoped deny is ignored, so both roles remain. The padded upper-case key in
        // HasRoleAsync is normalised before matching.
        Assert.Equal([AccessControlRoles.ConsoleViewer], await service.GetEffectiveRoleKeysAsync(user.Id, null, null, TestHost.None));
        Assert.Equal([AccessControlRoles.ConsoleAdmin, AccessControlRoles.ConsoleViewer], await service.GetEffectiveRoleKeysAsync(user.Id, AccessControlScopeType.Global, null, TestHost.None));
        Assert.False(await service.HasRoleAsync(user.Id, " CONSOLE.ADMIN ", null, null, TestHost.None));
        Assert.True(await service.HasRoleAsync(user.Id, AccessControlRoles.ConsoleAdmin, AccessControlScopeType.Global, null, TestHost.None));
    }

    [Fact]
    public async Task LegacyWorkdeskRoleNamesComeFromWorkdeskAppBindingsOnly()
    {
        using var host = await TestHost.SeededAsync();
        var service = host.Service;
        // The WorkdeskUser role granted at registration does not by itself produce a legacy name.
        var user = await host.RegisterAsync("hal@example.com", AccessControlRoles.WorkdeskUser);
        Assert.Empty(await service.GetLegacyWorkdeskRoleNamesAsync(user.Id, TestHost.None));

        // These bindings are App-scoped to "Workdesk" and "workdesk", so the scope key is matched
        // without regard to case.
        await service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, AccessControlRoles.WorkdeskAdmin, AccessControlScopeType.App, "Workdesk"), TestHost.None);
        await service.GrantRoleAsync(new GrantRoleRequest(AccessControlPrincipalType.User, user.Id, "workdesk.reports", AccessControlScopeType.App, "workdesk"), TestHost.None);

        // Once the app-scoped bindings exist, the list also contains "User". The custom role
        // workdesk.reports is reported as "workdesk:reports".
        Assert.Equal(["Admin", "User", "workdesk:reports"], await service.GetLegacyWorkdeskRoleNamesAsync(user.Id, TestHost.None));
    }

    /// <summary>
    /// The role key "ignored" and the final flag do not carry through: the custom-role test sees
    /// this permission under orders.clerk with IsSystem false.
    /// </summary>
    private static AccessPermissionGrant Grant(string featureKey, AccessAction action)
        => new("ignored", featureKey, action, null, null!, true);
}
