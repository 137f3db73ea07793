namespace BrinoRex.AccessControl;

/// <summary>
/// Stable application facade for platform users, role bindings, and protected operations.
/// </summary>
public interface IAccessControlService
{
    /// <summary>
    /// Authenticates a local console password and creates an opaque session on success.
    /// </summary>
    /// <param name="request">Login details.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The session when authentication succeeds.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When credentials are invalid.</exception>
    /// <exception cref="AccessControlNotFoundException">When no matching local username exists.</exception>
    Task<ConsoleSession> LoginAsync(
        ConsoleLoginRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the current persisted user, role bindings, and scoped capabilities for a session.
    /// </summary>
    /// <param name="session">The authenticated session capability supplied by the application layer.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The current user profile, role bindings, and scoped capability flags.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When the session is missing or inactive.</exception>
    /// <exception cref="AccessControlNotFoundException">When the session points to a missing or inactive user.</exception>
    Task<CurrentAccessControlUserResult> GetCurrentUserAsync(
        ConsoleSession session,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the current console user's local password.
    /// </summary>
    /// <param name="session">The authenticated session capability supplied by the application layer.</param>
    /// <param name="request">The current and replacement password details.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <exception cref="AccessControlUnauthorizedException">When the session is missing or inactive.</exception>
    /// <exception cref="AccessControlNotFoundException">When the session points to a missing or inactive user.</exception>
    /// <exception cref="AccessControlValidationException">When the current password is invalid or the new password does not meet policy.</exception>
    Task ChangeMyPasswordAsync(
        ConsoleSession session,
        ChangeMyPasswordRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a local console user with an initial built-in role.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="request">User creation request.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The created user.</returns>
    /// <exception cref="AccessControlDuplicateException">When username or mapped identity already exists.</exception>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    Task<ConsoleUser> CreateUserAsync(
        ConsoleSession session,
        CreateConsoleUserRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams all users.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>Console users.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    IAsyncEnumerable<ConsoleUser> ListUsersAsync(
        ConsoleSession session,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user profile fields.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="request">Profile update request.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The updated user.</returns>
    /// <exception cref="AccessControlNotFoundException">When the user does not exist.</exception>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    Task<ConsoleUser> UpdateUserAsync(
        ConsoleSession session,
        UpdateConsoleUserRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user status and revokes existing access if disabled.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="request">Status update request.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The updated user.</returns>
    /// <exception cref="AccessControlNotFoundException">When the user does not exist.</exception>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    Task<ConsoleUser> SetUserStatusAsync(
        ConsoleSession session,
        SetConsoleUserStatusRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams role bindings for a user.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="userId">User id.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>Role bindings.</returns>
    /// <exception cref="AccessControlNotFoundException">When the user does not exist.</exception>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    IAsyncEnumerable<RoleBinding> ListRoleBindingsAsync(
        ConsoleSession session,
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user role bindings by role key.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="request">Role grants to add and remove.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The updated role bindings.</returns>
    /// <exception cref="AccessControlNotFoundException">When the user or a built-in role is missing.</exception>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    /// <exception cref="AccessControlConfigurationException">When removal would leave the user with no role bindings.</exception>
    Task<IReadOnlyList<RoleBinding>> UpdateUserRolesAsync(
        ConsoleSession session,
        UpdateConsoleUserRolesRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves whether a user may perform an action on a resource.
    /// </summary>
    /// <param name="accessProvider">Provider carrying identity, scene, and token evidence.</param>
    /// <param name="action">Protected action.</param>
    /// <param name="resourceType">Resource type.</param>
    /// <param name="resourceKey">Optional resource key.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The access decision.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When no authenticated access context can be found.</exception>
    Task<AccessDecision> AuthorizeAsync(
        IAccessProvider accessProvider,
        string action,
        string resourceType,
        string? resourceKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a single-use invitation for an external identity and returns the plaintext token once.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="request">Invitation creation request.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The created invitation and plaintext token.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    /// <exception cref="AccessControlConfigurationException">When the caller cannot grant the requested scopes.</exception>
    Task<CreateInvitationResult> CreateInvitationAsync(
        ConsoleSession session,
        CreateInvitationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams invitations.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>Console invitations.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    IAsyncEnumerable<AccessInvitation> ListInvitationsAsync(
        ConsoleSession session,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes an open invitation.
    /// </summary>
    /// <param name="session">The session used for authorization.</param>
    /// <param name="invitationId">Invitation id.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The revoked invitation.</returns>
    /// <exception cref="AccessControlNotFoundException">When the invitation does not exist.</exception>
    /// <exception cref="AccessControlUnauthorizedException">When the session cannot manage access control.</exception>
    /// <exception cref="AccessControlConflictException">When the invitation is already accepted.</exception>
    Task<AccessInvitation> RevokeInvitationAsync(
        ConsoleSession session,
        string invitationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts an invitation token, creates the external user, and applies its grants.
    /// </summary>
    /// <param name="request">Invitation token and optional username.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The accepted invitation result.</returns>
    /// <exception cref="AccessControlNotFoundException">When the token does not match an invitation.</exception>
    /// <exception cref="AccessControlConfigurationException">When the invitation is expired, revoked, or already accepted.</exception>
    Task<AcceptInvitationResult> AcceptInvitationAsync(
        AcceptInvitationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves an authenticated external identity to a platform user.
    /// </summary>
    /// <param name="login">The authenticated provider identity. BrinoRex.AccessControl assumes this login is already authenticated.</param>
    /// <param name="options">Provisioning and linking options.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The resolved user and applied role bindings.</returns>
    /// <exception cref="AccessControlUnauthorizedException">When no matching active user or provisioning path is allowed.</exception>
    /// <exception cref="AccessControlConfigurationException">When provisioning requires bindings that cannot be applied.</exception>
    /// <exception cref="AccessControlException">When provider subject or username values are invalid.</exception>
    Task<ExternalIdentityResolution> ResolveExternalIdentityAsync(
        ExternalIdentityLogin login,
        ExternalIdentityProvisioningOptions options,
        CancellationToken cancellationToken = default);
}
