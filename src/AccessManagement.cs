/*
 * Immutable records for access-control data: groups, user-to-group memberships, role definitions
 * and per-role grants on feature actions. Being records, instances compare by value, so equal
 * fields mean equal instances.
 */
using System;

namespace BrinoRex.AccessControl;

public sealed record AccessGroup(
    string Id,
    string Name,
    string Kind,
    string ExternalSourceId,
    string ExternalGroupKey,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record GroupMembership(string GroupId, string UserId, DateTimeOffset CreatedAt);

public sealed record AccessRoleDefinition(
    string RoleKey,
    string DisplayName,
    string Scope,
    string Description,
    bool IsSystem,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record AccessPermissionGrant(
    string RoleKey,
    string FeatureKey,
    AccessAction Action,
    AccessControlScopeType? MaxScopeType,
    string ResourceType,
    bool IsSystem);

/// <summary>
/// Value equality lets a feature key and action pair work as a dictionary or set key.
/// </summary>
public sealed record AccessPermissionRef(string FeatureKey, AccessAction Action);
/// <summary>
/// Risk is Low when the caller leaves it out.
/// </summary>
public sealed record AccessActionDescriptor(AccessAction Action, string DisplayName, AccessFeatureRisk Risk = AccessFeatureRisk.Low);
