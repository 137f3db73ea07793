namespace BrinoRex.AccessControl;

/// <summary>
/// Supplies the authenticated access context of the current caller.
/// </summary>
public interface IAccessProvider
{
    /// <summary>
    /// Gets the authenticated identity and the app and tenant it acts in.
    /// </summary>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The access context, or null when the caller is not authenticated.</returns>
    Task<AccessContext?> GetAccessContextAsync(CancellationToken cancellationToken = default);
}
