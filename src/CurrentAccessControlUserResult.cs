namespace BrinoRex.AccessControl;

/// <summary>
/// Current user profile, role bindings, and scoped capabilities.
/// </summary>
/// <param name="User">Current console user.</param>
/// <param name="RoleBindings">Current role bindings with hydrated role summaries.</param>
/// <param name="RoleKeys">Distinct role keys from active bindings.</param>
/// <param name="CanAccessAdminConsole">Whether the user has any read-command authorization. BrinoRex.AccessControl does not manage APIDID navigation permissions.</param>
/// <param name="CanManageAdminConsole">Whether the user has any command authorization. BrinoRex.AccessControl does not manage APIDID navigation permissions.</param>
public sealed record CurrentAccessControlUserResult(
    ConsoleUser User,
    IReadOnlyList<RoleBinding> RoleBindings,
    IReadOnlyList<string> RoleKeys,
    bool CanAccessAdminConsole,
    bool CanManageAdminConsole);
