namespace BrinoRex.AccessControl;

/// <summary>
/// Authenticated external identity claims. Credential verification happens outside this library.
/// </summary>
/// <param name="ProviderId">Stable local provider id.</param>
/// <param name="Issuer">OIDC issuer or equivalent provider authority.</param>
/// <param name="Subject">Stable provider subject.</param>
/// <param name="Username">Suggested local username.</param>
/// <param name="Email">Provider email when present.</param>
/// <param name="EmailVerified">Whether the provider verified the email claim.</param>
/// <param name="DisplayName">Suggested display name.</param>
public sealed record ExternalIdentityLogin(
    string ProviderId,
    string Issuer,
    string Subject,
    string? Username,
    string? Email,
    bool EmailVerified,
    string? DisplayName);

/// <summary>
/// Provisioning options for external identities.
/// </summary>
/// <param name="AutoProvisionExternalUsers">Whether missing users may be auto-created.</param>
/// <param name="LinkByVerifiedEmail">Whether existing users may be linked by a verified email claim.</param>
/// <param name="DefaultRoleGrants">Role grants applied when a new user is created.</param>
/// <param name="ActorUserId">Optional actor recorded for generated bindings.</param>
public sealed record ExternalIdentityProvisioningOptions(
    bool AutoProvisionExternalUsers = false,
    bool LinkByVerifiedEmail = true,
    IReadOnlyList<InvitationRoleGrant>? DefaultRoleGrants = null,
    string? ActorUserId = null);

/// <summary>
/// External identity resolution result.
/// </summary>
/// <param name="User">Resolved user.</param>
/// <param name="Created">Whether the user was created by this operation.</param>
/// <param name="LinkedIdentity">Whether a new external identity link was created.</param>
/// <param name="RoleBindings">Applied role bindings.</param>
public sealed record ExternalIdentityResolution(
    ConsoleUser User,
    bool Created,
    bool LinkedIdentity,
    IReadOnlyList<RoleBinding> RoleBindings);
