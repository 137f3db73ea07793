/*
 * Declares the asynchronous storage contract for console access control: users with password
 * hashes, linked external identities, groups and memberships, role definitions with permission
 * grants and bindings, invitations, and an audit trail. Each method takes a CancellationToken.
 * Single-record reads return one typed record, and collection reads return IReadOnlyList. Role
 * definitions and permission sets are both addressed by a string role key.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.AccessControl;

public interface IAccessControlStore
{
    /// <summary>
    /// Users can be fetched by id or by email, and both lookups return the same ConsoleUser type.
    /// </summary>
    public Task<ConsoleUser> GetUserByIdAsync(string userId, CancellationToken cancellationToken);
    public Task<ConsoleUser> GetUserByEmailAsync(string email, CancellationToken cancellationToken);
    public Task<IReadOnlyList<ConsoleUser>> ListUsersAsync(CancellationToken cancellationToken);
    /// <summary>
    /// One upsert call covers both creating and changing a user.
    /// </summary>
    public Task UpsertUserAsync(ConsoleUser user, CancellationToken cancellationToken);
    /// <summary>
    /// Holds only a salted password hash per user id, never the password; null when none is set.
    /// </summary>
    public Task<string?> GetPasswordHashAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// The caller passes a finished hash, so hashing happens before this call.
    /// </summary>
    public Task SetPasswordHashAsync(string userId, string passwordHash, CancellationToken cancellationToken);

    /// <summary>
    /// An external identity is looked up by the full provider id, issuer and subject triple, so the
    /// same subject under another issuer is a separate lookup.
    /// </summary>
    public Task<ExternalIdentityLink> GetExternalIdentityAsync(string providerId, string issuer, string subject, CancellationToken cancellationToken);
    /// <summary>
    /// This goes the other way: from one user id to all of its linked external identities.
    /// </summary>
    public Task<IReadOnlyList<ExternalIdentityLink>> ListExternalIdentitiesForUserAsync(string userId, CancellationToken cancellationToken);
    public Task UpsertExternalIdentityAsync(ExternalIdentityLink identity, CancellationToken cancellationToken);

    public Task<AccessGroup> GetGroupByIdAsync(string groupId, CancellationToken cancellationToken);
    public Task<IReadOnlyList<AccessGroup>> ListGroupsAsync(CancellationToken cancellationToken);
    public Task UpsertGroupAsync(AccessGroup group, CancellationToken cancellationToken);
    public Task DeleteGroupAsync(string groupId, CancellationToken cancellationToken);
    /// <summary>
    /// Memberships are added as whole records but removed by the group id and user id pair.
    /// </summary>
    public Task AddGroupMembershipAsync(GroupMembership membership, CancellationToken cancellationToken);
    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsAsync(CancellationToken cancellationToken);
    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsForUserAsync(string userId, CancellationToken cancellationToken);
    public Task RemoveGroupMembershipAsync(string groupId, string userId, CancellationToken cancellationToken);

    public Task UpsertRoleDefinitionAsync(AccessRoleDefinition role, CancellationToken cancellationToken);
    public Task DeleteRoleDefinitionAsync(string roleKey, CancellationToken cancellationToken);
    public Task<IReadOnlyList<AccessRoleDefinition>> ListRoleDefinitionsAsync(CancellationToken cancellationToken);
    public Task<IReadOnlyList<AccessPermissionGrant>> ListRolePermissionsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// This call swaps out the entire permission list for one role key instead of appending to it.
    /// ListRolePermissionsAsync returns grants for all roles at once.
    /// </summary>
    public Task ReplaceRolePermissionsAsync(string roleKey, IReadOnlyList<AccessPermissionGrant> permissions, CancellationToken cancellationToken);
    /// <summary>
    /// Bindings are added as records, then fetched or removed by binding id, or listed by principal
    /// type and id.
    /// </summary>
    public Task AddRoleBindingAsync(RoleBinding binding, CancellationToken cancellationToken);
    public Task<RoleBinding> GetRoleBindingByIdAsync(string bindingId, CancellationToken cancellationToken);
    public Task RemoveRoleBindingAsync(string bindingId, CancellationToken cancellationToken);
    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsForPrincipalAsync(AccessControlPrincipalType principalType, string principalId, CancellationToken cancellationToken);
    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Invitations use separate insert and update calls instead of an upsert. They can be looked up
    /// either by invitation id or by the value named tokenSha256.
    /// </summary>
    public Task InsertInvitationAsync(AccessInvitation invitation, CancellationToken cancellationToken);
    public Task UpdateInvitationAsync(AccessInvitation invitation, CancellationToken cancellationToken);
    public Task<AccessInvitation> GetInvitationByTokenSha256Async(string tokenSha256, CancellationToken cancellationToken);
    public Task<AccessInvitation> GetInvitationByIdAsync(string invitationId, CancellationToken cancellationToken);
    public Task<IReadOnlyList<AccessInvitation>> ListInvitationsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Audit events can only be appended and listed. This interface has no call to change or delete
    /// them.
    /// </summary>
    public Task AppendAuditEventAsync(AccessAuditEvent auditEvent, CancellationToken cancellationToken);
    public Task<IReadOnlyList<AccessAuditEvent>> ListAuditEventsAsync(CancellationToken cancellationToken);
}
