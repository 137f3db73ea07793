/*
 * Keeps all access-control data (users, external identity links, groups, memberships, role
 * definitions and permission grants, role bindings, invitations, audit events and password hashes)
 * in one in-memory AccessControlState, loaded from access-control.json when the store is built.
 * Every public method holds the same lock around the state. List methods return a filtered or
 * sorted ToArray copy, so callers enumerate a snapshot rather than the live list. Each method that
 * changes the state calls Save while still holding the lock, which rewrites the whole file, so
 * writes reach disk in the order they were made. No method awaits, so every returned task is
 * already complete.
 */
using System.Text.Json;

namespace BrinoRex.AccessControl;

public sealed class JsonFileAccessControlStore : IAccessControlStore
{
    /// <summary>
    /// Load and Save both use these options, so the names read back match the names written. The
    /// web defaults write camelCase property names and match them case-insensitively on read.
    /// WriteIndented puts one property per line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    /// <summary>
    /// Guards both _state and the file. Each public method holds it for its whole read or
    /// read-modify-save, so two saves never overlap.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Assigned only in the constructor. After that, all changes are made in place to its lists and
    /// dictionary.
    /// </summary>
    private AccessControlState _state;

    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace-only directory. CreateDirectory
    /// does nothing if the directory already exists. Load runs without the lock because no other
    /// thread can reach the instance before the constructor returns.
    /// </summary>
    public JsonFileAccessControlStore(string dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            throw new ArgumentException("Data directory is required.", nameof(dataDirectory));
        }

