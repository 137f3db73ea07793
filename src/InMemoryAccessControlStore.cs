/*
 * Keeps all access-control data in process memory: users, password hashes, external identity
 * links, groups and memberships, role definitions with their permission grants, role bindings,
 * invitations and an audit log, each in its own collection. Every method does its work inside the
 * single _gate lock and returns an already completed Task, so calls on one instance never
 * interleave. List methods copy results into new arrays inside the lock, so callers get snapshots
 * that later writes do not change. Deleting a group or role also clears the memberships, bindings
 * or grants tied to it, and invitations are indexed both by id and by token hash, with the two
 * maps kept in step.
 */
using System.Collections.Concurrent;

namespace BrinoRex.AccessControl;

public sealed class InMemoryAccessControlStore : IAccessControlStore
{
    /// <summary>
    /// One lock guards every collection below, which is what lets multi-collection changes such as
    /// the group delete cascade appear atomic to readers.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, ConsoleUser> _users = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ExternalIdentityLink> _identities = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AccessGroup> _groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Uniqueness per group and user pair comes from AddGroupMembershipAsync removing any earlier
    /// entry first, not from set equality alone.
    /// </summary>
    private readonly HashSet<GroupMembership> _memberships = [];
    /// <summary>
    /// Case-insensitive keys, so "Admin" and "admin" address the same role definition.
    /// </summary>
    private readonly Dictionary<string, AccessRoleDefinition> _roles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A role can own many grants here; ReplaceRolePermissionsAsync swaps them as a block.
    /// </summary>
    private readonly List<AccessPermissionGrant> _rolePermissions = [];
    private readonly Dictionary<string, RoleBinding> _bindings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AccessInvitation> _invitationsById = new(StringComparer.Ordinal);
    /// <summary>
    /// Secondary index from token hash to invitation id, so a token lookup costs two dictionary
    /// hits instead of a scan.
    /// </summary>
    private readonly Dictionary<string, string> _invitationIdsByTokenHash = new(StringComparer.Ordinal);
    private readonly List<AccessAuditEvent> _auditEvents = [];
    /// <summary>
    /// Held apart from _users so that upserting a user record leaves the stored hash untouched.
    /// </summary>
    private readonly Dictionary<string, string> _passwordHashes = new(StringComparer.Ordinal);

