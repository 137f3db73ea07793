/*
 * Sealed records that carry the inputs and results of access-control operations: invitations,
 * local user registration, user updates and group creation. Being records, they compare by value
 * and cannot be changed after construction.
 */
namespace BrinoRex.AccessControl;

public sealed record CreateInvitationResult(AccessInvitation Invitation, string Token);

/// <summary>
/// DisplayName and ActorUserId are optional and default to null.
/// </summary>
public sealed record AcceptInvitationRequest(
    string Token,
    ExternalIdentityLogin ExternalLogin,
    string? DisplayName = null,
    string? ActorUserId = null);

public sealed record AcceptInvitationResult(
    ConsoleUser User,
    AccessInvitation Invitation,
    bool CreatedUser,
    IReadOnlyList<RoleBinding> RoleBindings);

public sealed record RegisterLocalUserRequest(
    string UserId,
    string? Email,
    string? DisplayName,
    string? Username,
    AccessControlUserStatus Status,
    string? PreferredCulture,
    string? TimeZoneId,
    IReadOnlyList<InvitationRoleGrant> RoleGrants,
    string? ActorUserId = null);

public sealed record UpdateUserRequest(
    string? DisplayName,
    AccessControlUserStatus Status,
    string? PreferredCulture,
    string? TimeZoneId,
    string? ActorUserId = null);

/// <summary>
/// When only Name is given, Kind becomes "Local" and both external fields stay null.
/// </summary>
public sealed record CreateGroupRequest(
    string Name,
    string Kind = "Local",
    string? ExternalSourceId = null,
    string? ExternalGroupKey = null,
    string? ActorUserId = null);
