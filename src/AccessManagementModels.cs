/*
 * Immutable records that describe access invitations, the role and resource grants an invitation
 * carries, and audit events; they only hold data.
 */
namespace BrinoRex.AccessControl;

public sealed record InvitationRoleGrant(string RoleKey, AccessControlScopeType ScopeType, string ScopeKey);

public sealed record InvitationResourceGrant(string AppKey, string ResourceType, string ResourceId, string RoleKey);

/// <summary>
/// Generated record equality compares the two grant lists by reference, so two invitations whose
/// lists hold equal grants in separate list instances are not equal.
/// </summary>
public sealed record AccessInvitation(
    string Id,
    string Email,
    string TokenSha256,
    AccessInvitationStatus Status,
    IReadOnlyList<InvitationRoleGrant> RoleGrants,
    IReadOnlyList<InvitationResourceGrant> ResourceGrants,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string CreatedByUserId,
    DateTimeOffset? AcceptedAt,
    string? AcceptedByUserId,
    DateTimeOffset? RevokedAt);

public sealed record AccessAuditEvent(
    string Id,
    AccessAuditEventKind Kind,
    string ActorUserId,
    string? TargetUserId,
    string? TargetId,
    string Summary,
    DateTimeOffset CreatedAt);
