namespace BrinoRex.AccessControl;

/// <summary>
/// Provisions and links external identities after the application has authenticated them.
/// </summary>
public interface IExternalIdentityService
{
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
    Task<ExternalIdentityResolution> ResolveAsync(
        ExternalIdentityLogin login,
        ExternalIdentityProvisioningOptions options,
        CancellationToken cancellationToken = default);
}
