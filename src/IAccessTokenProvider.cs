namespace BrinoRex.AccessControl;

/// <summary>
/// Obtains a masked access token for platform role resolution.
/// </summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Gets a platform user's current access token.
    /// </summary>
    /// <param name="userId">Platform user id.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The current token.</returns>
    Task<string?> GetAccessTokenAsync(
        string userId,
        CancellationToken cancellationToken = default);
}
