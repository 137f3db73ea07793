/*
 * Translates Workdesk role names into access-control role keys and back. The two legacy names map
 * to workdesk.admin and workdesk.user, a name containing a colon becomes a dotted key, and any
 * other name gains a "workdesk." prefix unless it already holds a dot. In the list forms, Admin
 * also implies User in both directions.
 */
using System.Linq;

namespace BrinoRex.AccessControl;

/// <summary>
/// Maps the lightweight Workdesk role_name strings onto canonical access-control role keys.
/// </summary>
public static class WorkdeskRoleProjection
{
    public const string LegacyAdmin = "Admin";
    public const string LegacyUser = "User";

    public static string ToAccessControlRoleKey(string workdeskRoleName)
    {
        if (string.Equals(workdeskRoleName, LegacyAdmin, StringComparison.OrdinalIgnoreCase))
            return AccessControlRoles.WorkdeskAdmin;
        if (string.Equals(workdeskRoleName, LegacyUser, StringComparison.OrdinalIgnoreCase))
            return AccessControlRoles.WorkdeskUser;

        // Example: "Billing:Approver" normalizes to "billing:approver" and returns
        // "billing.approver". Only the first colon is replaced, and a leading colon gives index 0,
        // which skips this branch.
        string normalized = AccessControlRoles.NormalizeRoleKey(workdeskRoleName);
        int separatorIndex = normalized.IndexOf(':', StringComparison.Ordinal);
        if (separatorIndex > 0)
        {
            string prefix = normalized[..separatorIndex];
            string suffix = normalized[(separatorIndex + 1)..];
            return prefix + "." + suffix;
        }

        return normalized.Contains('.', StringComparison.Ordinal)
            ? normalized
            : "workdesk." + normalized;
    }

    public static IReadOnlyList<string> ToAccessControlRoleKeys(IEnumerable<string> workdeskRoleNames)
    {
        // Blank names are dropped first, so they never reach the throw in NormalizeRoleKey. Keys
        // are then deduplicated ignoring case and sorted ordinally.
        return workdeskRoleNames
            .Where(static role => !string.IsNullOrWhiteSpace(role))
            .SelectMany(ToAccessControlRoleKeysCore)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Legacy Admin expands to both the admin and user keys; every other name yields one key.
    /// </summary>
    private static IEnumerable<string> ToAccessControlRoleKeysCore(string workdeskRoleName)
    {
        if (string.Equals(workdeskRoleName, LegacyAdmin, StringComparison.OrdinalIgnoreCase))
        {
            yield return AccessControlRoles.WorkdeskAdmin;
            yield return AccessControlRoles.WorkdeskUser;
            yield break;
        }

        yield return ToAccessControlRoleKey(workdeskRoleName);
    }

    public static IReadOnlyList<string> ToLegacyWorkdeskRoleNames(IEnumerable<string> roleKeys)
    {
        var legacyRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string roleKey in roleKeys)
        {
            // This normalization throws on a blank key, unlike the forward list method, which
            // filters blanks out.
            string normalized = AccessControlRoles.NormalizeRoleKey(roleKey);
            if (string.Equals(normalized, AccessControlRoles.WorkdeskAdmin, StringComparison.Ordinal))
            {
                legacyRoles.Add(LegacyAdmin);
                legacyRoles.Add(LegacyUser);
                continue;
            }

            if (string.Equals(normalized, AccessControlRoles.WorkdeskUser, StringComparison.Ordinal))
            {
                legacyRoles.Add(LegacyUser);
                continue;
            }

            // Other workdesk keys return in colon form, e.g. workdesk.reports becomes
            // workdesk:reports. Keys without the workdesk prefix are left out of the result.
            if (normalized.StartsWith("workdesk.", StringComparison.Ordinal))
                legacyRoles.Add("workdesk:" + normalized["workdesk.".Length..]);
        }

        return legacyRoles.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
