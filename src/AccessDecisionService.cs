/*
 * Decides whether an active user may perform an action on a feature, and lists the permissions a
 * user holds. Both paths load the user, gather role bindings made directly to the user and through
 * the user's group memberships, and join them to role permission grants by role key, compared
 * case-insensitively. A grant is dropped when the binding's scope is broader than the grant
 * allows. AuthorizeAsync checks deny bindings before allow bindings, so any matching deny wins
 * over every allow, and with no matching allow it denies by default. Each result carries evidence
 * naming the binding and grant that produced it, plus a risk level taken from the feature catalog.
 */
namespace BrinoRex.AccessControl;

public sealed class AccessDecisionService : IAccessDecisionService
{
    private readonly IAccessControlStore _store;
    private readonly AccessFeatureCatalog _featureCatalog;

    /// <summary>
    /// Without an injected catalog, one is built from the built-in provider alone, so risk lookups
    /// here ignore any other feature providers.
    /// </summary>
    public AccessDecisionService(IAccessControlStore store, AccessFeatureCatalog? featureCatalog = null)
    {
        _store = store;
        _featureCatalog = featureCatalog ?? new AccessFeatureCatalog([new BuiltinAccessFeatureProvider()]);
    }

    public async Task<AccessDecision> AuthorizeAsync(AccessPermissionRequest request, CancellationToken cancellationToken)
    {
        // Normalization runs first and throws ArgumentException for a blank user id, so that case
        // raises an exception instead of returning a denial.
        var normalizedRequest = NormalizeRequest(request);
        var user = await _store.GetUserByIdAsync(normalizedRequest.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return Denied(normalizedRequest, "User was not found.");
        }

        // Any status other than Active denies before bindings are read, and the reason includes
        // the status name.
        if (user.Status != AccessControlUserStatus.Active)
        {
            return Denied(normalizedRequest, $"User status is {user.Status}.");
        }

        var bindingSources = await GetEffectiveBindingSourcesAsync(user.Id, cancellationToken).ConfigureAwait(false);
        var permissions = await _store.ListRolePermissionsAsync(cancellationToken).ConfigureAwait(false);
        // Risk is attached to explicit-deny and allow results. The missing-user, inactive-user and
        // no-grant denials built by Denied carry None instead.
        var decisionRisk = ToDecisionRisk(_featureCatalog.GetRisk(normalizedRequest.FeatureKey, normalizedRequest.Action));
        // ToArray materializes the lazy evidence iterator once, so the length check and the
        // returned evidence use the same items.
        var denyEvidence = FindMatchingEvidence(
            bindingSources.Where(source => source.Binding.Effect == AccessBindingEffect.Deny),
            permissions,
            normalizedRequest).ToArray();
        if (denyEvidence.Length > 0)
        {
            return new AccessDecision(
                false,
                normalizedRequest,
                denyEvidence,
                "Access denied by an explicit deny role binding.",
                decisionRisk);
        }

        var allowEvidence = FindMatchingEvidence(
            bindingSources.Where(source => source.Binding.Effect == AccessBindingEffect.Allow),
            permissions,
            normalizedRequest).ToArray();
        // No explicit deny and no matching allow leads to a default denial with empty evidence.
        if (allowEvidence.Length == 0)
        {
            return Denied(normalizedRequest, "No matching permission grant was found.");
        }

        return new AccessDecision(true, normalizedRequest, allowEvidence, DenialReason: null, Risk: decisionRisk);
    }

