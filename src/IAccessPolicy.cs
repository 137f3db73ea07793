namespace BrinoRex.AccessControl;

/// <summary>
/// Extension point for custom access decisions.
/// </summary>
public interface IAccessPolicy
{
    /// <summary>
    /// Determines whether the user may perform an action on a resource.
    /// </summary>
    /// <param name="context">Authorization context.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>The decision.</returns>
    Task<AccessDecision> AuthorizeAsync(
        AccessContext context,
        CancellationToken cancellationToken = default);
}
