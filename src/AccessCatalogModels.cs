/*
 * Immutable records that catalog access-controlled features with their actions, routes and risk,
 * and system roles that bundle permission grants.
 */
namespace BrinoRex.AccessControl;

/// <summary>
/// ParentKey is nullable, so a feature may stand without a parent.
/// </summary>
public sealed record AccessFeatureDescriptor(
    string Key,
    string DisplayName,
    string Domain,
    string? ParentKey,
    IReadOnlyList<AccessActionDescriptor> Actions,
    IReadOnlyList<string> Routes,
    IReadOnlyList<string> EndpointPatterns,
    IReadOnlyList<string> AgentActionNames,
    AccessFeatureRisk Risk,
    bool IsSystem);

public sealed record AccessSystemRoleDescriptor(
    string RoleKey,
    string DisplayName,
    string Scope,
    string Description,
    IReadOnlyList<AccessPermissionGrant> Permissions);
