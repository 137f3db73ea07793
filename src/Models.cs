/*
 * Defines the enums shared by the access-control code, each member with an explicit number so its
 * value does not depend on its position in the declaration.
 */
namespace BrinoRex.AccessControl;

public enum AccessAction
{
    View = 0,
    Read = 1,
    Write = 2,
    Execute = 3,
    Manage = 4,
    Owner = 5
}

/// <summary>
/// Allow is 0, so a default-initialized value is Allow.
/// </summary>
public enum AccessBindingEffect
{
    Allow = 0,
    Deny = 1
}

public enum AccessDecisionEvidenceKind
{
    DirectRoleBinding = 0,
    GroupRoleBinding = 1,
    SystemRole = 2,
    LegacyRoleAlias = 3,
    ResourceBridge = 4,
    DirectDenyBinding = 5,
    GroupDenyBinding = 6
}

/// <summary>
/// AccessDecisionRisk reserves 0 for None, so each of its levels is one above the same-named level
/// in AccessFeatureRisk. For example, High is 3 here and 2 there, so a plain cast between the two
/// shifts the level.
/// </summary>
public enum AccessDecisionRisk
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}

public enum AccessFeatureRisk
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}

/// <summary>
/// Invited is 0, so an unset status field reads as Invited.
/// </summary>
public enum AccessControlUserStatus
{
    Invited = 0,
    Active = 1,
    Suspended = 2,
    Deleted = 3
}

public enum AccessControlPrincipalType
{
    User = 0,
    Group = 1,
    ServiceAccount = 2
}

public enum AccessControlScopeType
{
    Global = 0,
    App = 1,
    Resource = 2,
    Feature = 3,
    Tenant = 4
}

public enum AccessInvitationStatus
{
    Pending = 0,
    Accepted = 1,
    Revoked = 2,
    Expired = 3
}

/// <summary>
/// Values do not follow subject groups: UserDeleted (11) and GroupUpdated (12) come after the
/// invitation kinds. Giving a new kind the next free number, 29, leaves every existing value
/// unchanged.
/// </summary>
public enum AccessAuditEventKind
{
    UserCreated = 0,
    UserUpdated = 1,
    UserSuspended = 2,
    UserActivated = 3,
    ExternalIdentityLinked = 4,
    GroupCreated = 5,
    GroupMemberAdded = 6,
    RoleGranted = 7,
    InvitationCreated = 8,
    InvitationAccepted = 9,
    InvitationRevoked = 10,
    UserDeleted = 11,
    GroupUpdated = 12,
    GroupDeleted = 13,
    GroupMemberRemoved = 14,
    RoleDefinitionCreated = 15,
    RoleDefinitionUpdated = 16,
    RoleDefinitionDeleted = 17,
    RoleRevoked = 18,
    FeatureCatalogSeeded = 19,
    RolePermissionGranted = 20,
    RolePermissionRevoked = 21,
    RolePermissionChanged = 22,
    AccessAssignmentCreated = 23,
    AccessAssignmentRevoked = 24,
    AccessDecisionDenied = 25,
    HighRiskAccessGranted = 26,
    HighRiskActionAuthorized = 27,
    RoleDenied = 28
}
