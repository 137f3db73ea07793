namespace BrinoRex.AccessControl;

/// <summary>
/// Provides access policies from business-side registration or configuration.
/// </summary>
public interface IAccessPolicyProvider
{
    /// <summary>
    /// Streams access policies available to the library.
    /// </summary>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>Access policies.</returns>
    IAsyncEnumerable<AccessControlPolicyRegistration> ListPoliciesAsync(
        CancellationToken cancellationToken = default);
}
