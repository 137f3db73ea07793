namespace BrinoRex.AccessControl;

/// <summary>
/// Login request for a local console user.
/// </summary>
/// <param name="Username">Username.</param>
/// <param name="Password">Plaintext password.</param>
public sealed record ConsoleLoginRequest(string Username, string Password);

/// <summary>
/// Current user's password replacement request.
/// </summary>
/// <param name="CurrentPassword">The user's current plaintext password.</param>
/// <param name="NewPassword">The replacement plaintext password.</param>
public sealed record ChangeMyPasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Request to create a local console user.
/// </summary>
/// <param name="Username">Unique username.</param>
/// <param name="Password">Plaintext password.</param>
/// <param name="IdentityProvider">Identity provider. Defaults to <c>local</c>.</param>
/// <param name="Provider">Provider type. Defaults to <c>Local</c>.</param>
/// <param name="IdentitySubject">External subject for mapped identities.</param>
/// <param name="Email">Optional email.</param>
/// <param name="DisplayName">Optional display name.</param>
/// <param name="InitialRoleKey">Built-in role key to bind during creation.</param>
/// <param name="ActorUserId">Optional actor user id recorded for the initial binding.</param>
/// <param name="ActorUsername">Optional actor username recorded for the initial binding.</param>
public sealed record CreateConsoleUserRequest(
    string Username,
    string? Password = null,
    string IdentityProvider = "local",
    string Provider = ConsoleIdentityProviders.Local,
    string? IdentitySubject = null,
    string? Email = null,
    string? DisplayName = null,
    string InitialRoleKey = AccessControlRoles.ConsoleViewer,
    string? ActorUserId = null,
    string? ActorUsername = null);

/// <summary>
/// Request to update user profile fields.
/// </summary>
/// <param name="UserId">User id.</param>
/// <param name="Email">Email to set when <see cref="UpdateEmail"/> is true.</param>
/// <param name="DisplayName">Display name to set when <see cref="UpdateDisplayName"/> is true.</param>
/// <param name="UpdateEmail">Whether to change email.</param>
/// <param name="UpdateDisplayName">Whether to change display name.</param>
public sealed record UpdateConsoleUserRequest(
    string UserId,
    string? Email = null,
    string? DisplayName = null,
    bool UpdateEmail = false,
    bool UpdateDisplayName = false);

/// <summary>
/// Request to update user status.
/// </summary>
/// <param name="UserId">User id.</param>
/// <param name="Status">New status.</param>
/// <param name="ActorUserId">Actor user id for future audit integrations.</param>
public sealed record SetConsoleUserStatusRequest(
    string UserId,
    AccessControlUserStatus Status,
    string? ActorUserId = null);

/// <summary>
/// User role assignment request.
/// </summary>
/// <param name="UserId">User id.</param>
/// <param name="AddRoleKeys">Built-in role keys to add.</param>
/// <param name="RemoveRoleKeys">Built-in role keys to remove.</param>
/// <param name="ActorUserId">Actor user id recorded for new bindings.</param>
/// <param name="ActorUsername">Actor username recorded for new bindings.</param>
public sealed record UpdateConsoleUserRolesRequest(
    string UserId,
    IReadOnlyList<string>? AddRoleKeys = null,
    IReadOnlyList<string>? RemoveRoleKeys = null,
    string? ActorUserId = null,
    string? ActorUsername = null);

/// <summary>
/// Invitation creation request.
/// </summary>
/// <param name="Email">Invitee email or external email.</param>
/// <param name="RoleGrants">Role grants applied on acceptance.</param>
/// <param name="ResourceGrants">Resource grants applied on acceptance.</param>
/// <param name="Ttl">Invitation lifetime.</param>
/// <param name="CreatedByUserId">Creator user id.</param>
public sealed record CreateInvitationRequest(
    string Email,
    IReadOnlyList<InvitationRoleGrant> RoleGrants,
    IReadOnlyList<InvitationResourceGrant>? ResourceGrants = null,
    TimeSpan? Ttl = null,
    string? CreatedByUserId = null);
