/*
 * Manages console users, groups, role definitions, role bindings, invitations and external
 * identity links, with all persistence going through one store and most writes followed by an
 * audit event. The feature catalog supplies the system roles and the features and actions that
 * custom role permissions are checked against. External sign-in resolves a link, links by verified
 * e-mail, or provisions a user, then grants default roles. Invitations hand out a random token
 * once and keep only its SHA-256 hash, which acceptance looks up. Effective roles merge a user's
 * direct bindings with the bindings of their groups, and a Deny binding removes that role key.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrinoRex.AccessControl;

public sealed partial class AccessControlService : IAccessControlService, IExternalIdentityService
{
    /// <summary>
    /// The only persistence dependency: every read, write and audit append in this class goes
    /// through it.
    /// </summary>
    private IAccessControlStore _store;

    /// <summary>
    /// Source of the system roles seeded by EnsureSystemRolesAsync and of the feature lookups that
    /// NormalizePermissionGrants validates custom permissions against.
    /// </summary>
    private readonly AccessFeatureCatalog _featureCatalog;
    /// <summary>
    /// When no catalog is passed, the service uses one built only from the builtin feature
    /// provider, so only builtin features and system roles are known.
    /// </summary>
    public AccessControlService(IAccessControlStore store, AccessFeatureCatalog? featureCatalog = null)
    {
        _store = store;
        _featureCatalog = featureCatalog ?? new AccessFeatureCatalog(new[] { new BuiltinAccessFeatureProvider() });
    }

    /// <summary>
    /// Seeds every system role from the catalog: the definition is upserted with IsSystem true,
    /// then its permission list is handed to the store's replace call. Both timestamps are set to
    /// the current time on every run. No audit events are written here.
    /// </summary>
    public async Task EnsureSystemRolesAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var role in _featureCatalog.SystemRoles)
        {
            await _store.UpsertRoleDefinitionAsync(
                new AccessRoleDefinition(
                    role.RoleKey,
                    role.DisplayName,
                    role.Scope,
                    role.Description,
                    IsSystem: true,
                    now,
                    now),
                cancellationToken).ConfigureAwait(false);

            // Runs after the definition upsert so the role exists before its permissions are
            // written; the full catalog permission list for the role is passed each time.
            await _store.ReplaceRolePermissionsAsync(role.RoleKey, role.Permissions, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The catalog's feature list is already in memory, so it is wrapped in a completed task
    /// instead of going to the store.
    /// </summary>
    public Task<IReadOnlyList<AccessFeatureDescriptor>> ListFeatureDescriptorsAsync(CancellationToken cancellationToken)
        => Task.FromResult(_featureCatalog.Features);

    /// <summary>
    /// The list and get methods below pass straight through to the store with no filtering or
    /// normalization.
    /// </summary>
    public Task<IReadOnlyList<ConsoleUser>> ListUsersAsync(CancellationToken cancellationToken)
        => _store.ListUsersAsync(cancellationToken);

    public Task<ConsoleUser?> GetUserByIdAsync(string userId, CancellationToken cancellationToken)
        => _store.GetUserByIdAsync(userId, cancellationToken);

    public Task<IReadOnlyList<AccessGroup>> ListGroupsAsync(CancellationToken cancellationToken)
        => _store.ListGroupsAsync(cancellationToken);

    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsAsync(CancellationToken cancellationToken)
        => _store.ListGroupMembershipsAsync(cancellationToken);

    public Task<IReadOnlyList<AccessRoleDefinition>> ListRoleDefinitionsAsync(CancellationToken cancellationToken)
        => _store.ListRoleDefinitionsAsync(cancellationToken);

    public Task<IReadOnlyList<AccessPermissionGrant>> ListRolePermissionsAsync(CancellationToken cancellationToken)
        => _store.ListRolePermissionsAsync(cancellationToken);

    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsAsync(CancellationToken cancellationToken)
        => _store.ListRoleBindingsAsync(cancellationToken);

    public Task<IReadOnlyList<AccessInvitation>> ListInvitationsAsync(CancellationToken cancellationToken)
        => _store.ListInvitationsAsync(cancellationToken);

    public Task<IReadOnlyList<AccessAuditEvent>> ListAuditEventsAsync(CancellationToken cancellationToken)
        => _store.ListAuditEventsAsync(cancellationToken);

    /// <summary>
    /// Every denied decision is audited; an allowed one only in the high-risk case below. The
    /// summary falls back to "feature.action denied." when no denial reason is set.
    /// </summary>
    public async Task RecordAccessDecisionAsync(AccessDecision decision, string? actorUserId, CancellationToken cancellationToken)
    {
        if (!decision.Allowed)
        {
            await AppendAuditAsync(
                AccessAuditEventKind.AccessDecisionDenied,
                actorUserId,
                targetUserId: decision.Request.UserId,
                targetId: decision.Request.FeatureKey,
                summary: decision.DenialReason ?? $"{decision.Request.FeatureKey}.{decision.Request.Action} denied.",
                cancellationToken).ConfigureAwait(false);
            // Stops here so a denied decision is not also checked against the high-risk rule.
            return;
        }

        // An allowed request is audited only when its risk is High or above and its action is
        // Write or above, Write being the first action that changes data. This relies on the
        // order of the enum values.
        if (decision.Risk >= AccessDecisionRisk.High && decision.Request.Action >= AccessAction.Write)
        {
            await AppendAuditAsync(
                AccessAuditEventKind.HighRiskActionAuthorized,
                actorUserId,
                targetUserId: decision.Request.UserId,
                targetId: decision.Request.FeatureKey,
                summary: $"{decision.Request.FeatureKey}.{decision.Request.Action} authorized with {decision.Risk} risk.",
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Three paths: an existing link for provider, issuer and subject is refreshed and returned;
    /// otherwise an existing user may be found by verified e-mail; otherwise a new user is
    /// provisioned when allowed, or the call throws. Only the provisioning path grants default
    /// roles, and the returned bindings are always read fresh through
    /// GetEffectiveRoleBindingsAsync.
    /// </summary>
    public async Task<ExternalIdentityResolution> ResolveOrProvisionExternalIdentityAsync(
        ExternalIdentityLogin login,
        ExternalIdentityProvisioningOptions options,
        CancellationToken cancellationToken)
    {
        ValidateExternalLogin(login);
        var now = DateTimeOffset.UtcNow;
        // The provider id is lower-cased and issuer and subject trimmed, so lookups match links
        // stored below with the same normalization.
        var providerId = NormalizeProviderId(login.ProviderId);
        var issuer = login.Issuer.Trim();
        var subject = login.Subject.Trim();
        var email = NormalizeEmailOrNull(login.Email);

        var existingIdentity = await _store.GetExternalIdentityAsync(providerId, issuer, subject, cancellationToken).ConfigureAwait(false);
        if (existingIdentity is not null)
        {
            // A link whose user no longer exists throws instead of creating a new user, leaving
            // the link unchanged.
            var existingUser = await _store.GetUserByIdAsync(existingIdentity.UserId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("External identity is linked to a missing user.");
            // A login without a usable e-mail keeps the stored one, but EmailVerified and
            // DisplayName are overwritten with whatever the login carries, including null.
            var nextIdentity = existingIdentity with
            {
                Email = email ?? existingIdentity.Email,
                EmailVerified = login.EmailVerified,
                DisplayName = login.DisplayName,
                LastLoginAt = now
            };
            await _store.UpsertExternalIdentityAsync(nextIdentity, cancellationToken).ConfigureAwait(false);

            // Created and LinkedIdentity are both false because nothing new was created or linked
            // on this path.
            return new ExternalIdentityResolution(existingUser, Created: false, LinkedIdentity: false, await GetEffectiveRoleBindingsAsync(existingUser.Id, cancellationToken).ConfigureAwait(false));
        }

        ConsoleUser? user = null;
        // Linking by e-mail needs all three: the option enabled, the provider marking the e-mail
        // verified, and an address that normalizes to non-null.
        if (options.LinkByVerifiedEmail && login.EmailVerified && email is not null)
        {
            user = await _store.GetUserByEmailAsync(email, cancellationToken).ConfigureAwait(false);
        }

        var createdUser = false;

        if (user is null)
        {
            // With no matching user and provisioning off, the login is refused with an
            // unauthorized exception and nothing is written.
            if (!options.AutoProvisionExternalUsers)
            {
                throw new AccessControlUnauthorizedException("External user is not invited and auto-provisioning is disabled.");
            }

            user = CreateUserFromExternalLogin(login, email, AccessControlUserStatus.Active, now);
            await _store.UpsertUserAsync(user, cancellationToken).ConfigureAwait(false);
            await AppendAuditAsync(AccessAuditEventKind.UserCreated, options.ActorUserId, user.Id, user.Id, "External user provisioned.", cancellationToken).ConfigureAwait(false);
            createdUser = true;

            // Default grants are normalized and de-duplicated first; GrantRoleAsync also skips
            // bindings that already exist. Each binding is attributed to the options' actor.
            foreach (var grant in NormalizeRoleGrants(options.DefaultRoleGrants ?? Array.Empty<InvitationRoleGrant>()))
            {
                await GrantRoleAsync(new GrantRoleRequest(
                    AccessControlPrincipalType.User,
                    user.Id,
                    grant.RoleKey,
                    grant.ScopeType,
                    grant.ScopeKey,
                    options.ActorUserId), cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached both for a user found by e-mail and for a new user; when the login had no usable
        // e-mail, the link stores an empty string.
        var identity = new ExternalIdentityLink(
            user.Id,
            providerId,
            issuer,
            subject,
            Email: email ?? string.Empty,
            EmailVerified: login.EmailVerified,
            login.DisplayName,
            LinkedAt: now,
            LastLoginAt: now);
        await _store.UpsertExternalIdentityAsync(identity, cancellationToken).ConfigureAwait(false);
        // The audit summary is the normalized provider id.
        await AppendAuditAsync(AccessAuditEventKind.ExternalIdentityLinked, options.ActorUserId, user.Id, user.Id, providerId, cancellationToken).ConfigureAwait(false);

        // LinkedIdentity is true on this path whether the user was found by e-mail or newly
        // created.
        return new ExternalIdentityResolution(user, createdUser, LinkedIdentity: true, await GetEffectiveRoleBindingsAsync(user.Id, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Creates a pending invitation for a required e-mail with at least one role grant and an
    /// expiry of now plus the normalized TTL. The plain token exists only in the returned result;
    /// the stored invitation holds just its hash.
    /// </summary>
    public async Task<CreateInvitationResult> CreateInvitationAsync(CreateInvitationRequest request, CancellationToken cancellationToken)
    {
        var email = NormalizeEmail(request.Email);
        var roleGrants = NormalizeRoleGrants(request.RoleGrants);
        // The count is taken after normalization and de-duplication, so an empty list fails while
        // repeated grants collapse to one.
        if (roleGrants.Count == 0)
        {
            throw new AccessControlConfigurationException("Invitation must grant at least one role.");
        }

        var now = DateTimeOffset.UtcNow;
        var token = CreateToken();
        var invitation = new AccessInvitation(
            Guid.NewGuid().ToString("N"),
            email,
            HashToken(token),
            AccessInvitationStatus.Pending,
            roleGrants,
            NormalizeResourceGrants(request.ResourceGrants ?? Array.Empty<InvitationResourceGrant>()),
            now,
            now.Add(NormalizeTtl(request.Ttl)),
            request.CreatedByUserId,
            AcceptedAt: null,
            AcceptedByUserId: null,
            RevokedAt: null);

        // The audit event has no target user because no user is bound to the invitation yet.
        await _store.InsertInvitationAsync(invitation, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.InvitationCreated, request.CreatedByUserId, null, invitation.Id, email, cancellationToken).ConfigureAwait(false);

        // Only place the plain token is available; if it is lost, the invitation cannot be
        // accepted because only the hash is stored.
        return new CreateInvitationResult(invitation, token);
    }

    /// <summary>
    /// Accepts a pending, unexpired invitation for the login whose e-mail matches it. It finds or
    /// creates the user, links the external identity, grants every invited role and resource role,
    /// and only then marks the invitation accepted.
    /// </summary>
    public async Task<AcceptInvitationResult> AcceptInvitationAsync(AcceptInvitationRequest request, CancellationToken cancellationToken)
    {
        ValidateExternalLogin(request.ExternalLogin);
        // The presented token is hashed with the same HashToken used at creation, so the lookup
        // matches the stored hash.
        var invitation = await _store.GetInvitationByTokenSha256Async(HashToken(request.Token), cancellationToken).ConfigureAwait(false)
            ?? throw new AccessControlNotFoundException("Invitation was not found.");
        // Accepted, revoked and expired invitations are all rejected here.
        if (invitation.Status != AccessInvitationStatus.Pending)
        {
            throw new AccessControlConfigurationException("Invitation is not pending.");
        }

        var now = DateTimeOffset.UtcNow;
        // ExpiresAt equal to now already counts as expired. The Expired status is saved before
        // throwing, so later attempts fail at the pending check.
        if (invitation.ExpiresAt <= now)
        {
            await _store.UpdateInvitationAsync(invitation with { Status = AccessInvitationStatus.Expired }, cancellationToken).ConfigureAwait(false);
            throw new AccessControlConfigurationException("Invitation has expired.");
        }

        // The invitation e-mail was stored normalized to lower case, and the comparison ignores
        // case as well.
        var loginEmail = NormalizeEmailOrNull(request.ExternalLogin.Email)
                         ?? throw new InvalidOperationException("External login email is required to accept an invitation.");
        if (!string.Equals(loginEmail, invitation.Email, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("External login email does not match the invitation.");
        }

        var providerId = NormalizeProviderId(request.ExternalLogin.ProviderId);
        var issuer = request.ExternalLogin.Issuer.Trim();
        var subject = request.ExternalLogin.Subject.Trim();
        var existingIdentity = await _store.GetExternalIdentityAsync(providerId, issuer, subject, cancellationToken).ConfigureAwait(false);
        // The user is looked up by the existing link first, then by the invitation e-mail, and
        // only created if both fail. A link pointing to a missing user yields null and falls
        // through to the e-mail lookup.
        var user = existingIdentity is not null
            ? await _store.GetUserByIdAsync(existingIdentity.UserId, cancellationToken).ConfigureAwait(false)
            : null;
        user ??= await _store.GetUserByEmailAsync(invitation.Email, cancellationToken).ConfigureAwait(false);

        var createdUser = false;
        if (user is null)
        {
            user = CreateUserFromExternalLogin(request.ExternalLogin, invitation.Email, AccessControlUserStatus.Active, now, request.DisplayName);
            await _store.UpsertUserAsync(user, cancellationToken).ConfigureAwait(false);
            await AppendAuditAsync(AccessAuditEventKind.UserCreated, request.ActorUserId, user.Id, user.Id, "Invitation accepted.", cancellationToken).ConfigureAwait(false);
            createdUser = true;
        }
        else if (user.Status is AccessControlUserStatus.Invited or AccessControlUserStatus.Suspended)
        {
            user = user with { Status = AccessControlUserStatus.Active, UpdatedAt = now };
            await _store.UpsertUserAsync(user, cancellationToken).ConfigureAwait(false);
            await AppendAuditAsync(AccessAuditEventKind.UserActivated, request.ActorUserId, user.Id, user.Id, "Invitation accepted.", cancellationToken).ConfigureAwait(false);
        }

        // LinkedAt is kept from an existing link so re-accepting does not reset it; the link's
        // e-mail is the invitation e-mail.
        var identity = new ExternalIdentityLink(
            user.Id,
            providerId,
            issuer,
            subject,
            invitation.Email,
            request.ExternalLogin.EmailVerified,
            request.ExternalLogin.DisplayName,
            LinkedAt: existingIdentity?.LinkedAt ?? now,
            LastLoginAt: now);
        await _store.UpsertExternalIdentityAsync(identity, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.ExternalIdentityLinked, request.ActorUserId, user.Id, user.Id, providerId, cancellationToken).ConfigureAwait(false);

        // Collects the binding returned for each grant, whether GrantRoleAsync created it or found
        // it already present.
        var bindings = new List<RoleBinding>();
        foreach (var grant in NormalizeRoleGrants(invitation.RoleGrants))
        {
            // Bindings are attributed to the invitation's creator, not to the accepting user.
            var binding = await GrantRoleAsync(new GrantRoleRequest(
                AccessControlPrincipalType.User,
                user.Id,
                grant.RoleKey,
                grant.ScopeType,
                grant.ScopeKey,
                invitation.CreatedByUserId), cancellationToken).ConfigureAwait(false);
            bindings.Add(binding);
        }

        // Resource grants give their role at the resource scope, also created by the inviter.
        foreach (var grant in invitation.ResourceGrants)
        {
            // A resource grant's app key is not used here; the resource scope key comes from
            // AccessResourceRef built from type and id.
            bindings.Add(await GrantRoleAsync(new GrantRoleRequest(
                AccessControlPrincipalType.User,
                user.Id,
                grant.RoleKey,
                AccessControlScopeType.Resource,
                new AccessResourceRef(grant.ResourceType, grant.ResourceId).ScopeKey,
                invitation.CreatedByUserId), cancellationToken).ConfigureAwait(false));
        }

        // The invitation is marked accepted only after all grants succeed; if a grant throws it
        // stays pending, and a retry finds the bindings already made.
        var accepted = invitation with
        {
            Status = AccessInvitationStatus.Accepted,
            AcceptedAt = now,
            AcceptedByUserId = user.Id
        };
        await _store.UpdateInvitationAsync(accepted, cancellationToken).ConfigureAwait(false);
        // The accepting user is the actor of this event.
        await AppendAuditAsync(AccessAuditEventKind.InvitationAccepted, user.Id, user.Id, invitation.Id, invitation.Email, cancellationToken).ConfigureAwait(false);

        return new AcceptInvitationResult(user, accepted, createdUser, bindings);
    }

    /// <summary>
    /// Creates or updates a local user found by the requested id or, failing that, by e-mail. The
    /// id is the existing user's id, else the trimmed requested id, else a new GUID. Role grants
    /// are added on top of existing bindings; none are removed.
    /// </summary>
    public async Task<ConsoleUser> RegisterLocalUserAsync(RegisterLocalUserRequest request, CancellationToken cancellationToken)
    {
        var email = NormalizeEmail(request.Email);
        var now = DateTimeOffset.UtcNow;

        ConsoleUser? existing = null;
        if (!string.IsNullOrWhiteSpace(request.UserId))
        {
            existing = await _store.GetUserByIdAsync(request.UserId.Trim(), cancellationToken).ConfigureAwait(false);
        }

        existing ??= await _store.GetUserByEmailAsync(email, cancellationToken).ConfigureAwait(false);

        // Status, culture and time zone come from the request as given; an existing user keeps
        // CreatedAt.
        var user = new ConsoleUser(
            existing?.Id ?? (string.IsNullOrWhiteSpace(request.UserId) ? Guid.NewGuid().ToString("N") : request.UserId.Trim()),
            email,
            string.IsNullOrWhiteSpace(request.DisplayName) ? email : request.DisplayName.Trim(),
            string.IsNullOrWhiteSpace(request.Username) ? SanitizeUsername(email.Split('@', 2)[0]) : SanitizeUsername(request.Username),
            request.Status,
            request.PreferredCulture,
            request.TimeZoneId,
            existing?.CreatedAt ?? now,
            now);

        await _store.UpsertUserAsync(user, cancellationToken).ConfigureAwait(false);
        // The audit kind and summary depend on whether a user was found before the upsert.
        await AppendAuditAsync(existing is null ? AccessAuditEventKind.UserCreated : AccessAuditEventKind.UserUpdated, request.ActorUserId, user.Id, user.Id, existing is null ? "Local user registered." : "Local user updated.", cancellationToken).ConfigureAwait(false);

        foreach (var grant in NormalizeRoleGrants(request.RoleGrants))
        {
            await GrantRoleAsync(new GrantRoleRequest(
                AccessControlPrincipalType.User,
                user.Id,
                grant.RoleKey,
                grant.ScopeType,
                grant.ScopeKey,
                request.ActorUserId), cancellationToken).ConfigureAwait(false);
        }

        return user;
    }

    /// <summary>
    /// Replaces display name, status, culture and time zone from the request. A blank display name
    /// resets to the e-mail, and blank culture or time zone becomes null. The audit kind reflects
    /// the status change via ResolveUserUpdateKind.
    /// </summary>
    public async Task<ConsoleUser> UpdateUserAsync(string userId, UpdateUserRequest request, CancellationToken cancellationToken)
    {
        var user = await _store.GetUserByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new AccessControlNotFoundException("User was not found.");
        var updated = user with
        {
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? user.Email : request.DisplayName.Trim(),
            Status = request.Status,
            PreferredCulture = NormalizeOptionalText(request.PreferredCulture),
            TimeZoneId = NormalizeOptionalText(request.TimeZoneId),
            UpdatedAt = DateTimeOffset.UtcNow
        };

        await _store.UpsertUserAsync(updated, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(ResolveUserUpdateKind(user.Status, updated.Status), request.ActorUserId, updated.Id, updated.Id, $"User status is {updated.Status}.", cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// Marks the user Deleted and keeps the record; this method leaves bindings, group memberships
    /// and identity links as they are.
    /// </summary>
    public async Task<ConsoleUser> DeleteUserAsync(string userId, string? actorUserId, CancellationToken cancellationToken)
    {
        var user = await _store.GetUserByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("User was not found.");
        var deleted = user with
        {
            Status = AccessControlUserStatus.Deleted,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        await _store.UpsertUserAsync(deleted, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.UserDeleted, actorUserId, deleted.Id, deleted.Id, "User was deleted.", cancellationToken).ConfigureAwait(false);
        return deleted;
    }

    /// <summary>
    /// Kind defaults to "Local" when blank, and blank external source id or group key becomes null.
    /// The group gets a new GUID id.
    /// </summary>
    public async Task<AccessGroup> CreateGroupAsync(CreateGroupRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Group name is required.", nameof(request));
        }

        var now = DateTimeOffset.UtcNow;
        var group = new AccessGroup(
            Guid.NewGuid().ToString("N"),
            request.Name.Trim(),
            string.IsNullOrWhiteSpace(request.Kind) ? "Local" : request.Kind.Trim(),
            string.IsNullOrWhiteSpace(request.ExternalSourceId) ? null : request.ExternalSourceId.Trim(),
            string.IsNullOrWhiteSpace(request.ExternalGroupKey) ? null : request.ExternalGroupKey.Trim(),
            now,
            now);
        await _store.UpsertGroupAsync(group, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.GroupCreated, request.ActorUserId, null, group.Id, group.Name, cancellationToken).ConfigureAwait(false);
        return group;
    }

    /// <summary>
    /// Every field is taken from the request, so leaving Kind blank resets it to "Local" and blank
    /// external fields become null.
    /// </summary>
    public async Task<AccessGroup> UpdateGroupAsync(string groupId, UpdateGroupRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Group name is required.", nameof(request));
        }

        var group = await _store.GetGroupByIdAsync(groupId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Group was not found.");
        var updated = group with
        {
            Name = request.Name.Trim(),
            Kind = string.IsNullOrWhiteSpace(request.Kind) ? "Local" : request.Kind.Trim(),
            ExternalSourceId = NormalizeOptionalText(request.ExternalSourceId),
            ExternalGroupKey = NormalizeOptionalText(request.ExternalGroupKey),
            UpdatedAt = DateTimeOffset.UtcNow
        };
        await _store.UpsertGroupAsync(updated, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.GroupUpdated, request.ActorUserId, null, updated.Id, updated.Name, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// The group is read first so a missing id throws and its name is available for the audit
    /// summary.
    /// </summary>
    public async Task DeleteGroupAsync(string groupId, string? actorUserId, CancellationToken cancellationToken)
    {
        var group = await _store.GetGroupByIdAsync(groupId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Group was not found.");
        await _store.DeleteGroupAsync(groupId, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.GroupDeleted, actorUserId, null, group.Id, group.Name, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both user and group must exist. This method takes no actor, so the audit event records a
    /// null actor.
    /// </summary>
    public async Task AddUserToGroupAsync(string userId, string groupId, CancellationToken cancellationToken)
    {
        var user = await _store.GetUserByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("User was not found.");
        var group = await _store.GetGroupByIdAsync(groupId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Group was not found.");
        await _store.AddGroupMembershipAsync(new GroupMembership(group.Id, user.Id, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.GroupMemberAdded, null, user.Id, group.Id, group.Name, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveUserFromGroupAsync(string userId, string groupId, string? actorUserId, CancellationToken cancellationToken)
    {
        var user = await _store.GetUserByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("User was not found.");
        var group = await _store.GetGroupByIdAsync(groupId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Group was not found.");
        await _store.RemoveGroupMembershipAsync(group.Id, user.Id, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.GroupMemberRemoved, actorUserId, user.Id, group.Id, group.Name, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates or updates a non-system role whose key is matched case-insensitively against all
    /// definitions. Null permissions leave the stored permissions as they are; a list, even an
    /// empty one, replaces them after validation against the catalog.
    /// </summary>
    public async Task<AccessRoleDefinition> UpsertRoleDefinitionAsync(UpsertRoleDefinitionRequest request, CancellationToken cancellationToken)
    {
        var roleKey = AccessControlRoles.NormalizeRoleKey(request.RoleKey);
        var displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? roleKey : request.DisplayName.Trim();
        var scope = string.IsNullOrWhiteSpace(request.Scope) ? "Global" : request.Scope.Trim();
        var roles = await _store.ListRoleDefinitionsAsync(cancellationToken).ConfigureAwait(false);
        var existing = roles.FirstOrDefault(x => string.Equals(x.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase));
        if (existing?.IsSystem == true)
        {
            throw new InvalidOperationException("System roles cannot be edited from the Admin Console.");
        }

        // Permissions are validated before anything is written, so an unknown feature or action
        // aborts the whole call with no changes.
        var permissions = request.Permissions is null ? null : NormalizePermissionGrants(request.Permissions, roleKey);
        var now = DateTimeOffset.UtcNow;
        var role = new AccessRoleDefinition(
            roleKey,
            displayName,
            scope,
            NormalizeOptionalText(request.Description),
            IsSystem: false,
            CreatedAt: existing?.CreatedAt ?? now,
            UpdatedAt: now);
        await _store.UpsertRoleDefinitionAsync(role, cancellationToken).ConfigureAwait(false);
        if (permissions is not null)
        {
            await _store.ReplaceRolePermissionsAsync(role.RoleKey, permissions, cancellationToken).ConfigureAwait(false);
        }

        await AppendAuditAsync(existing is null ? AccessAuditEventKind.RoleDefinitionCreated : AccessAuditEventKind.RoleDefinitionUpdated, request.ActorUserId, null, role.RoleKey, role.DisplayName, cancellationToken).ConfigureAwait(false);
        return role;
    }

    /// <summary>
    /// The role must exist and not be a system role; the validated, sorted list replaces its
    /// permissions and is returned.
    /// </summary>
    public async Task<IReadOnlyList<AccessPermissionGrant>> ReplaceRolePermissionsAsync(ReplaceRolePermissionsRequest request, CancellationToken cancellationToken)
    {
        var roleKey = AccessControlRoles.NormalizeRoleKey(request.RoleKey);
        var role = (await _store.ListRoleDefinitionsAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(x => string.Equals(x.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Role was not found.");
        if (role.IsSystem)
        {
            throw new InvalidOperationException("System role permissions cannot be edited from the Admin Console.");
        }

        var permissions = NormalizePermissionGrants(request.Permissions, roleKey);
        await _store.ReplaceRolePermissionsAsync(roleKey, permissions, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.RolePermissionChanged, request.ActorUserId, null, roleKey, "Role permissions updated.", cancellationToken).ConfigureAwait(false);
        return permissions;
    }

    /// <summary>
    /// Deletion is refused for system roles and while any binding uses the key, whether for a user
    /// or group, Allow or Deny, at any scope.
    /// </summary>
    public async Task DeleteRoleDefinitionAsync(string roleKey, string? actorUserId, CancellationToken cancellationToken)
    {
        var normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
        var roles = await _store.ListRoleDefinitionsAsync(cancellationToken).ConfigureAwait(false);
        var role = roles.FirstOrDefault(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Role was not found.");
        if (role.IsSystem)
        {
            throw new InvalidOperationException("System roles cannot be deleted.");
        }

        var bindings = await _store.ListRoleBindingsAsync(cancellationToken).ConfigureAwait(false);
        if (bindings.Any(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Role is still assigned and cannot be deleted.");
        }

        await _store.DeleteRoleDefinitionAsync(normalized, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.RoleDefinitionDeleted, actorUserId, null, normalized, role.DisplayName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent: a binding that matches role key, scope type, scope key (case-insensitively) and
    /// effect is returned as is, with no write and no audit. An Allow and a Deny for the same role
    /// and scope are different bindings and can both exist.
    /// </summary>
    public async Task<RoleBinding> GrantRoleAsync(GrantRoleRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.PrincipalId))
        {
            throw new ArgumentException("Principal id is required.", nameof(request));
        }

        var normalizedRoleKey = AccessControlRoles.NormalizeRoleKey(request.RoleKey);
        var normalizedScopeKey = AccessControlRoles.NormalizeOptionalScopeKey(request.ScopeKey);
        var principalId = request.PrincipalId.Trim();
        var existing = await _store.ListRoleBindingsForPrincipalAsync(request.PrincipalType, principalId, cancellationToken).ConfigureAwait(false);
        var binding = existing.FirstOrDefault(x =>
            string.Equals(x.RoleKey, normalizedRoleKey, StringComparison.OrdinalIgnoreCase)
            && x.ScopeType == request.ScopeType
            && string.Equals(x.ScopeKey, normalizedScopeKey, StringComparison.OrdinalIgnoreCase)
            && x.Effect == request.Effect);
        if (binding is not null)
        {
            return binding;
        }

        binding = new RoleBinding(
            Guid.NewGuid().ToString("N"),
            request.PrincipalType,
            principalId,
            normalizedRoleKey,
            request.ScopeType,
            normalizedScopeKey,
            request.CreatedByUserId,
            DateTimeOffset.UtcNow,
            request.Effect);
        await _store.AddRoleBindingAsync(binding, cancellationToken).ConfigureAwait(false);
        // Deny bindings are audited as RoleDenied and others as RoleGranted; the target user is
        // set only for user principals, and the summary reads "Effect:RoleKey".
        await AppendAuditAsync(
            request.Effect == AccessBindingEffect.Deny ? AccessAuditEventKind.RoleDenied : AccessAuditEventKind.RoleGranted,
            request.CreatedByUserId,
            request.PrincipalType == AccessControlPrincipalType.User ? binding.PrincipalId : null,
            binding.Id,
            $"{binding.Effect}:{binding.RoleKey}",
            cancellationToken).ConfigureAwait(false);
        return binding;
    }

    /// <summary>
    /// Removes the binding by id and audits it; the target user is set only when the principal is a
    /// user.
    /// </summary>
    public async Task<RoleBinding> RevokeRoleBindingAsync(string bindingId, string? actorUserId, CancellationToken cancellationToken)
    {
        var binding = await _store.GetRoleBindingByIdAsync(bindingId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Role binding was not found.");
        await _store.RemoveRoleBindingAsync(binding.Id, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.RoleRevoked, actorUserId, binding.PrincipalType == AccessControlPrincipalType.User ? binding.PrincipalId : null, binding.Id, binding.RoleKey, cancellationToken).ConfigureAwait(false);
        return binding;
    }

    /// <summary>
    /// Revoking an already revoked invitation returns it unchanged with no new audit; accepted or
    /// expired invitations raise a conflict.
    /// </summary>
    public async Task<AccessInvitation> RevokeInvitationAsync(string invitationId, string actorUserId, CancellationToken cancellationToken)
    {
        var invitation = await _store.GetInvitationByIdAsync(invitationId, cancellationToken).ConfigureAwait(false)
            ?? throw new AccessControlNotFoundException("Invitation was not found.");
        if (invitation.Status == AccessInvitationStatus.Revoked)
        {
            return invitation;
        }

        if (invitation.Status != AccessInvitationStatus.Pending)
        {
            throw new AccessControlConflictException("Only pending invitations can be revoked.");
        }

        var revoked = invitation with
        {
            Status = AccessInvitationStatus.Revoked,
            RevokedAt = DateTimeOffset.UtcNow
        };
        await _store.UpdateInvitationAsync(revoked, cancellationToken).ConfigureAwait(false);
        await AppendAuditAsync(AccessAuditEventKind.InvitationRevoked, actorUserId, null, revoked.Id, revoked.Email, cancellationToken).ConfigureAwait(false);
        return revoked;
    }

    /// <summary>
    /// Combines the user's direct bindings with the bindings of each group they belong to, one
    /// store call per membership. Duplicates are removed on a key that joins the fields with the
    /// U+001F separator, so two values cannot run together into the same key. Because the principal
    /// is in the key, the same role granted directly and through a group stays as two entries. The
    /// result is ordered by effect, then role key.
    /// </summary>
    public async Task<IReadOnlyList<RoleBinding>> GetEffectiveRoleBindingsAsync(string userId, CancellationToken cancellationToken)
    {
        var direct = await _store.ListRoleBindingsForPrincipalAsync(AccessControlPrincipalType.User, userId, cancellationToken).ConfigureAwait(false);
        var memberships = await _store.ListGroupMembershipsForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        var groupBindings = new List<RoleBinding>();
        foreach (var membership in memberships)
        {
            var bindings = await _store.ListRoleBindingsForPrincipalAsync(AccessControlPrincipalType.Group, membership.GroupId, cancellationToken).ConfigureAwait(false);
            groupBindings.AddRange(bindings);
        }

        return direct
            .Concat(groupBindings)
            .DistinctBy(x => $"{x.Effect}\u001F{x.PrincipalType}\u001F{x.PrincipalId}\u001F{x.RoleKey}\u001F{x.ScopeType}\u001F{x.ScopeKey}")
            .OrderBy(x => x.Effect)
            .ThenBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Filters the effective bindings by scope first; a null scope type or scope key matches any
    /// value. A role key with any Deny binding among the filtered bindings is dropped, so with no
    /// scope filter a Deny of "editor" at one app removes an Allow of "editor" at another. The
    /// result is de-duplicated and sorted case-insensitively.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetEffectiveRoleKeysAsync(string userId, AccessControlScopeType? scopeType, string? scopeKey, CancellationToken cancellationToken)
    {
        var normalizedScopeKey = AccessControlRoles.NormalizeOptionalScopeKey(scopeKey);
        var bindings = (await GetEffectiveRoleBindingsAsync(userId, cancellationToken).ConfigureAwait(false))
            .Where(binding =>
                (!scopeType.HasValue || binding.ScopeType == scopeType.Value)
                && (normalizedScopeKey is null || string.Equals(binding.ScopeKey, normalizedScopeKey, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        var deniedRoleKeys = bindings
            .Where(binding => binding.Effect == AccessBindingEffect.Deny)
            .Select(binding => binding.RoleKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return bindings
            .Where(binding => binding.Effect == AccessBindingEffect.Allow && !deniedRoleKeys.Contains(binding.RoleKey))
            .Select(binding => binding.RoleKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// True only when the role key, normalized the same way as stored keys, survives the deny rule
    /// for the given scope.
    /// </summary>
    public async Task<bool> HasRoleAsync(string userId, string roleKey, AccessControlScopeType? scopeType, string? scopeKey, CancellationToken cancellationToken)
    {
        var normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
        var roles = await GetEffectiveRoleKeysAsync(userId, scopeType, scopeKey, cancellationToken).ConfigureAwait(false);
        return roles.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the roles at app scope "workdesk" and passes them to WorkdeskRoleProjection for
    /// conversion.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetLegacyWorkdeskRoleNamesAsync(string userId, CancellationToken cancellationToken)
    {
        var roles = await GetEffectiveRoleKeysAsync(userId, AccessControlScopeType.App, "workdesk", cancellationToken).ConfigureAwait(false);
        return WorkdeskRoleProjection.ToLegacyWorkdeskRoleNames(roles);
    }

    /// <summary>
    /// Builds an unsaved user: username from the login's username or the e-mail local part, display
    /// name from the override, else the login's display name, else the username. Culture and time
    /// zone are fixed to "en-US" and "UTC". Only a null login display name falls back; an empty one
    /// is kept.
    /// </summary>
    private static ConsoleUser CreateUserFromExternalLogin(
        ExternalIdentityLogin login,
        string? email,
        AccessControlUserStatus status,
        DateTimeOffset now,
        string? displayNameOverride = null)
    {
        // Without a usable e-mail, a synthetic address is built from the sanitized subject under
        // the external.brinorex.local domain.
        var normalizedEmail = NormalizeEmailOrNull(email) ?? SanitizeUsername(login.Subject) + "@external.brinorex.local";
        var username = SanitizeUsername(login.Username ?? normalizedEmail.Split('@', 2)[0]);
        if (string.IsNullOrWhiteSpace(username))
        {
            // When sanitizing leaves nothing, "user" plus the first 12 hex digits of a new GUID
            // gives a 16-character name.
            username = $"user{Guid.NewGuid():N}"[..16];
        }

        var displayName = !string.IsNullOrWhiteSpace(displayNameOverride)
            ? displayNameOverride.Trim()
            : login.DisplayName ?? username;
        return new ConsoleUser(
            Guid.NewGuid().ToString("N"),
            normalizedEmail,
            displayName,
            username,
            status,
            "en-US",
            "UTC",
            now,
            now);
    }

    /// <summary>
    /// Role keys and scope keys are normalized before Distinct runs, so differences in spelling or
    /// whitespace do not defeat the duplicate check.
    /// </summary>
    private static IReadOnlyList<InvitationRoleGrant> NormalizeRoleGrants(IEnumerable<InvitationRoleGrant> grants)
        => grants
            .Select(grant => new InvitationRoleGrant(
                AccessControlRoles.NormalizeRoleKey(grant.RoleKey),
                grant.ScopeType,
                AccessControlRoles.NormalizeOptionalScopeKey(grant.ScopeKey)))
            .Distinct()
            .ToArray();

    /// <summary>
    /// App key, resource type and resource id are each required; the first missing one throws, so
    /// one bad grant rejects the whole invitation.
    /// </summary>
    private static IReadOnlyList<InvitationResourceGrant> NormalizeResourceGrants(IEnumerable<InvitationResourceGrant> grants)
        => grants
            .Select(grant =>
            {
                var appKey = AccessControlRoles.NormalizeOptionalScopeKey(grant.AppKey)
                             ?? throw new InvalidOperationException("Resource grant app key is required.");
                var resourceType = !string.IsNullOrWhiteSpace(grant.ResourceType)
                    ? grant.ResourceType.Trim()
                    : throw new InvalidOperationException("Resource grant resource type is required.");
                var resourceId = !string.IsNullOrWhiteSpace(grant.ResourceId)
                    ? grant.ResourceId.Trim()
                    : throw new InvalidOperationException("Resource grant resource id is required.");
                return new InvitationResourceGrant(
                    appKey,
                    resourceType,
                    resourceId,
                    AccessControlRoles.NormalizeRoleKey(grant.RoleKey));
            })
            .Distinct()
            .ToArray();

    /// <summary>
    /// Every grant is stamped with the target role key and IsSystem false, so caller-supplied
    /// values for these are ignored. The grants are normalized, de-duplicated and sorted by feature
    /// then action. Each must name a catalog feature that lists its action.
    /// </summary>
    private IReadOnlyList<AccessPermissionGrant> NormalizePermissionGrants(IEnumerable<AccessPermissionGrant> permissions, string roleKey)
    {
        var normalized = permissions
            .Select(permission => AccessFeatureCatalog.NormalizePermission(permission with { RoleKey = roleKey, IsSystem = false }))
            .Distinct()
            .OrderBy(permission => permission.FeatureKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(permission => permission.Action)
            .ToArray();

        foreach (var permission in normalized)
        {
            var feature = _featureCatalog.FindFeature(permission.FeatureKey)
                ?? throw new InvalidOperationException($"Feature '{permission.FeatureKey}' was not found in the access feature catalog.");
            if (feature.Actions.All(action => action.Action != permission.Action))
            {
                throw new InvalidOperationException($"Feature '{permission.FeatureKey}' does not support action '{permission.Action}'.");
            }
        }

        return normalized;
    }

    /// <summary>
    /// Only presence is checked; trimming and lower-casing happen later in the callers.
    /// </summary>
    private static void ValidateExternalLogin(ExternalIdentityLogin login)
    {
        if (string.IsNullOrWhiteSpace(login.ProviderId)
            || string.IsNullOrWhiteSpace(login.Issuer)
            || string.IsNullOrWhiteSpace(login.Subject))
        {
            throw new ArgumentException("External login requires provider id, issuer, and subject.", nameof(login));
        }
    }

    /// <summary>
    /// Lower-cased with the invariant culture so provider ids compare the same on any machine
    /// culture.
    /// </summary>
    private static string NormalizeProviderId(string providerId) => providerId.Trim().ToLowerInvariant();

    private static string NormalizeEmail(string email)
        => NormalizeEmailOrNull(email) ?? throw new ArgumentException("Email is required.", nameof(email));

    /// <summary>
    /// Returns the trimmed, lower-cased address, or null when it is blank or has no '@'; the '@' is
    /// the only format check.
    /// </summary>
    private static string? NormalizeEmailOrNull(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var normalized = email.Trim().ToLowerInvariant();
        return normalized.Contains('@', StringComparison.Ordinal) ? normalized : null;
    }

    private static string? NormalizeOptionalText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Deleted wins regardless of the old status; Suspended and Active count only as transitions,
    /// so Active to Active gives UserUpdated, while Invited to Active gives UserActivated.
    /// </summary>
    private static AccessAuditEventKind ResolveUserUpdateKind(AccessControlUserStatus original, AccessControlUserStatus updated)
    {
        if (updated == AccessControlUserStatus.Deleted)
        {
            return AccessAuditEventKind.UserDeleted;
        }
        if (updated == AccessControlUserStatus.Suspended && original != AccessControlUserStatus.Suspended)
        {
            return AccessAuditEventKind.UserSuspended;
        }
        if (updated == AccessControlUserStatus.Active && original != AccessControlUserStatus.Active)
        {
            return AccessAuditEventKind.UserActivated;
        }

        return AccessAuditEventKind.UserUpdated;
    }

    /// <summary>
    /// A missing, zero or negative TTL, or one over 30 days, becomes 7 days; exactly 30 days is
    /// kept, while 45 days becomes 7.
    /// </summary>
    private static TimeSpan NormalizeTtl(TimeSpan? ttl)
        => ttl is null || ttl <= TimeSpan.Zero || ttl > TimeSpan.FromDays(30)
            ? TimeSpan.FromDays(7)
            : ttl.Value;

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_' after lower-casing, then trims those separators from
    /// both ends; for example "  _Ops Team!. " becomes "opsteam". char.IsLetterOrDigit also keeps
    /// non-ASCII letters.
    /// </summary>
    private static string SanitizeUsername(string raw)
    {
        var sanitized = new string(raw.Trim()
            .ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_')
            .ToArray());
        return sanitized.Trim('.', '-', '_');
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters ending in one '=', so the URL-safe form without
    /// padding is 43 characters.
    /// </summary>
    private static string CreateToken()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, written as 64 lowercase hex characters; creation and
    /// acceptance must both use this so the stored hash matches the lookup.
    /// </summary>
    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// Each event gets a new GUID id and the current UTC time; the store's task is returned
    /// directly, so callers await the write itself.
    /// </summary>
    private Task AppendAuditAsync(
        AccessAuditEventKind kind,
        string? actorUserId,
        string? targetUserId,
        string targetId,
        string summary,
        CancellationToken cancellationToken)
        => _store.AppendAuditEventAsync(
            new AccessAuditEvent(
                Guid.NewGuid().ToString("N"),
                kind,
                actorUserId,
                targetUserId,
                targetId,
                summary,
                DateTimeOffset.UtcNow),
            cancellationToken);
}
