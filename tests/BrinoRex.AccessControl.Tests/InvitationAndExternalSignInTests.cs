/*
 * These tests cover invitations and external identity sign-in. They check that creation stores
 * only a SHA-256 hash of the token, that acceptance through host.Facade or host.Service creates or
 * links a user and applies the invited grants, and how revocation and expiry change status. They
 * also check that the store's token-hash lookup follows updates, and how external logins are
 * resolved with auto-provisioning or by linking on a verified email. The Login and Invite helpers
 * build the request records the tests share.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrinoRex.AccessControl.Tests;

public sealed class InvitationAndExternalSignInTests
{
    /// <summary>
    /// The provider " OIDC " is padded and upper-case on purpose. Later lookups use "oidc", so the
    /// stored link must be normalised.
    /// </summary>
    private static ExternalIdentityLogin Login(string subject, string? email, bool verified = true)
        => new(" OIDC ", "https://issuer", subject, null, email, verified, "Ivy Ext");

    /// <summary>
    /// Each invitation carries one global ConsoleViewer role grant plus any resource grants, and
    /// names "inviter" as its creator.
    /// </summary>
    private static CreateInvitationRequest Invite(string email, params InvitationResourceGrant[] resourceGrants)
        => new(email, [new InvitationRoleGrant(AccessControlRoles.ConsoleViewer, AccessControlScopeType.Global, null!)], resourceGrants, CreatedByUserId: "inviter");

    [Fact]
    public async Task CreateInvitationKeepsOnlyTheTokenHash()
    {
        using var host = await TestHost.SeededAsync();

        // A 45-day Ttl is requested, but the stored invitation is expected to last seven days.
        var created = await host.Service.CreateInvitationAsync(Invite(" Ivy@Example.com ") with { Ttl = TimeSpan.FromDays(45) }, TestHost.None);

        Assert.Equal(43, created.Token.Length);
        var stored = Assert.Single(await host.Service.ListInvitationsAsync(TestHost.None));
        // The stored hash is the lower-case hex SHA-256 of the token's UTF-8 bytes. The serialised
        // record must not contain the token itself, so only the creator of the invitation ever
        // sees the token.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(created.Token))).ToLowerInvariant(), stored.TokenSha256);
        Assert.Equal(("ivy@example.com", AccessInvitationStatus.Pending, TimeSpan.FromDays(7)), (stored.Email, stored.Status, stored.ExpiresAt - stored.CreatedAt));
        Assert.DoesNotContain(created.Token, System.Text.Json.JsonSerializer.Serialize(stored));
        // An invitation with no role grants and no resource grants is rejected as a configuration
        // error.
        await Assert.ThrowsAsync<AccessControlConfigurationException>(() => host.Service.CreateInvitationAsync(new CreateInvitationRequest("x@example.com", []), TestHost.None));
    }

    [Fact]
    public async Task AcceptCreatesTheUserLinksTheIdentityAndAppliesRoleAndResourceGrants()
    {
        using var host = await TestHost.SeededAsync();
        // This resource grant (type "Doc", id " A1 ") should become a Resource-scoped binding with
        // the key "doc:a1".
        var created = await host.Service.CreateInvitationAsync(Invite("ivy@example.com", new InvitationResourceGrant("workdesk", "Doc", " A1 ", AccessControlRoles.WorkdeskUser)), TestHost.None);

        // The login email differs in case from the invited address and still matches. The padded
        // display name " Ivy " is trimmed, and the username "ivy" is derived from it.
        var result = await host.Facade.AcceptInvitationAsync(new AcceptInvitationRequest(created.Token, Login("sub-1", "IVY@example.com"), " Ivy "));

        Assert.True(result.CreatedUser);
        Assert.Equal(("ivy@example.com", "Ivy", "ivy"), (result.User.Email, result.User.DisplayName, result.User.Username));
        Assert.Equal((AccessInvitationStatus.Accepted, result.User.Id), (result.Invitation.Status, result.Invitation.AcceptedByUserId));
        Assert.Equal(
            [(AccessControlRoles.ConsoleViewer, AccessControlScopeType.Global, (string?)null), (AccessControlRoles.WorkdeskUser, AccessControlScopeType.Resource, "doc:a1")],
            result.RoleBindings.Select(x => (x.RoleKey, x.ScopeType, (string?)x.ScopeKey)));
        // All bindings, including the role grant from the invitation, are attributed to the
        // inviter rather than to the new user.
        Assert.All(result.RoleBindings, x => Assert.Equal("inviter", x.CreatedByUserId));
        Assert.Equal(result.User.Id, (await host.Store.GetExternalIdentityAsync("oidc", "https://issuer", "sub-1", TestHost.None))?.UserId);
        // The resource binding allows work on doc A1 only, and the same request for B2 is refused.
        Assert.True((await host.DecideAsync(result.User, "workdesk.tasks", AccessAction.Write, resource: new AccessResourceRef("doc", "A1"))).Allowed);
        Assert.False((await host.DecideAsync(result.User, "workdesk.tasks", AccessAction.Write, resource: new AccessResourceRef("doc", "B2"))).Allowed);
    }

    [Fact]
    public async Task AcceptLinksAndReactivatesAnExistingUser()
    {
        using var host = await TestHost.SeededAsync();
        var existing = await host.RegisterAsync("ivy@example.com");
        await host.Service.UpdateUserAsync(existing.Id, new UpdateUserRequest(null, AccessControlUserStatus.Suspended, null, null), TestHost.None);
        var created = await host.Service.CreateInvitationAsync(Invite("ivy@example.com"), TestHost.None);

        // The login email here is unverified, yet acceptance succeeds, because the token already
        // ties the invitation to that address.
        var result = await host.Service.AcceptInvitationAsync(new AcceptInvitationRequest(created.Token, Login("sub-2", "ivy@example.com", verified: false)), TestHost.None);

        Assert.False(result.CreatedUser);
        // The suspended user is reactivated as part of acceptance, and the audit log records
        // UserActivated.
        Assert.Equal((existing.Id, AccessControlUserStatus.Active), (result.User.Id, result.User.Status));
        Assert.Contains(AccessAuditEventKind.UserActivated, await host.AuditKindsAsync());
    }

    [Fact]
    public async Task AcceptRefusesWrongEmailUnknownTokenExpiryAndNonPending()
    {
        using var host = await TestHost.SeededAsync();
        var created = await host.Service.CreateInvitationAsync(Invite("ivy@example.com"), TestHost.None);
        var request = new AcceptInvitationRequest(created.Token, Login("sub-3", "other@example.com"));

        // A different email and a missing email are both refused. A token with a character
        // appended finds no invitation. None of these failed attempts changes the invitation's
        // status.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Facade.AcceptInvitationAsync(request));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Facade.AcceptInvitationAsync(request with { ExternalLogin = Login("sub-3", null) }));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Facade.AcceptInvitationAsync(request with { Token = created.Token + "x" }));
        Assert.Equal(AccessInvitationStatus.Pending, (await host.Store.GetInvitationByIdAsync(created.Invitation.Id, TestHost.None))!.Status);

        // The expiry is pushed into the past directly in the store, bypassing the service.
        await host.Store.UpdateInvitationAsync(created.Invitation with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) }, TestHost.None);
        var valid = request with { ExternalLogin = Login("sub-3", "ivy@example.com") };
        // The first acceptance attempt after expiry also persists the Expired status, so the next
        // attempt fails with "not pending" instead.
        Assert.Equal("Invitation has expired.", (await Assert.ThrowsAsync<AccessControlConfigurationException>(() => host.Facade.AcceptInvitationAsync(valid))).Message);
        Assert.Equal(AccessInvitationStatus.Expired, (await host.Store.GetInvitationByIdAsync(created.Invitation.Id, TestHost.None))!.Status);
        Assert.Equal("Invitation is not pending.", (await Assert.ThrowsAsync<AccessControlConfigurationException>(() => host.Facade.AcceptInvitationAsync(valid))).Message);
    }

    [Fact]
    public async Task RevokeMarksPendingInvitationsAndRefusesAcceptedOnes()
    {
        using var host = await TestHost.SeededAsync();
        var pending = await host.Service.CreateInvitationAsync(Invite("a@example.com"), TestHost.None);
        var accepted = await host.Service.CreateInvitationAsync(Invite("b@example.com"), TestHost.None);
        await host.Service.AcceptInvitationAsync(new AcceptInvitationRequest(accepted.Token, Login("sub-4", "b@example.com")), TestHost.None);

        var revoked = await host.Service.RevokeInvitationAsync(pending.Invitation.Id, "actor", TestHost.None);

        Assert.Equal(AccessInvitationStatus.Revoked, revoked.Status);
        Assert.NotNull(revoked.RevokedAt);
        // Revoking an already revoked invitation returns the same record and writes no second
        // InvitationRevoked event.
        Assert.Equal(revoked, await host.Service.RevokeInvitationAsync(pending.Invitation.Id, "actor", TestHost.None));
        Assert.Single(await host.AuditKindsAsync(), AccessAuditEventKind.InvitationRevoked);
        // A revoked token cannot be accepted. Revoking an accepted invitation is a conflict, and
        // an unknown id is not found.
        await Assert.ThrowsAsync<AccessControlConfigurationException>(() => host.Service.AcceptInvitationAsync(new AcceptInvitationRequest(pending.Token, Login("sub-5", "a@example.com")), TestHost.None));
        await Assert.ThrowsAsync<AccessControlConflictException>(() => host.Service.RevokeInvitationAsync(accepted.Invitation.Id, "actor", TestHost.None));
        await Assert.ThrowsAsync<AccessControlNotFoundException>(() => host.Service.RevokeInvitationAsync("missing", "actor", TestHost.None));
    }

    [Fact]
    public async Task UpdatingTheTokenHashRetiresTheOldToken()
    {
        using var host = await TestHost.SeededAsync();
        var created = await host.Service.CreateInvitationAsync(Invite("r@example.com"), TestHost.None);
        var oldHash = created.Invitation.TokenSha256;

        // The hash is changed through the store, which must keep its lookup by hash in step.
        await host.Store.UpdateInvitationAsync(created.Invitation with { TokenSha256 = "rotated" }, TestHost.None);

        Assert.Null(await host.Store.GetInvitationByTokenSha256Async(oldHash, TestHost.None));
        Assert.Equal(created.Invitation.Id, (await host.Store.GetInvitationByTokenSha256Async("rotated", TestHost.None)).Id);
    }

    [Fact]
    public async Task ExternalSignInProvisionsThenKnowsTheLink()
    {
        using var host = await TestHost.SeededAsync();
        // Provisioning is on, with one default grant scoped to the app "Workdesk".
        var options = new ExternalIdentityProvisioningOptions(AutoProvisionExternalUsers: true,
            DefaultRoleGrants: [new InvitationRoleGrant(AccessControlRoles.WorkdeskUser, AccessControlScopeType.App, "Workdesk")]);

        var provisioned = await host.Get<IExternalIdentityService>().ResolveAsync(Login(" sub-6 ", null) with { Username = " Ivy Ext " }, options);
        Assert.Equal((true, true, "ivyext", "sub-6@external.brinorex.local"), (provisioned.Created, provisioned.LinkedIdentity, provisioned.User.Username, provisioned.User.Email));
        // The default grant's scope key is stored in lower case as "workdesk".
        Assert.Equal((AccessControlRoles.WorkdeskUser, "workdesk"), (Assert.Single(provisioned.RoleBindings).RoleKey, provisioned.RoleBindings[0].ScopeKey));

        // Default options are used, yet the known subject resolves to the same user with nothing
        // created or newly linked.
        var known = await host.Facade.ResolveExternalIdentityAsync(Login("sub-6", "new@example.com") with { DisplayName = "Renamed" }, new ExternalIdentityProvisioningOptions());
        Assert.Equal((false, false, provisioned.User.Id), (known.Created, known.LinkedIdentity, known.User.Id));
        var link = await host.Store.GetExternalIdentityAsync("oidc", "https://issuer", "sub-6", TestHost.None);
        // The stored link takes the newer email and display name from this login.
        Assert.Equal(("new@example.com", "Renamed"), (link!.Email, link.DisplayName));
    }

    [Fact]
    public async Task ExternalSignInLinksOnlyAVerifiedEmailWhenProvisioningIsOff()
    {
        using var host = await TestHost.SeededAsync();
        var user = await host.RegisterAsync("ivy@example.com", AccessControlRoles.ConsoleViewer);

        // An unverified email is refused, and so is a verified email when LinkByVerifiedEmail is
        // off.
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.ResolveExternalIdentityAsync(Login("sub-7", "ivy@example.com", verified: false), new ExternalIdentityProvisioningOptions()));
        await Assert.ThrowsAsync<AccessControlUnauthorizedException>(() => host.Facade.ResolveExternalIdentityAsync(Login("sub-7", "ivy@example.com"), new ExternalIdentityProvisioningOptions(LinkByVerifiedEmail: false)));
        // Linking by verified email is on by default. The padded upper-case email finds the
        // existing user, and the ConsoleOwner default grant is not applied to a user who is only
        // linked.
        var linked = await host.Facade.ResolveExternalIdentityAsync(Login("sub-7", " IVY@example.com "), new ExternalIdentityProvisioningOptions(AutoProvisionExternalUsers: false, DefaultRoleGrants: [new InvitationRoleGrant(AccessControlRoles.ConsoleOwner, AccessControlScopeType.Global, null!)]));

        Assert.Equal((user.Id, false, true), (linked.User.Id, linked.Created, linked.LinkedIdentity));
        Assert.Equal(AccessControlRoles.ConsoleViewer, Assert.Single(linked.RoleBindings).RoleKey);
        // A blank subject is rejected with ArgumentException, not Unauthorized.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Facade.ResolveExternalIdentityAsync(Login(" ", "ivy@example.com"), new ExternalIdentityProvisioningOptions()));
    }
}