    public Task<ConsoleUser?> GetUserByIdAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_users.GetValueOrDefault(userId));
    }

    public Task<ConsoleUser?> GetUserByEmailAsync(string email, CancellationToken cancellationToken)
    {
        var normalized = NormalizeEmail(email);
        // Stored emails are compared ignoring case against the trimmed, lowercased input, so
        // stored casing does not matter; this is a linear scan, and if several users share an
        // email the first one enumerated wins.
        lock (_gate) return Task.FromResult(_users.Values.FirstOrDefault(x => string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IReadOnlyList<ConsoleUser>> ListUsersAsync(CancellationToken cancellationToken)
    {
        // Sorted by email ignoring case, giving a stable order for display regardless of insertion
        // order.
        lock (_gate) return Task.FromResult<IReadOnlyList<ConsoleUser>>(_users.Values.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public Task UpsertUserAsync(ConsoleUser user, CancellationToken cancellationToken)
    {
        // Whole record is replaced by id; no field merge with an existing entry.
        lock (_gate) _users[user.Id] = user;
        return Task.CompletedTask;
    }

    public Task<string?> GetPasswordHashAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_passwordHashes.GetValueOrDefault(userId));
    }

    public Task SetPasswordHashAsync(string userId, string passwordHash, CancellationToken cancellationToken)
    {
        lock (_gate) _passwordHashes[userId] = passwordHash;
        return Task.CompletedTask;
    }

    public Task<ExternalIdentityLink?> GetExternalIdentityAsync(string providerId, string issuer, string subject, CancellationToken cancellationToken)
    {
        // Lookup goes through the same normalized composite key used on upsert, so provider casing
        // and surrounding spaces do not cause misses.
        lock (_gate) return Task.FromResult(_identities.GetValueOrDefault(IdentityKey(providerId, issuer, subject)));
    }

    public Task<IReadOnlyList<ExternalIdentityLink>> ListExternalIdentitiesForUserAsync(string userId, CancellationToken cancellationToken)
    {
        // Linear scan over all links, since the dictionary is keyed by provider, issuer and
        // subject rather than user.
        lock (_gate) return Task.FromResult<IReadOnlyList<ExternalIdentityLink>>(_identities.Values.Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal)).ToArray());
    }

    public Task UpsertExternalIdentityAsync(ExternalIdentityLink identity, CancellationToken cancellationToken)
    {
        lock (_gate) _identities[IdentityKey(identity.ProviderId, identity.Issuer, identity.Subject)] = identity;
        return Task.CompletedTask;
    }

    public Task<AccessGroup?> GetGroupByIdAsync(string groupId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_groups.GetValueOrDefault(groupId));
    }

    public Task<IReadOnlyList<AccessGroup>> ListGroupsAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<AccessGroup>>(_groups.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public Task UpsertGroupAsync(AccessGroup group, CancellationToken cancellationToken)
    {
        lock (_gate) _groups[group.Id] = group;
        return Task.CompletedTask;
    }

    public Task DeleteGroupAsync(string groupId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The group goes first, then everything that points at it, so no membership or group
            // binding outlives the group.
            _groups.Remove(groupId);
            _memberships.RemoveWhere(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal));
            // Binding ids are copied to an array before removal so the dictionary is not changed
            // through its own live enumeration.
            foreach (var bindingId in _bindings.Values.Where(x => x.PrincipalType == AccessControlPrincipalType.Group && string.Equals(x.PrincipalId, groupId, StringComparison.Ordinal)).Select(x => x.Id).ToArray())
                _bindings.Remove(bindingId);
        }
        return Task.CompletedTask;
    }

    public Task AddGroupMembershipAsync(GroupMembership membership, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Any existing entry for the same group and user is dropped first, so the new record
            // replaces it and at most one remains per pair.
            _memberships.RemoveWhere(x => string.Equals(x.GroupId, membership.GroupId, StringComparison.Ordinal) && string.Equals(x.UserId, membership.UserId, StringComparison.Ordinal));
            _memberships.Add(membership);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<GroupMembership>>(_memberships.ToArray());
    }

    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<GroupMembership>>(_memberships.Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal)).ToArray());
    }

    public Task RemoveGroupMembershipAsync(string groupId, string userId, CancellationToken cancellationToken)
    {
        lock (_gate) _memberships.RemoveWhere(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal) && string.Equals(x.UserId, userId, StringComparison.Ordinal));
        return Task.CompletedTask;
    }

    public Task UpsertRoleDefinitionAsync(AccessRoleDefinition role, CancellationToken cancellationToken)
    {
        // The key is stored as given with no normalization, unlike delete and replace; matching
        // relies on the case-insensitive comparer of _roles.
        lock (_gate) _roles[role.RoleKey] = role;
        return Task.CompletedTask;
    }

    public Task DeleteRoleDefinitionAsync(string roleKey, CancellationToken cancellationToken)
    {
        // Normalized outside the lock so the same key form is used for the definition and its
        // grants.
        var normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
        lock (_gate)
        {
            _roles.Remove(normalized);
            // The role's grants are removed together with its definition so
            // ListRolePermissionsAsync returns none for a deleted role.
            _rolePermissions.RemoveAll(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase));
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AccessRoleDefinition>> ListRoleDefinitionsAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<AccessRoleDefinition>>(_roles.Values.OrderBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public Task<IReadOnlyList<AccessPermissionGrant>> ListRolePermissionsAsync(CancellationToken cancellationToken)
    {
        // Ordered by role, then feature ignoring case, then Action by its default comparer.
        lock (_gate) return Task.FromResult<IReadOnlyList<AccessPermissionGrant>>(_rolePermissions
            .OrderBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.FeatureKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Action)
            .ToArray());
    }

    public Task ReplaceRolePermissionsAsync(string roleKey, IReadOnlyList<AccessPermissionGrant> permissions, CancellationToken cancellationToken)
    {
        var normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
        lock (_gate)
        {
            _rolePermissions.RemoveAll(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase));
            // The with expression overrides each grant's RoleKey, so grants built under a
            // different key are filed under this role; passing an empty list just clears the
            // role's grants.
            _rolePermissions.AddRange(permissions.Select(permission => permission with { RoleKey = normalized }));
        }
        return Task.CompletedTask;
    }

    public Task AddRoleBindingAsync(RoleBinding binding, CancellationToken cancellationToken)
    {
        // TryAdd keeps the first binding for an id; a second add with the same id is silently
        // ignored rather than replacing it.
        lock (_gate) _bindings.TryAdd(binding.Id, binding);
        return Task.CompletedTask;
    }

    public Task<RoleBinding?> GetRoleBindingByIdAsync(string bindingId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_bindings.GetValueOrDefault(bindingId));
    }

    public Task RemoveRoleBindingAsync(string bindingId, CancellationToken cancellationToken)
    {
        lock (_gate) _bindings.Remove(bindingId);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsForPrincipalAsync(AccessControlPrincipalType principalType, string principalId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<RoleBinding>>(_bindings.Values
            .Where(x => x.PrincipalType == principalType && string.Equals(x.PrincipalId, principalId, StringComparison.Ordinal))
            .ToArray());
    }

    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult<IReadOnlyList<RoleBinding>>(_bindings.Values.ToArray());
    }

    public Task InsertInvitationAsync(AccessInvitation invitation, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Dictionary.Add throws ArgumentException on a duplicate id here, or on a duplicate
            // token hash on the next line.
            _invitationsById.Add(invitation.Id, invitation);
            _invitationIdsByTokenHash.Add(invitation.TokenSha256, invitation.Id);
        }
        return Task.CompletedTask;
    }

    public Task UpdateInvitationAsync(AccessInvitation invitation, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The previous hash entry is removed before the current one is set, so when the token
            // hash changes the old token no longer finds the invitation.
            if (_invitationsById.TryGetValue(invitation.Id, out var previous))
            {
                _invitationIdsByTokenHash.Remove(previous.TokenSha256);
            }

            // Also acts as an insert when the id was not stored before, adding both the record and
            // its hash entry.
            _invitationsById[invitation.Id] = invitation;
            _invitationIdsByTokenHash[invitation.TokenSha256] = invitation.Id;
        }
        return Task.CompletedTask;
    }

    public Task<AccessInvitation?> GetInvitationByTokenSha256Async(string tokenSha256, CancellationToken cancellationToken)
    {
        lock (_gate)
            return Task.FromResult(_invitationIdsByTokenHash.TryGetValue(tokenSha256, out var id) ? _invitationsById.GetValueOrDefault(id) : null);
    }

    public Task<AccessInvitation?> GetInvitationByIdAsync(string invitationId, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_invitationsById.GetValueOrDefault(invitationId));
    }

    public Task<IReadOnlyList<AccessInvitation>> ListInvitationsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
            return Task.FromResult<IReadOnlyList<AccessInvitation>>(_invitationsById.Values.OrderByDescending(x => x.CreatedAt).ToArray());
    }

    public Task AppendAuditEventAsync(AccessAuditEvent auditEvent, CancellationToken cancellationToken)
    {
        lock (_gate) _auditEvents.Add(auditEvent);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AccessAuditEvent>> ListAuditEventsAsync(CancellationToken cancellationToken)
    {
        // Oldest event first; OrderBy is stable, so events with equal CreatedAt keep their append
        // order.
        lock (_gate) return Task.FromResult<IReadOnlyList<AccessAuditEvent>>(_auditEvents.OrderBy(x => x.CreatedAt).ToArray());
    }

    /// <summary>
    /// Provider is trimmed and lowercased, while issuer and subject are only trimmed and keep their
    /// case; parts are joined with the U+001F unit separator so they cannot run together. Example:
    /// (" Okta ", " iss ", "Sub1") becomes "okta", "iss" and "Sub1" joined by that separator.
    /// </summary>
    private static string IdentityKey(string providerId, string issuer, string subject) =>
        $"{providerId.Trim().ToLowerInvariant()}\u001F{issuer.Trim()}\u001F{subject.Trim()}";

    /// <summary>
    /// Null, empty or whitespace-only input throws ArgumentException; otherwise " MixedCase "
    /// becomes "mixedcase".
    /// </summary>
    private static string NormalizeEmail(string email) =>
        string.IsNullOrWhiteSpace(email) ? throw new ArgumentException("Email is required.", nameof(email)) : email.Trim().ToLowerInvariant();
}
