namespace BrinoRex.AccessControl;

/// <summary>
/// Well-known identity provider types for console users.
/// </summary>
public static class ConsoleIdentityProviders
{
    public const string Local = "Local";
}

/// <summary>
/// Authenticated session capability that the application layer keeps and hands back.
/// </summary>
/// <param name="SessionId">Opaque random session id.</param>
/// <param name="UserId">Authenticated user id.</param>
/// <param name="ExpiresAt">Instant after which the session is no longer accepted.</param>
public sealed record ConsoleSession(string SessionId, string UserId, DateTimeOffset ExpiresAt);

/// <summary>
/// Authenticated identity and the app and tenant it acts in; app and tenant are null when unscoped.
/// </summary>
public sealed record AccessContext(string UserId, string? AppKey = null, string? TenantKey = null);

/// <summary>
/// A named access policy supplied by an <see cref="IAccessPolicyProvider"/>.
/// </summary>
public sealed record AccessControlPolicyRegistration(string Name, IAccessPolicy Policy);