    public async Task<IReadOnlyList<EffectivePermission>> GetEffectivePermissionsAsync(
        AccessPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Only user principals are resolved. Group or other principal types get an empty list, not
        // their own bindings.
        if (principal.Type != AccessControlPrincipalType.User)
        {
            return [];
        }

        var user = await _store.GetUserByIdAsync(principal.Id, cancellationToken).ConfigureAwait(false);
        if (user is null || user.Status != AccessControlUserStatus.Active)
        {
            return [];
        }

        var bindingSources = await GetEffectiveBindingSourcesAsync(user.Id, cancellationToken).ConfigureAwait(false);
        var permissions = await _store.ListRolePermissionsAsync(cancellationToken).ConfigureAwait(false);
        // Unlike AuthorizeAsync, nothing is matched against a request. Every grant of every bound
        // role that passes the max-scope check is listed, deny bindings included and marked by
        // Effect, so callers must read Effect. Results are sorted by feature key
        // case-insensitively, then action, scope type, scope key and effect.
        return bindingSources
            .SelectMany(source => permissions
                .Where(permission => string.Equals(permission.RoleKey, source.Binding.RoleKey, StringComparison.OrdinalIgnoreCase))
                .Select(AccessFeatureCatalog.NormalizePermission)
                .Where(permission => BindingWithinPermissionMaxScope(source.Binding, permission))
                .Select(permission => new EffectivePermission(
                    permission.FeatureKey,
                    permission.Action,
                    source.Binding.ScopeType,
                    source.Binding.ScopeKey,
                    source.Binding.RoleKey,
                    source.Kind,
                    source.Binding.Effect)))
            .Distinct()
            .OrderBy(permission => permission.FeatureKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(permission => permission.Action)
            .ThenBy(permission => permission.ScopeType)
            .ThenBy(permission => permission.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(permission => permission.Effect)
            .ToArray();
    }

    private async Task<IReadOnlyList<BindingSource>> GetEffectiveBindingSourcesAsync(
        string userId,
        CancellationToken cancellationToken)
    {
        // Direct bindings are added before group bindings, and group bindings follow membership
        // order. Evidence lists keep that order.
        var result = new List<BindingSource>();
        var directBindings = await _store.ListRoleBindingsForPrincipalAsync(
                AccessControlPrincipalType.User,
                userId,
                cancellationToken)
            .ConfigureAwait(false);
        result.AddRange(directBindings.Select(binding => new BindingSource(
            binding,
            ToEvidenceKind(binding, false))));

        var memberships = await _store.ListGroupMembershipsForUserAsync(userId, cancellationToken).ConfigureAwait(false);
        // The store is queried once per membership, so a user with many groups causes many binding
        // lookups.
        foreach (var membership in memberships)
        {
            var groupBindings = await _store.ListRoleBindingsForPrincipalAsync(
                    AccessControlPrincipalType.Group,
                    membership.GroupId,
                    cancellationToken)
                .ConfigureAwait(false);
            result.AddRange(groupBindings.Select(binding => new BindingSource(
                binding,
                ToEvidenceKind(binding, true))));
        }

        return result;
    }

    /// <summary>
    /// A lazy iterator that yields one evidence item per binding-and-grant pair passing every
    /// check, so one binding can yield several items when its role has several matching grants.
    /// </summary>
    private static IEnumerable<AccessDecisionEvidence> FindMatchingEvidence(
        IEnumerable<BindingSource> bindingSources,
        IReadOnlyList<AccessPermissionGrant> permissions,
        AccessPermissionRequest request)
    {
        foreach (var source in bindingSources)
        {
            var bindingPermissions = permissions
                .Where(permission => string.Equals(permission.RoleKey, source.Binding.RoleKey, StringComparison.OrdinalIgnoreCase))
                .Select(AccessFeatureCatalog.NormalizePermission);
            foreach (var permission in bindingPermissions)
            {
                // A pair must pass four checks: the binding scope is no broader than the grant's
                // maximum, the binding scope matches the request, the grant's feature covers the
                // requested feature, and the granted action covers the requested one.
                if (!BindingWithinPermissionMaxScope(source.Binding, permission)
                    || !BindingScopeMatches(source.Binding, request)
                    || !FeatureMatches(permission, request)
                    || !ActionCovers(permission.Action, request.Action))
                {
                    continue;
                }

                yield return CreateEvidence(source, permission);
            }
        }
    }

    /// <summary>
    /// The message joins role key, verb, feature and action. For example, an Allow binding of role
    /// "editor" with a Write grant on "reports" gives "editor grants reports.Write."
    /// </summary>
    private static AccessDecisionEvidence CreateEvidence(BindingSource source, AccessPermissionGrant permission)
    {
        return new AccessDecisionEvidence(
            source.Kind,
            source.Binding.PrincipalType,
            source.Binding.PrincipalId,
            source.Binding.RoleKey,
            source.Binding.Id,
            source.Binding.ScopeType,
            source.Binding.ScopeKey,
            permission.FeatureKey,
            permission.Action,
            $"{source.Binding.RoleKey} {EffectVerb(source.Binding.Effect)} {permission.FeatureKey}.{permission.Action}.");
    }

    private static AccessDecisionEvidenceKind ToEvidenceKind(RoleBinding binding, bool fromGroup)
    {
        if (binding.Effect == AccessBindingEffect.Deny)
        {
            return fromGroup
                ? AccessDecisionEvidenceKind.GroupDenyBinding
                : AccessDecisionEvidenceKind.DirectDenyBinding;
        }

        return fromGroup
            ? AccessDecisionEvidenceKind.GroupRoleBinding
            : AccessDecisionEvidenceKind.DirectRoleBinding;
    }

    private static string EffectVerb(AccessBindingEffect effect)
    {
        return effect switch
        {
            AccessBindingEffect.Deny => "denies",
            _ => "grants"
        };
    }

    /// <summary>
    /// The with expression copies the record, replacing only the trimmed or normalized members.
    /// Resource type is trimmed and lower-cased, while resource id is only trimmed.
    /// </summary>
    private static AccessPermissionRequest NormalizeRequest(AccessPermissionRequest request)
    {
        return request with
        {
            UserId = string.IsNullOrWhiteSpace(request.UserId)
                ? throw new ArgumentException("User id is required.", nameof(request))
                : request.UserId.Trim(),
            FeatureKey = AccessFeatureCatalog.NormalizeFeatureKey(request.FeatureKey),
            AppKey = AccessControlRoles.NormalizeOptionalScopeKey(request.AppKey),
            TenantKey = AccessControlRoles.NormalizeOptionalScopeKey(request.TenantKey),
            Resource = request.Resource is null
                ? null
                : new AccessResourceRef(
                    request.Resource.Type.Trim().ToLowerInvariant(),
                    request.Resource.Id.Trim())
        };
    }

    private static AccessDecision Denied(AccessPermissionRequest request, string reason)
    {
        return new AccessDecision(false, request, [], reason, AccessDecisionRisk.None);
    }

    /// <summary>
    /// Actions form a hierarchy. Owner covers all. Manage covers Read, View, Write, Execute and
    /// Manage. Write covers Read, View and Write. Read covers Read and View. Execute and View cover
    /// only themselves. For example, a Write grant covers a View request but not an Execute
    /// request.
    /// </summary>
    private static bool ActionCovers(AccessAction granted, AccessAction requested)
    {
        return granted switch
        {
            AccessAction.Owner => true,
            AccessAction.Manage => requested is AccessAction.Read or AccessAction.View or AccessAction.Write
                or AccessAction.Execute or AccessAction.Manage,
            AccessAction.Write => requested is AccessAction.Read or AccessAction.View or AccessAction.Write,
            AccessAction.Read => requested is AccessAction.Read or AccessAction.View,
            AccessAction.Execute => requested == AccessAction.Execute,
            AccessAction.View => requested == AccessAction.View,
            _ => false
        };
    }

    /// <summary>
    /// Only Owner or Manage grants reach child features. An Owner grant on "reports" covers
    /// "reports.export" but not "reportsx", because the prefix includes the dot. A Read grant on
    /// "reports" covers only "reports" itself.
    /// </summary>
    private static bool FeatureMatches(AccessPermissionGrant permission, AccessPermissionRequest request)
    {
        if (string.Equals(permission.FeatureKey, request.FeatureKey, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return permission.Action is AccessAction.Owner or AccessAction.Manage
            && request.FeatureKey.StartsWith($"{permission.FeatureKey}.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Global bindings always match. App bindings compare against the request's app key, or the
    /// feature's first segment when that key is null. Feature bindings use the same
    /// exact-or-dotted-prefix rule as grants. Resource bindings need a resource whose scope key
    /// equals the binding key. Tenant bindings need a non-null key equal to the request tenant.
    /// </summary>
    private static bool BindingScopeMatches(RoleBinding binding, AccessPermissionRequest request)
    {
        var bindingScopeKey = AccessControlRoles.NormalizeOptionalScopeKey(binding.ScopeKey);
        return binding.ScopeType switch
        {
            AccessControlScopeType.Global => true,
            AccessControlScopeType.App => string.Equals(
                bindingScopeKey,
                request.AppKey ?? FeatureRoot(request.FeatureKey),
                StringComparison.OrdinalIgnoreCase),
            AccessControlScopeType.Feature => bindingScopeKey is not null
                && (string.Equals(bindingScopeKey, request.FeatureKey, StringComparison.OrdinalIgnoreCase)
                    || request.FeatureKey.StartsWith($"{bindingScopeKey}.", StringComparison.OrdinalIgnoreCase)),
            AccessControlScopeType.Resource => request.Resource is not null
                && string.Equals(bindingScopeKey, request.Resource.ScopeKey, StringComparison.OrdinalIgnoreCase),
            AccessControlScopeType.Tenant => bindingScopeKey is not null && string.Equals(
                bindingScopeKey,
                request.TenantKey,
                StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// A grant without MaxScopeType accepts a binding at any scope. With a maximum of App (rank 2),
    /// a Feature binding (rank 1) passes, while Tenant (rank 3) and Global (rank 4) bindings are
    /// filtered out.
    /// </summary>
    private static bool BindingWithinPermissionMaxScope(RoleBinding binding, AccessPermissionGrant permission)
    {
        return !permission.MaxScopeType.HasValue
               || ScopeRank(binding.ScopeType) <= ScopeRank(permission.MaxScopeType.Value);
    }

    /// <summary>
    /// Lower rank means narrower scope. Global, and any value not listed, ranks 4, the broadest.
    /// </summary>
    private static int ScopeRank(AccessControlScopeType scopeType)
    {
        return scopeType switch
        {
            AccessControlScopeType.Resource => 0,
            AccessControlScopeType.Feature => 1,
            AccessControlScopeType.App => 2,
            AccessControlScopeType.Tenant => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Returns the part before the first dot of the normalized key. For example, "billing.invoices"
    /// gives "billing", and a key with no dot is returned whole.
    /// </summary>
    private static string FeatureRoot(string featureKey)
    {
        var normalized = AccessFeatureCatalog.NormalizeFeatureKey(featureKey);
        var separator = normalized.IndexOf('.', StringComparison.Ordinal);
        return separator < 0 ? normalized : normalized[..separator];
    }

    /// <summary>
    /// Any feature risk not listed, including values below Medium, maps to Low.
    /// </summary>
    private static AccessDecisionRisk ToDecisionRisk(AccessFeatureRisk risk)
    {
        return risk switch
        {
            AccessFeatureRisk.Critical => AccessDecisionRisk.Critical,
            AccessFeatureRisk.High => AccessDecisionRisk.High,
            AccessFeatureRisk.Medium => AccessDecisionRisk.Medium,
            _ => AccessDecisionRisk.Low
        };
    }

    /// <summary>
    /// Keeps each binding with its precomputed evidence kind (direct or group, allow or deny), so
    /// the kind is worked out once per binding.
    /// </summary>
    private sealed record BindingSource(RoleBinding Binding, AccessDecisionEvidenceKind Kind);
}
