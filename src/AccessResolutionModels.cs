/*
 * Immutable record types describe role bindings, the permissions they yield, and access decisions
 * backed by a read-only list of evidence.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.AccessControl;

/// <summary>
/// BindingId is nullable, so a piece of evidence need not name a specific binding.
/// </summary>
public sealed record AccessDecisionEvidence(
    AccessDecisionEvidenceKind Kind,
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    string RoleKey,
    string? BindingId,
    AccessControlScopeType ScopeType,
    string ScopeKey,
    string GrantedFeatureKey,
    AccessAction GrantedAction,
    string Summary);

/// <summary>
/// DenialReason is nullable, so a decision can be built without any reason text.
/// </summary>
public sealed record AccessDecision(
    bool Allowed,
    AccessPermissionRequest Request,
    IReadOnlyList<AccessDecisionEvidence> Evidence,
    string? DenialReason,
    AccessDecisionRisk Risk);

/// <summary>
/// Effect defaults to Allow when omitted, so any other effect must be passed explicitly.
/// </summary>
public sealed record EffectivePermission(
    string FeatureKey,
    AccessAction Action,
    AccessControlScopeType ScopeType,
    string ScopeKey,
    string RoleKey,
    AccessDecisionEvidenceKind Source,
    AccessBindingEffect Effect = AccessBindingEffect.Allow);

/// <summary>
/// Effect defaults to Allow here too, and CreatedByUserId may be null while CreatedAt is required.
/// </summary>
public sealed record RoleBinding(
    string Id,
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    string RoleKey,
    AccessControlScopeType ScopeType,
    string ScopeKey,
    string? CreatedByUserId,
    DateTimeOffset CreatedAt,
    AccessBindingEffect Effect = AccessBindingEffect.Allow);
