/*
 * Builds one merged catalog of access features and system roles from every registered provider, so
 * lookups work on trimmed, lower-cased keys whatever the input casing. The catalog's constructor
 * pulls features and roles from all providers once, keeps the first feature per normalized key,
 * merges same-key roles by uniting their permission grants, and sorts both lists. Risk queries
 * look a feature up and report the higher of its own risk and the risk of the requested action.
 * The built-in provider supplies a fixed feature tree across several domains and six roles,
 * passing every key through the same static normalizers the catalog uses.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.AccessControl;

/// <summary>
/// Holds read-only arrays computed once in the constructor; later calls only read them, and lookups
/// scan the arrays linearly.
/// </summary>
public sealed class AccessFeatureCatalog
{
    /// <summary>
    /// The providers sequence is enumerated twice, first for features and then for roles, so each
    /// provider's GetFeatures and GetSystemRoles run once per construction. A blank feature key
    /// from any provider makes NormalizeFeatureKey throw and aborts construction.
    /// </summary>
    public AccessFeatureCatalog(IEnumerable<IAccessFeatureProvider> providers)
    {
        // Keys are normalized before grouping, so " BSS.Orders" and "bss.orders" from two
        // providers fall in one group, and the descriptor that comes first in provider order is
        // kept whole, including its actions and risk; later duplicates are dropped. Sorting by
        // domain and then key gives a stable listing order.
        Features = providers.SelectMany(provider => provider.GetFeatures())
            .Select(feature => feature with { Key = NormalizeFeatureKey(feature.Key) })
            .GroupBy(feature => NormalizeFeatureKey(feature.Key), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First() with { Key = NormalizeFeatureKey(group.Key) })
            .OrderBy(feature => feature.Domain, StringComparer.OrdinalIgnoreCase)
            .ThenBy(feature => feature.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Unlike features, roles with the same normalized key are merged rather than replaced: for
        // example, if two providers both declare "console.viewer", one granting admin.console Read
        // and the other granting admin.console Read and bss Read, the result has one role with two
        // grants, because Distinct removes equal grants after normalization.
        SystemRoles = providers.SelectMany(provider => provider.GetSystemRoles())
            .GroupBy(role => AccessControlRoles.NormalizeRoleKey(role.RoleKey), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The first role in provider order supplies the display name, scope and
                // description for the merged role; only the permissions come from every member of
                // the group.
                var role = group.First();
                return role with
                {
                    RoleKey = AccessControlRoles.NormalizeRoleKey(role.RoleKey),
                    Permissions = group
                        .SelectMany(role => role.Permissions)
                        .Select(NormalizePermission)
                        .Distinct()
                        .ToArray()
                };
            })
            .OrderBy(role => role.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Keys are unique after normalization, and the list is ordered by domain, then key, both
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<AccessFeatureDescriptor> Features { get; }

    /// <summary>
    /// One entry per normalized role key, ordered by that key.
    /// </summary>
    public IReadOnlyList<AccessSystemRoleDescriptor> SystemRoles { get; }

    /// <summary>
    /// Normalizes the input the same way stored keys were normalized, then scans for a match,
    /// returning null when none exists. A null, empty or whitespace key throws ArgumentException
    /// instead of returning null.
    /// </summary>
    public AccessFeatureDescriptor? FindFeature(string featureKey)
    {
        var normalized = NormalizeFeatureKey(featureKey);
        return Features.FirstOrDefault(feature => string.Equals(
            feature.Key,
            normalized,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The comparisons rely on the enum's numeric order, with higher values meaning higher risk.
    /// For example, a Medium feature that declares an action at High returns High, and a High
    /// feature asked about an action it does not declare returns High, because the missing action
    /// counts as Low.
    /// </summary>
    public AccessFeatureRisk GetRisk(string featureKey, AccessAction action)
    {
        var feature = FindFeature(featureKey);
        if (feature is null)
        {
            // An unknown feature key is reported as Low risk rather than treated as an error.
            return AccessFeatureRisk.Low;
        }

        // If the feature lists the same action more than once, only the first entry's risk is
        // used.
        var actionRisk = feature.Actions.FirstOrDefault(x => x.Action == action)?.Risk ?? AccessFeatureRisk.Low;
        return actionRisk > feature.Risk ? actionRisk : feature.Risk;
    }

    /// <summary>
    /// Trims only the outer whitespace and lower-cases with invariant culture, so " BSS.Orders "
    /// becomes "bss.orders" while inner spaces stay. Applying it again returns the same key, which
    /// is why keys can be safely normalized several times along the pipeline.
    /// </summary>
    public static string NormalizeFeatureKey(string featureKey)
    {
        if (String.IsNullOrWhiteSpace(featureKey))
        {
            throw new ArgumentException("Feature key is required.", nameof(featureKey));
        }

        return featureKey.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Rewrites only the role key, feature key and resource type and copies the other fields
    /// unchanged. A blank or whitespace resource type becomes null, and any other value is trimmed
    /// and lower-cased, so " Server " and "server" compare equal afterwards.
    /// </summary>
    public static AccessPermissionGrant NormalizePermission(AccessPermissionGrant permission)
    {
        return permission with
        {
            RoleKey = AccessControlRoles.NormalizeRoleKey(permission.RoleKey),
            FeatureKey = NormalizeFeatureKey(permission.FeatureKey),
            ResourceType = String.IsNullOrWhiteSpace(permission.ResourceType)
                ? null
                : permission.ResourceType.Trim().ToLowerInvariant()
        };
    }
}

/// <summary>
/// Supplies a hard-coded set of features and roles. Every key passes through the catalog's
/// normalizers at creation, so its output is already in the form the catalog stores.
/// </summary>
public sealed class BuiltinAccessFeatureProvider : IAccessFeatureProvider
{
    /// <summary>
    /// ParentKey links features into a tree: top-level entries have a null parent, most children
    /// point at their domain root, and infrastructure.services and infrastructure.terminal hang one
    /// level deeper under infrastructure.servers. Every entry here is Medium, High or Critical, so
    /// ActionRisk never raises an action and each action's risk equals its feature's risk.
    /// </summary>
    public IReadOnlyList<AccessFeatureDescriptor> GetFeatures()
    {
        return [
            Feature("admin.console", "Admin Console", "Admin", null, AccessFeatureRisk.Medium,
                AccessAction.View, AccessAction.Read, AccessAction.Manage),
            Feature("admin.access-control", "Access Control", "Admin", "admin.console", AccessFeatureRisk.Critical,
                AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage, AccessAction.Owner),

            Feature("bss", "BSS", "BSS", null, AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Manage),
            Feature("bss.orders", "BSS Orders", "BSS", "bss", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Write),
            Feature("bss.products", "BSS Products", "BSS", "bss", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Write),
            Feature("bss.emails", "BSS Emails", "BSS", "bss", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read),
            Feature("bss.sales-analysis", "BSS Sales Analysis", "BSS", "bss", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("bss.olap-analysis", "BSS OLAP Analysis", "BSS", "bss", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("bss.users", "BSS Users", "BSS", "bss", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("bss.roles", "BSS Roles", "BSS", "bss", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("bss.audit", "BSS Audit Log", "BSS", "bss", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("bss.jobs", "BSS Jobs", "BSS", "bss", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("bss.settings", "BSS Settings", "BSS", "bss", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Execute, AccessAction.Manage),
            Feature("bss.license-codes", "BSS License Codes", "BSS", "bss", AccessFeatureRisk.Critical, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("bss.system-operations", "BSS System Operations", "BSS", "bss", AccessFeatureRisk.Critical, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),

            Feature("deploycenter", "DeployCenter", "DeployCenter", null, AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Manage),
            Feature("deploycenter.projects", "DeployCenter Projects", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("deploycenter.deployments", "DeployCenter Deployments", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("deploycenter.runners", "DeployCenter Runners", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("deploycenter.triggers", "DeployCenter Triggers", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("deploycenter.templates", "DeployCenter Templates", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("deploycenter.monitors", "DeployCenter Monitors", "DeployCenter", "deploycenter", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Manage),
            Feature("deploycenter.stores", "DeployCenter Stores", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("deploycenter.settings", "DeployCenter Settings", "DeployCenter", "deploycenter", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),

            Feature("sites", "Sites", "Sites", null, AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("sites.editor", "Sites Editor", "Sites", "sites", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("sites.orders", "Sites Orders", "Sites", "sites", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("sites.forms", "Sites Forms", "Sites", "sites", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("sites.comments", "Sites Comments", "Sites", "sites", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("sites.newsletter", "Sites Newsletter", "Sites", "sites", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("sites.analytics", "Sites Analytics", "Sites", "sites", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("sites.license-codes", "Sites License Codes", "Sites", "sites", AccessFeatureRisk.Critical, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("sites.selrivia-bridge", "Sites Selrivia Bridge", "Sites", "sites", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),

            Feature("infrastructure", "Infrastructure", "Infrastructure", null, AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Manage),
            Feature("infrastructure.servers", "Infrastructure Servers", "Infrastructure", "infrastructure", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("infrastructure.gateways", "Infrastructure Gateways", "Infrastructure", "infrastructure", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Execute, AccessAction.Manage),
            Feature("infrastructure.health", "Infrastructure Health", "Infrastructure", "infrastructure", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("infrastructure.security", "Infrastructure Security", "Infrastructure", "infrastructure", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("infrastructure.services", "Infrastructure Services", "Infrastructure", "infrastructure.servers", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("infrastructure.terminal", "Infrastructure Terminal", "Infrastructure", "infrastructure.servers", AccessFeatureRisk.Critical, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("infrastructure.cloud", "Infrastructure Cloud Accounts", "Infrastructure", "infrastructure", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("infrastructure.audit", "Infrastructure Audit Log", "Infrastructure", "infrastructure", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),

            Feature("validation-evidence", "Validation Evidence", "ValidationEvidence", null, AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("payments", "Payments", "Payments", null, AccessFeatureRisk.High, AccessAction.View, AccessAction.Read),
            Feature("payments.orders", "Payment Orders", "Payments", "payments", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("payments.entitlements", "Payment Entitlements", "Payments", "payments", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read),
            Feature("service-accounts", "Service Accounts", "Service Accounts", null, AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Execute, AccessAction.Manage),
            Feature("service-accounts.connections", "Service Account Connections", "Service Accounts", "service-accounts", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("service-accounts.resources", "Service Account Resources", "Service Accounts", "service-accounts", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("service-accounts.topology", "Service Account Topology", "Service Accounts", "service-accounts", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage),
            Feature("service-accounts.audit", "Service Account Audit Log", "Service Accounts", "service-accounts", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),

            Feature("workdesk", "Workdesk", "Workdesk", null, AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read),
            Feature("workdesk.tasks", "Workdesk Tasks", "Workdesk", "workdesk", AccessFeatureRisk.Medium, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Execute),
            Feature("workdesk.admin", "Workdesk Administration", "Workdesk", "workdesk", AccessFeatureRisk.High, AccessAction.View, AccessAction.Read, AccessAction.Write, AccessAction.Manage)
        ];
    }

    /// <summary>
    /// Each grant takes the Permission defaults of Global maximum scope and no resource type.
    /// console.owner gets Owner on admin.access-control and Manage on the top-level features other
    /// than validation-evidence, while the other roles grant narrower actions. Role keys are
    /// spelled twice, once for the role and once per grant, so both must be changed together.
    /// </summary>
    public IReadOnlyList<AccessSystemRoleDescriptor> GetSystemRoles()
    {
        return [
            Role("console.owner", "Console Owner", "Global", "Full ownership of the Admin Console IAM.",
                Permission("console.owner", "admin.access-control", AccessAction.Owner),
                Permission("console.owner", "admin.console", AccessAction.Manage),
                Permission("console.owner", "bss", AccessAction.Manage),
                Permission("console.owner", "deploycenter", AccessAction.Manage),
                Permission("console.owner", "sites", AccessAction.Manage),
                Permission("console.owner", "infrastructure", AccessAction.Manage),
                Permission("console.owner", "payments", AccessAction.Manage),
                Permission("console.owner", "service-accounts", AccessAction.Manage),
                Permission("console.owner", "workdesk", AccessAction.Manage)),
            Role("console.admin", "Console Admin", "Global", "Manage Admin Console users, roles, groups, invitations, and feature access.",
                Permission("console.admin", "admin.access-control", AccessAction.Manage),
                Permission("console.admin", "admin.console", AccessAction.Manage)),
            Role("console.operator", "Console Operator", "Global", "Operate managed services without changing IAM ownership.",
                Permission("console.operator", "admin.console", AccessAction.Read),
                Permission("console.operator", "infrastructure", AccessAction.Read),
                Permission("console.operator", "infrastructure.servers", AccessAction.Read),
                Permission("console.operator", "infrastructure.health", AccessAction.Read),
                Permission("console.operator", "infrastructure.security", AccessAction.Read),
                Permission("console.operator", "infrastructure.terminal", AccessAction.Execute)),
            Role("console.viewer", "Console Viewer", "Global", "Read-only Admin Console access.",
                Permission("console.viewer", "admin.console", AccessAction.Read)),
            Role("workdesk.admin", "WorkDesk Admin", "App", "Administer WorkDesk members and app-level settings.",
                Permission("workdesk.admin", "workdesk.admin", AccessAction.Manage),
                Permission("workdesk.admin", "workdesk.tasks", AccessAction.Manage)),
            Role("workdesk.user", "WorkDesk User", "App", "Use WorkDesk.",
                Permission("workdesk.user", "workdesk.tasks", AccessAction.Write),
                Permission("workdesk.user", "workdesk.tasks", AccessAction.Execute))
        ];
    }

    /// <summary>
    /// Normalizes the key and the parent key, and removes repeated actions while keeping the order
    /// of their first appearance. Each action descriptor takes its display name from the enum
    /// member name and its risk from ActionRisk. The three string arrays are always empty, and the
    /// final argument is always true for built-in features.
    /// </summary>
    private static AccessFeatureDescriptor Feature(
        string key,
        string displayName,
        string domain,
        string? parentKey,
        AccessFeatureRisk risk,
        params AccessAction[] actions)
    {
        return new AccessFeatureDescriptor(
            AccessFeatureCatalog.NormalizeFeatureKey(key),
            displayName,
            domain,
            parentKey is null ? null : AccessFeatureCatalog.NormalizeFeatureKey(parentKey),
            actions.Distinct().Select(action => new AccessActionDescriptor(
                action,
                action.ToString(),
                ActionRisk(action, risk))).ToArray(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            risk,
            true);
    }

    /// <summary>
    /// The is-pattern binds before &amp;&amp;, so the test reads as (Manage, Owner or Execute) and
    /// feature risk at or below Low. For example, Execute on a Low feature gives Medium, Read on a
    /// Low feature stays Low, and Execute on a High feature stays High, since risk is never
    /// lowered.
    /// </summary>
    private static AccessFeatureRisk ActionRisk(AccessAction action, AccessFeatureRisk featureRisk)
    {
        return action is AccessAction.Manage or AccessAction.Owner or AccessAction.Execute && featureRisk <= AccessFeatureRisk.Low
            ? AccessFeatureRisk.Medium
            : featureRisk;
    }

    /// <summary>
    /// Normalizes the role key and every grant, so grants built elsewhere end up with the same key
    /// form as those built by Permission.
    /// </summary>
    private static AccessSystemRoleDescriptor Role(
        string roleKey,
        string displayName,
        string scope,
        string description,
        params AccessPermissionGrant[] permissions)
    {
        return new AccessSystemRoleDescriptor(
            AccessControlRoles.NormalizeRoleKey(roleKey),
            displayName,
            scope,
            description,
            permissions.Select(AccessFeatureCatalog.NormalizePermission).ToArray());
    }

    /// <summary>
    /// Builds an enabled grant with a normalized role key and feature key. It does not check that
    /// the feature exists or that it declares the action, so a grant can name an action missing
    /// from the feature's list, as console.owner's Manage on payments does.
    /// </summary>
    private static AccessPermissionGrant Permission(
        string roleKey,
        string featureKey,
        AccessAction action,
        AccessControlScopeType? maxScopeType = AccessControlScopeType.Global,
        string? resourceType = null)
    {
        return new AccessPermissionGrant(
            AccessControlRoles.NormalizeRoleKey(roleKey),
            AccessFeatureCatalog.NormalizeFeatureKey(featureKey),
            action,
            maxScopeType,
            resourceType,
            true);
    }
}
