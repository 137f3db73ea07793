/*
 * Tests the static role-key rules. Keys are trimmed and lowercased; a blank role key throws, but a
 * blank optional scope key becomes null. Console roles are classified into admin, access and
 * management groups. Workdesk role names are mapped to access-control keys and back again.
 */
namespace BrinoRex.AccessControl.Tests;

public sealed class RoleRulesTests
{
    [Fact]
    public void AccessControlRolesNormalizeAndClassifyKeys()
    {
        Assert.Equal("console.admin", AccessControlRoles.NormalizeRoleKey("  Console.Admin "));
        Assert.Throws<ArgumentException>(() => AccessControlRoles.NormalizeRoleKey(" "));
        Assert.Null(AccessControlRoles.NormalizeOptionalScopeKey("  "));
        Assert.Equal("bss", AccessControlRoles.NormalizeOptionalScopeKey(" BSS "));

        // Classification normalizes its input first; owner counts as an admin role, but operator
        // does not.
        Assert.True(AccessControlRoles.IsConsoleAdminRole(" CONSOLE.OWNER "));
        Assert.False(AccessControlRoles.IsConsoleAdminRole(AccessControlRoles.ConsoleOperator));
        Assert.True(AccessControlRoles.IsConsoleAccessRole(" console.viewer "));
        Assert.False(AccessControlRoles.IsConsoleAccessRole(AccessControlRoles.WorkdeskAdmin));
        Assert.True(AccessControlRoles.IsConsoleManagementRole("Console.Admin"));
        Assert.False(AccessControlRoles.IsConsoleManagementRole(AccessControlRoles.ConsoleOperator));
        Assert.Contains("Manage-Realm", AccessControlRoles.BootstrapAdminRoles);
    }

    [Fact]
    public void WorkdeskRoleProjectionMapsBothWays()
    {
        Assert.Equal(AccessControlRoles.WorkdeskAdmin, WorkdeskRoleProjection.ToAccessControlRoleKey("admin"));
        Assert.Equal(AccessControlRoles.WorkdeskUser, WorkdeskRoleProjection.ToAccessControlRoleKey("USER"));
        // The whole name is lowercased and the first colon becomes a dot.
        Assert.Equal("workdesk.reports", WorkdeskRoleProjection.ToAccessControlRoleKey("Workdesk:Reports"));
        // Only the first colon is replaced: "a:b:c" becomes "a.b:c".
        Assert.Equal("a.b:c", WorkdeskRoleProjection.ToAccessControlRoleKey("a:b:c"));
        // With an empty prefix before the colon, "workdesk." is put in front and the rest, ":x",
        // is kept as it is.
        Assert.Equal("workdesk.:x", WorkdeskRoleProjection.ToAccessControlRoleKey(":x"));
        // A bare name is trimmed, lowercased and given the workdesk. prefix; a name that already
        // has a dot passes through unchanged.
        Assert.Equal("workdesk.editor", WorkdeskRoleProjection.ToAccessControlRoleKey(" Editor "));
        Assert.Equal("bss.orders", WorkdeskRoleProjection.ToAccessControlRoleKey("bss.orders"));

        // The blank entry is dropped, and "user" and "workdesk.user" both map to workdesk.user,
        // which appears only once.
        Assert.Equal([AccessControlRoles.WorkdeskAdmin, AccessControlRoles.WorkdeskUser], WorkdeskRoleProjection.ToAccessControlRoleKeys(["Admin", "user", " ", "workdesk.user"]));
        // bss.orders is dropped and " Workdesk.Admin " becomes "Admin". The expected list also
        // holds "User", though no user key was passed in, and puts "workdesk:reports" last.
        Assert.Equal(["Admin", "User", "workdesk:reports"], WorkdeskRoleProjection.ToLegacyWorkdeskRoleNames(["bss.orders", "workdesk.reports", " Workdesk.Admin "]));
        Assert.Equal(["User"], WorkdeskRoleProjection.ToLegacyWorkdeskRoleNames([AccessControlRoles.WorkdeskUser]));
    }
}
