namespace BrinoRex.AccessControl.Tests;

public sealed class AccessControlFacadeTests
{
    private const string Password = "operator-password";

    private static async Task<(TestHost Host, ConsoleUser Owner, ConsoleSession OwnerSession, ConsoleUser Operator)> CreateAsync(string? dataDirectory = null)
    {
        var host = await TestHost.SeededAsync(dataDirectory);
        var owner = await host.RegisterAsync("owner@example.com", AccessControlRoles.ConsoleOwner);
        var session = TestHost.SessionFor(owner);
        var operatorUser = await host.Facade.CreateUserAsync(session, new CreateConsoleUserRequest("Operator", Password, InitialRoleKey: " Console.Operator "));
        return (host, owner, session, operatorUser);
    }

    [Fact]
    public async Task LoginIssuesAnEightHourSessionAndRefusesBadCredentials()
    {
        var (host, owner, _, operatorUser) = await CreateAsync();
        using var _ = host;

        var session = await host.Facade.LoginAsync(new ConsoleLoginRequest(" OPERATOR ", Password));

        Assert.Equal((operatorUser.Id, 43), (session.UserId, session.SessionId.Length));
        Assert.InRange(session.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromHours(7.9), TimeSpan.FromHours(8));
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.LoginAsync(new ConsoleLoginRequest("operator", "wrong-password")));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.LoginAsync(new ConsoleLoginRequest("nobody", Password)));
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.LoginAsync(new ConsoleLoginRequest(owner.Username, Password)));
        await host.Service.UpdateUserAsync(operatorUser.Id, new UpdateUserRequest(null, AccessControlUserStatus.Suspended, null, null), TestHost.None);
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.LoginAsync(new ConsoleLoginRequest("operator", Password)));
    }

    [Fact]
    public async Task CurrentUserCarriesRolesAndFlagsForAValidSessionOnly()
    {
        var (host, owner, ownerSession, operatorUser) = await CreateAsync();
        using var _ = host;

        var current = await host.Facade.GetCurrentUserAsync(TestHost.SessionFor(operatorUser));
        Assert.Equal((operatorUser.Id, true, false), (current.User.Id, current.CanAccessAdminConsole, current.CanManageAdminConsole));
        Assert.Equal([AccessControlRoles.ConsoleOperator], current.RoleKeys);
        Assert.Equal(AccessControlRoles.ConsoleOperator, Assert.Single(current.RoleBindings).RoleKey);
        Assert.True((await host.Facade.GetCurrentUserAsync(ownerSession)).CanManageAdminConsole);

        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.GetCurrentUserAsync(null!));
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.GetCurrentUserAsync(ownerSession with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) }));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.GetCurrentUserAsync(ownerSession with { UserId = "missing" }));
        await host.Service.DeleteUserAsync(owner.Id, null, TestHost.None);
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.GetCurrentUserAsync(ownerSession));
    }

    [Fact]
    public async Task ChangeMyPasswordChecksTheCurrentOneAndTheLengthRule()
    {
        var (host, _, _, operatorUser) = await CreateAsync();
        using var _ = host;
        var session = TestHost.SessionFor(operatorUser);

        await Assert.ThrowsAsync<AccessControlValidationException>(() => host.Facade.ChangeMyPasswordAsync(session, new ChangeMyPasswordRequest("wrong-password", "new-password")));
        await Assert.ThrowsAsync<AccessControlValidationException>(() => host.Facade.ChangeMyPasswordAsync(session, new ChangeMyPasswordRequest(Password, "short")));
        await host.Facade.ChangeMyPasswordAsync(session, new ChangeMyPasswordRequest(Password, "new-password"));

        Assert.Equal(operatorUser.Id, (await host.Facade.LoginAsync(new ConsoleLoginRequest("operator", "new-password"))).UserId);
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.LoginAsync(new ConsoleLoginRequest("operator", Password)));
        Assert.Equal(AccessAuditEventKind.UserUpdated, (await host.AuditKindsAsync())[^1]);
    }

    [Fact]
    public async Task CreateUserLinksTheMappedIdentityAndGrantsTheInitialRole()
    {
        var (host, owner, ownerSession, _) = await CreateAsync();
        using var _ = host;

        var user = await host.Facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest(
            " mapped ", IdentityProvider: " Corp ", Provider: "https://corp", IdentitySubject: " s-1 ", Email: " Mapped@Example.com "));

        Assert.Equal(("mapped", "mapped@example.com", "mapped", AccessControlUserStatus.Active, "en-US", "UTC"),
            (user.Username, user.Email, user.DisplayName, user.Status, user.PreferredCulture, user.TimeZoneId));
        Assert.Equal(user.Id, (await host.Store.GetExternalIdentityAsync("corp", "https://corp", "s-1", TestHost.None))?.UserId);
        var binding = Assert.Single(await host.Facade.ListRoleBindingsAsync(ownerSession, user.Id).ToArrayAsync());
        Assert.Equal((AccessControlRoles.ConsoleViewer, AccessControlScopeType.Global, owner.Id), (binding.RoleKey, binding.ScopeType, binding.CreatedByUserId));
        Assert.Null(await host.Store.GetPasswordHashAsync(user.Id, TestHost.None));
    }

    [Fact]
    public async Task CreateUserRefusesDuplicatesUnknownRolesShortPasswordsAndNonManagers()
    {
        var (host, _, ownerSession, operatorUser) = await CreateAsync();
        using var _ = host;
        await host.Facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest("mapped", IdentitySubject: "s-1"));
        var count = (await host.Service.ListUsersAsync(TestHost.None)).Count;

        await Assert.ThrowsAsync<AccessControlDuplicateException>(() => host.Facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest(" OPERATOR ")));
        await Assert.ThrowsAsync<AccessControlDuplicateException>(() => host.Facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest("other", IdentityProvider: "LOCAL", IdentitySubject: " s-1 ")));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest("other", InitialRoleKey: "custom.role")));
        await Assert.ThrowsAsync<AccessControlValidationException>(() => host.Facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest("other", "short")));
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.CreateUserAsync(TestHost.SessionFor(operatorUser), new CreateConsoleUserRequest("other")));
        Assert.Equal(count, (await host.Service.ListUsersAsync(TestHost.None)).Count);
    }

    [Fact]
    public async Task ListingCallsStreamForManagersOnly()
    {
        var (host, _, ownerSession, operatorUser) = await CreateAsync();
        using var _ = host;
        await host.Facade.CreateInvitationAsync(ownerSession, new CreateInvitationRequest("i@example.com", [new InvitationRoleGrant(AccessControlRoles.ConsoleViewer, AccessControlScopeType.Global, null!)]));
        var operatorSession = TestHost.SessionFor(operatorUser);

        Assert.Equal(["Operator", "owner"], await host.Facade.ListUsersAsync(ownerSession).Select(x => x.Username).ToArrayAsync());
        Assert.Equal("i@example.com", Assert.Single(await host.Facade.ListInvitationsAsync(ownerSession).ToArrayAsync()).Email);
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(async () => await host.Facade.ListUsersAsync(operatorSession).ToArrayAsync());
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(async () => await host.Facade.ListInvitationsAsync(operatorSession).ToArrayAsync());
        await Assert.ThrowsAsync<AccessControlNotFoundException>(async () => await host.Facade.ListRoleBindingsAsync(ownerSession, "missing").ToArrayAsync());
    }

    [Fact]
    public async Task UpdateUserChangesOnlyTheFlaggedFields()
    {
        var (host, _, ownerSession, operatorUser) = await CreateAsync();
        using var _ = host;

        var renamed = await host.Facade.UpdateUserAsync(ownerSession, new UpdateConsoleUserRequest(operatorUser.Id, "ignored@example.com", " Opal ", UpdateDisplayName: true));
        var emailed = await host.Facade.UpdateUserAsync(ownerSession, new UpdateConsoleUserRequest(operatorUser.Id, " Opal@Example.com ", "ignored", UpdateEmail: true));

        Assert.Equal(("", "Opal"), (renamed.Email, renamed.DisplayName));
        Assert.Equal(("opal@example.com", "Opal"), (emailed.Email, emailed.DisplayName));
        Assert.Equal(emailed, await host.Service.GetUserByIdAsync(operatorUser.Id, TestHost.None));
        Assert.Equal(AccessAuditEventKind.UserUpdated, (await host.AuditKindsAsync())[^1]);
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.UpdateUserAsync(ownerSession, new UpdateConsoleUserRequest("missing")));
    }

    [Fact]
    public async Task SuspendingAUserRevokesAccessButKeepsBindings()
    {
        var (host, _, ownerSession, operatorUser) = await CreateAsync();
        using var _ = host;

        var suspended = await host.Facade.SetUserStatusAsync(ownerSession, new SetConsoleUserStatusRequest(operatorUser.Id, AccessControlUserStatus.Suspended));

        Assert.Equal((AccessControlUserStatus.Suspended, operatorUser.DisplayName, "UTC"), (suspended.Status, suspended.DisplayName, suspended.TimeZoneId));
        Assert.Equal(AccessAuditEventKind.UserSuspended, (await host.AuditKindsAsync())[^1]);
        Assert.False((await host.DecideAsync(operatorUser, "infrastructure.terminal", AccessAction.Execute)).Allowed);
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.LoginAsync(new ConsoleLoginRequest("operator", Password)));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.GetCurrentUserAsync(TestHost.SessionFor(operatorUser)));
        Assert.Single(await host.Facade.ListRoleBindingsAsync(ownerSession, operatorUser.Id).ToArrayAsync());
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.SetUserStatusAsync(ownerSession, new SetConsoleUserStatusRequest("missing", AccessControlUserStatus.Active)));
    }

    [Fact]
    public async Task UpdateUserRolesAddsAndRemovesBuiltInRolesButNeverTheLastOne()
    {
        var (host, _, ownerSession, operatorUser) = await CreateAsync();
        using var _ = host;

        await Assert.ThrowsAsync<AccessControlConfigurationException>(() => host.Facade.UpdateUserRolesAsync(ownerSession, new UpdateConsoleUserRolesRequest(operatorUser.Id, RemoveRoleKeys: [AccessControlRoles.ConsoleOperator])));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.UpdateUserRolesAsync(ownerSession, new UpdateConsoleUserRolesRequest(operatorUser.Id, AddRoleKeys: ["custom.role"])));
        var bindings = await host.Facade.UpdateUserRolesAsync(ownerSession, new UpdateConsoleUserRolesRequest(operatorUser.Id, [" Console.Admin "], [AccessControlRoles.ConsoleOperator]));

        Assert.Equal(AccessControlRoles.ConsoleAdmin, Assert.Single(bindings).RoleKey);
        Assert.True((await host.Facade.GetCurrentUserAsync(TestHost.SessionFor(operatorUser))).CanManageAdminConsole);
    }

    [Fact]
    public async Task AuthorizeDecidesForTheProvidedContextAndRecordsTheDecision()
    {
        var (host, _, _, operatorUser) = await CreateAsync();
        using var _ = host;

        var decision = await host.Facade.AuthorizeAsync(new ContextProvider(new AccessContext(operatorUser.Id, "Infrastructure")), "execute", "infrastructure.terminal", "srv-1");

        Assert.True(decision.Allowed);
        Assert.Equal(("infrastructure", "infrastructure.terminal:srv-1", AccessAction.Execute), (decision.Request.AppKey, decision.Request.Resource?.ScopeKey, decision.Request.Action));
        Assert.Equal(AccessAuditEventKind.HighRiskActionAuthorized, (await host.AuditKindsAsync())[^1]);
        Assert.False((await host.Facade.AuthorizeAsync(new ContextProvider(new AccessContext(operatorUser.Id)), "Manage", "infrastructure.terminal")).Allowed);
        Assert.Equal(AccessAuditEventKind.AccessDecisionDenied, (await host.AuditKindsAsync())[^1]);
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.AuthorizeAsync(new ContextProvider(null), "Read", "bss"));
    }

    [Fact]
    public async Task InvitationCallsUseTheSessionUserAndRefuseRevokingAnAcceptedInvitation()
    {
        var (host, owner, ownerSession, _) = await CreateAsync();
        using var _ = host;
        var request = new CreateInvitationRequest("i@example.com", [new InvitationRoleGrant(AccessControlRoles.ConsoleViewer, AccessControlScopeType.Global, null!)]);

        var created = await host.Facade.CreateInvitationAsync(ownerSession, request);
        Assert.Equal(owner.Id, created.Invitation.CreatedByUserId);
        await host.Facade.AcceptInvitationAsync(new AcceptInvitationRequest(created.Token, new ExternalIdentityLogin("oidc", "iss", "s", null, "i@example.com", true, null)));
        await Assert.ThrowsAsync<AccessControlConflictException>(() => host.Facade.RevokeInvitationAsync(ownerSession, created.Invitation.Id));

        var other = await host.Facade.CreateInvitationAsync(ownerSession, request with { CreatedByUserId = "someone" });
        Assert.Equal("someone", other.Invitation.CreatedByUserId);
        Assert.Equal(AccessInvitationStatus.Revoked, (await host.Facade.RevokeInvitationAsync(ownerSession, other.Invitation.Id)).Status);
        Assert.Equal(owner.Id, (await host.Service.ListAuditEventsAsync(TestHost.None))[^1].ActorUserId);
    }

    [Fact]
    public async Task PasswordIsStillThereWhenTheJsonStoreIsOpenedAgain()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var (host, _, _, operatorUser) = await CreateAsync(directory);
        host.Dispose();

        using var reopened = new TestHost(directory);
        Assert.Equal(operatorUser.Id, (await reopened.Facade.LoginAsync(new ConsoleLoginRequest("operator", Password))).UserId);
        Assert.DoesNotContain(Password, await File.ReadAllTextAsync(Path.Combine(directory, "access-control.json")));
    }

    private sealed class ContextProvider(AccessContext? context) : IAccessProvider
    {
        public Task<AccessContext?> GetAccessContextAsync(CancellationToken cancellationToken = default) => Task.FromResult(context);
    }
}