        Directory.CreateDirectory(dataDirectory);
        _filePath = Path.Combine(dataDirectory, "access-control.json");
        _state = Load();
    }

    public Task<ConsoleUser?> GetUserByIdAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult(_state.Users.FirstOrDefault(x => string.Equals(x.Id, userId, StringComparison.Ordinal)));
        }
    }

    public Task<ConsoleUser?> GetUserByEmailAsync(string email, CancellationToken cancellationToken)
    {
        var normalized = NormalizeEmail(email);
        lock (_gate)
        {
            return Task.FromResult(_state.Users.FirstOrDefault(x => string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public Task<IReadOnlyList<ConsoleUser>> ListUsersAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Sorted by email, ignoring case. The array is a snapshot, so later upserts do not
            // change it.
            return Task.FromResult<IReadOnlyList<ConsoleUser>>(_state.Users.OrderBy(x => x.Email, StringComparer.OrdinalIgnoreCase).ToArray());
        }
    }

    /// <summary>
    /// Users are unique by Id, compared ordinally and case-sensitively. An existing user is
    /// replaced in place and keeps its list position; otherwise the user is appended.
    /// </summary>
    public Task UpsertUserAsync(ConsoleUser user, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            Upsert(_state.Users, user, x => x.Id);
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<string?> GetPasswordHashAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Returns null when the user has no stored hash. Keys are user ids, compared
            // ordinally.
            return Task.FromResult(_state.PasswordHashes.GetValueOrDefault(userId));
        }
    }

    public Task SetPasswordHashAsync(string userId, string passwordHash, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The indexer adds or overwrites, so after two calls only the last hash remains.
            _state.PasswordHashes[userId] = passwordHash;
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The lookup builds the same normalized key as the stored links. Provider ids that differ only
    /// in case or surrounding spaces still match, but issuer or subject values that differ in case
    /// do not. The key is recomputed for every stored link on each call.
    /// </summary>
    public Task<ExternalIdentityLink?> GetExternalIdentityAsync(string providerId, string issuer, string subject, CancellationToken cancellationToken)
    {
        var key = IdentityKey(providerId, issuer, subject);
        lock (_gate)
        {
            return Task.FromResult(_state.ExternalIdentities.FirstOrDefault(x => IdentityKey(x.ProviderId, x.Issuer, x.Subject) == key));
        }
    }

    public Task<IReadOnlyList<ExternalIdentityLink>> ListExternalIdentitiesForUserAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<ExternalIdentityLink>>(
                _state.ExternalIdentities
                    .Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal))
                    .ToArray());
        }
    }

    /// <summary>
    /// Links are unique by the normalized provider/issuer/subject triple, not by user. Linking an
    /// existing triple to another user overwrites the earlier link in place.
    /// </summary>
    public Task UpsertExternalIdentityAsync(ExternalIdentityLink identity, CancellationToken cancellationToken)
    {
        var key = IdentityKey(identity.ProviderId, identity.Issuer, identity.Subject);
        lock (_gate)
        {
            var index = _state.ExternalIdentities.FindIndex(x => IdentityKey(x.ProviderId, x.Issuer, x.Subject) == key);
            if (index >= 0)
            {
                _state.ExternalIdentities[index] = identity;
            }
            else
            {
                _state.ExternalIdentities.Add(identity);
            }

            Save();
        }

        return Task.CompletedTask;
    }

    public Task<AccessGroup?> GetGroupByIdAsync(string groupId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult(_state.Groups.FirstOrDefault(x => string.Equals(x.Id, groupId, StringComparison.Ordinal)));
        }
    }

    public Task<IReadOnlyList<AccessGroup>> ListGroupsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<AccessGroup>>(_state.Groups.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray());
        }
    }

    public Task UpsertGroupAsync(AccessGroup group, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            Upsert(_state.Groups, group, x => x.Id);
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the group, every membership of that group, and every role binding whose principal is
    /// this group. A user binding whose PrincipalId happens to equal the group id is kept, because
    /// PrincipalType must be Group. Save runs even when nothing matched.
    /// </summary>
    public Task DeleteGroupAsync(string groupId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _state.Groups.RemoveAll(x => string.Equals(x.Id, groupId, StringComparison.Ordinal));
            _state.GroupMemberships.RemoveAll(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal));
            _state.RoleBindings.RemoveAll(x =>
                x.PrincipalType == AccessControlPrincipalType.Group &&
                string.Equals(x.PrincipalId, groupId, StringComparison.Ordinal));
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Removing any existing row for the same group and user keeps at most one membership per pair.
    /// The new row goes to the end, so adding an existing pair again replaces its fields and moves
    /// it last.
    /// </summary>
    public Task AddGroupMembershipAsync(GroupMembership membership, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _state.GroupMemberships.RemoveAll(x =>
                string.Equals(x.GroupId, membership.GroupId, StringComparison.Ordinal) &&
                string.Equals(x.UserId, membership.UserId, StringComparison.Ordinal));
            _state.GroupMemberships.Add(membership);
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<GroupMembership>>(_state.GroupMemberships.ToArray());
        }
    }

    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<GroupMembership>>(
                _state.GroupMemberships.Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal)).ToArray());
        }
    }

    /// <summary>
    /// Removing a pair that does not exist is not an error, and the file is still rewritten.
    /// </summary>
    public Task RemoveGroupMembershipAsync(string groupId, string userId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _state.GroupMemberships.RemoveAll(x =>
                string.Equals(x.GroupId, groupId, StringComparison.Ordinal) &&
                string.Equals(x.UserId, userId, StringComparison.Ordinal));
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Role keys match case-insensitively, so upserting "Admin" replaces a stored "admin" and the
    /// stored key takes the new casing. The supplied key is stored as given.
    /// </summary>
    public Task UpsertRoleDefinitionAsync(AccessRoleDefinition role, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            Upsert(_state.Roles, role, x => x.RoleKey, StringComparer.OrdinalIgnoreCase);
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Normalizes the key with AccessControlRoles.NormalizeRoleKey, then removes the definition and
    /// every permission grant for that key. Role bindings are not touched.
    /// </summary>
    public Task DeleteRoleDefinitionAsync(string roleKey, CancellationToken cancellationToken)
    {
        var normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
        lock (_gate)
        {
            _state.Roles.RemoveAll(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase));
            _state.RolePermissions.RemoveAll(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AccessRoleDefinition>> ListRoleDefinitionsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<AccessRoleDefinition>>(
                _state.Roles.OrderBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase).ToArray());
        }
    }

    /// <summary>
    /// Ordered by role key, then by feature key (both ignoring case), then by Action using its
    /// type's default ordering.
    /// </summary>
    public Task<IReadOnlyList<AccessPermissionGrant>> ListRolePermissionsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<AccessPermissionGrant>>(
                _state.RolePermissions
                    .OrderBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.FeatureKey, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Action)
                    .ToArray());
        }
    }

    /// <summary>
    /// Replaces the role's whole grant set. Every grant whose key matches the normalized key,
    /// ignoring case, is removed. Each supplied grant is then added as a copy whose RoleKey is set
    /// to that normalized key, whatever key it carried, so an empty list clears the role's grants.
    /// </summary>
    public Task ReplaceRolePermissionsAsync(string roleKey, IReadOnlyList<AccessPermissionGrant> permissions, CancellationToken cancellationToken)
    {
        var normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
        lock (_gate)
        {
            _state.RolePermissions.RemoveAll(x => string.Equals(x.RoleKey, normalized, StringComparison.OrdinalIgnoreCase));
            _state.RolePermissions.AddRange(permissions.Select(permission => permission with { RoleKey = normalized }));
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keyed by Id, compared ordinally. If a binding with the same Id exists, the call keeps the
    /// stored binding, does not replace it and skips Save. Bindings with new Ids are always added,
    /// even for the same principal and role.
    /// </summary>
    public Task AddRoleBindingAsync(RoleBinding binding, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_state.RoleBindings.All(x => !string.Equals(x.Id, binding.Id, StringComparison.Ordinal)))
            {
                _state.RoleBindings.Add(binding);
                Save();
            }
        }

        return Task.CompletedTask;
    }

    public Task<RoleBinding?> GetRoleBindingByIdAsync(string bindingId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult(_state.RoleBindings.FirstOrDefault(x => string.Equals(x.Id, bindingId, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Removes every binding with that Id. An unknown Id still causes a save.
    /// </summary>
    public Task RemoveRoleBindingAsync(string bindingId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _state.RoleBindings.RemoveAll(x => string.Equals(x.Id, bindingId, StringComparison.Ordinal));
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsForPrincipalAsync(AccessControlPrincipalType principalType, string principalId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<RoleBinding>>(
                _state.RoleBindings
                    .Where(x => x.PrincipalType == principalType && string.Equals(x.PrincipalId, principalId, StringComparison.Ordinal))
                    .ToArray());
        }
    }

    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<RoleBinding>>(_state.RoleBindings.ToArray());
        }
    }

    /// <summary>
    /// Appends the invitation as given. UpdateInvitationAsync is the method that replaces an
    /// invitation with the same Id.
    /// </summary>
    public Task InsertInvitationAsync(AccessInvitation invitation, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _state.Invitations.Add(invitation);
            Save();
        }

        return Task.CompletedTask;
    }

    public Task UpdateInvitationAsync(AccessInvitation invitation, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            Upsert(_state.Invitations, invitation, x => x.Id);
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Compares with the stored TokenSha256 string ordinally, so the caller must pass the exact
    /// stored form, including letter case.
    /// </summary>
    public Task<AccessInvitation?> GetInvitationByTokenSha256Async(string tokenSha256, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult(_state.Invitations.FirstOrDefault(x => string.Equals(x.TokenSha256, tokenSha256, StringComparison.Ordinal)));
        }
    }

    public Task<AccessInvitation?> GetInvitationByIdAsync(string invitationId, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return Task.FromResult(_state.Invitations.FirstOrDefault(x => string.Equals(x.Id, invitationId, StringComparison.Ordinal)));
        }
    }

    public Task<IReadOnlyList<AccessInvitation>> ListInvitationsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Newest first by CreatedAt.
            return Task.FromResult<IReadOnlyList<AccessInvitation>>(_state.Invitations.OrderByDescending(x => x.CreatedAt).ToArray());
        }
    }

    /// <summary>
    /// Audit events are only appended; no method in this store edits or removes them. Each append
    /// rewrites the whole file.
    /// </summary>
    public Task AppendAuditEventAsync(AccessAuditEvent auditEvent, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _state.AuditEvents.Add(auditEvent);
            Save();
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AccessAuditEvent>> ListAuditEventsAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Oldest first by CreatedAt.
            return Task.FromResult<IReadOnlyList<AccessAuditEvent>>(_state.AuditEvents.OrderBy(x => x.CreatedAt).ToArray());
        }
    }

    /// <summary>
    /// A missing file gives an empty state, and a file holding JSON null also gives an empty state
    /// through the ?? fallback. Malformed JSON or an unreadable file throws out of the constructor.
    /// Properties absent from the file keep their empty-collection initializers.
    /// </summary>
    private AccessControlState Load()
    {
        if (!File.Exists(_filePath))
        {
            return new AccessControlState();
        }

        using var stream = File.OpenRead(_filePath);
        return JsonSerializer.Deserialize<AccessControlState>(stream, JsonOptions) ?? new AccessControlState();
    }

    /// <summary>
    /// Writes the full state to a uniquely named temp file beside the target; the GUID in N format
    /// is 32 hex digits. It then moves that file over access-control.json with overwrite, so the
    /// target is replaced only by a completely written file. The using block closes the stream
    /// before the move.
    /// </summary>
    private void Save()
    {
        var tempPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        using (var stream = File.Create(tempPath))
        {
            JsonSerializer.Serialize(stream, _state, JsonOptions);
        }

        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Finds the first item whose key equals the new item's key under the comparer (ordinal when
    /// none is given) and overwrites that slot, keeping list order; otherwise the item is appended.
    /// Only the first match is replaced, so if a list held duplicate keys the later ones would
    /// stay.
    /// </summary>
    private static void Upsert<T>(List<T> items, T item, Func<T, string> keySelector, IEqualityComparer<string>? comparer = null)
    {
        comparer ??= StringComparer.Ordinal;
        var key = keySelector(item);
        var index = items.FindIndex(x => comparer.Equals(keySelector(x), key));
        if (index >= 0)
        {
            items[index] = item;
        }
        else
        {
            items.Add(item);
        }
    }

    /// <summary>
    /// Joins the parts with the unit separator control character U+001F, so ("ab","c") and
    /// ("a","bc") give different keys, which plain concatenation would not. The provider id is
    /// trimmed and lowercased; issuer and subject are only trimmed, so they stay case-sensitive.
    /// </summary>
    private static string IdentityKey(string providerId, string issuer, string subject) =>
        $"{providerId.Trim().ToLowerInvariant()}\u001F{issuer.Trim()}\u001F{subject.Trim()}";

    private static string NormalizeEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("Email is required.", nameof(email));
        }

        return email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Defines the exact shape of access-control.json, with each property written as a camelCase
    /// top-level key. Public setters let the serializer assign values. The initializers give empty
    /// collections both for a new store and for any key the file lacks.
    /// </summary>
    private sealed class AccessControlState
    {
        public List<ConsoleUser> Users { get; set; } = [];

        public List<ExternalIdentityLink> ExternalIdentities { get; set; } = [];

        public List<AccessGroup> Groups { get; set; } = [];

        public List<GroupMembership> GroupMemberships { get; set; } = [];

        public List<AccessRoleDefinition> Roles { get; set; } = [];

        public List<AccessPermissionGrant> RolePermissions { get; set; } = [];

        public List<RoleBinding> RoleBindings { get; set; } = [];

        public List<AccessInvitation> Invitations { get; set; } = [];

        public List<AccessAuditEvent> AuditEvents { get; set; } = [];

        /// <summary>
        /// Keys are user ids. Hashes are kept in this map rather than in Users, and only the
        /// password hash methods read or write them.
        /// </summary>
        public Dictionary<string, string> PasswordHashes { get; set; } = new(StringComparer.Ordinal);
    }
}
