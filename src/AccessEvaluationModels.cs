/*
 * Records that describe a permission check: the principal, the target resource and the requested
 * feature action.
 */
namespace BrinoRex.AccessControl;

public sealed record AccessPrincipal(AccessControlPrincipalType Type, string Id);

public sealed record AccessResourceRef(string Type, string Id)
{
    /// <summary>
    /// Type is trimmed and lowercased but Id is only trimmed, so (" Folder ", "A1 ") gives
    /// "folder:A1".
    /// </summary>
    public string ScopeKey => $"{Type.Trim().ToLowerInvariant()}:{Id.Trim()}";
}

public sealed record AccessPermissionRequest(
    string UserId,
    string FeatureKey,
    AccessAction Action,
    string? AppKey = null,
    AccessResourceRef? Resource = null,
    string? TenantKey = null);
