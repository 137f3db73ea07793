/*
 * Records carrying requests to create or update a role definition, replace a role's permissions,
 * and bind a role to a user or other principal.
 */
namespace BrinoRex.AccessControl;

public sealed record UpsertRoleDefinitionRequest(
    string RoleKey,
    string DisplayName,
    string Scope,
    string? Description = null,
    string? ActorUserId = null,
    IReadOnlyList<AccessPermissionGrant>? Permissions = null);

public sealed record ReplaceRolePermissionsRequest(
    string RoleKey,
    IReadOnlyList<AccessPermissionGrant> Permissions,
    string? ActorUserId = null);

/// <summary>
/// ScopeType defaults to Global and Effect to Allow, so a grant naming only principal and role
/// applies everywhere as an allow.
/// </summary>
public sealed record GrantRoleRequest(
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    string RoleKey,
    AccessControlScopeType ScopeType = AccessControlScopeType.Global,
    string? ScopeKey = null,
    string? CreatedByUserId = null,
    AccessBindingEffect Effect = AccessBindingEffect.Allow);
