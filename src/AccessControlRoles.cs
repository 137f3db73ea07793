/*
 * Defines the well-known role keys and case-insensitive sets that group them, and normalizes keys
 * by trimming and lowercasing so comparisons ignore case and surrounding spaces. Each predicate
 * method normalizes its input first, so a null, empty or whitespace key throws instead of
 * returning false.
 */
using System.Linq;

namespace BrinoRex.AccessControl;

/// <summary>
/// Well-known global access-control role keys.
/// </summary>
public static class AccessControlRoles
{
    public const string ConsoleOwner = "console.owner";
    public const string ConsoleAdmin = "console.admin";
    public const string ConsoleOperator = "console.operator";
    public const string ConsoleViewer = "console.viewer";

    public const string WorkdeskAdmin = "workdesk.admin";
    public const string WorkdeskUser = "workdesk.user";

    public static readonly IReadOnlySet<string> ConsoleAccessRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ConsoleOwner,
        ConsoleAdmin,
        ConsoleOperator,
        ConsoleViewer
    };

    public static readonly IReadOnlySet<string> ConsoleManagementRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ConsoleOwner,
        ConsoleAdmin
    };

    /// <summary>
    /// Holds the two console management keys plus further role names; membership ignores case.
    /// </summary>
    public static readonly IReadOnlySet<string> BootstrapAdminRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ConsoleOwner,
        ConsoleAdmin,
        "admin",
        "brinorex-admin",
        "brinorex-admin-bootstrap",
        "brinorex-console-access",
        "realm-admin",
        "manage-realm",
        "manage-users",
        "manage-clients",
        "manage-identity-providers",
        "manage-authorization"
    };

    /// <summary>
    /// Example: " Console.Admin " becomes "console.admin". Blank input throws ArgumentException
    /// rather than yielding an empty key.
    /// </summary>
    public static string NormalizeRoleKey(string roleKey)
    {
        if (string.IsNullOrWhiteSpace(roleKey))
            throw new ArgumentException("Role key is required.", nameof(roleKey));

        return roleKey.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Unlike NormalizeRoleKey, blank input gives null instead of throwing, so an absent scope is a
    /// normal value.
    /// </summary>
    public static string? NormalizeOptionalScopeKey(string? scopeKey)
    {
        return string.IsNullOrWhiteSpace(scopeKey)
            ? null
            : scopeKey.Trim().ToLowerInvariant();
    }

    public static bool IsConsoleAdminRole(string roleKey)
    {
        // Ordinal equality is enough after normalization; it matches the same two keys as
        // ConsoleManagementRoles.
        string normalized = NormalizeRoleKey(roleKey);
        return string.Equals(normalized, ConsoleOwner, StringComparison.Ordinal)
            || string.Equals(normalized, ConsoleAdmin, StringComparison.Ordinal);
    }

    public static bool IsConsoleAccessRole(string roleKey)
        => ConsoleAccessRoles.Contains(NormalizeRoleKey(roleKey));

    public static bool IsConsoleManagementRole(string roleKey)
        => ConsoleManagementRoles.Contains(NormalizeRoleKey(roleKey));
}
