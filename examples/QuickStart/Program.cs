using BrinoRex.AccessControl;
using Microsoft.Extensions.DependencyInjection;

// With a data directory as the first argument the JSON file store is used; without one, memory.
var services = new ServiceCollection();
services.AddBrinoRexAccessControl(args.Length > 0 ? options => options.DataDirectory = args[0] : null);
using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
var accessControl = scope.ServiceProvider.GetRequiredService<AccessControlService>();
var facade = scope.ServiceProvider.GetRequiredService<IAccessControlService>();
var decisions = scope.ServiceProvider.GetRequiredService<IAccessDecisionService>();
var ct = CancellationToken.None;

await accessControl.EnsureSystemRolesAsync(ct);
var owner = await accessControl.RegisterLocalUserAsync(new RegisterLocalUserRequest(
    UserId: "",
    Email: "owner@example.com",
    DisplayName: "Console Owner",
    Username: "console.owner",
    AccessControlUserStatus.Active,
    PreferredCulture: "en-US",
    TimeZoneId: "UTC",
    RoleGrants: [new InvitationRoleGrant(AccessControlRoles.ConsoleOwner, AccessControlScopeType.Global, ScopeKey: null!)]), ct);

// The application authenticated the owner its own way and keeps the session it makes.
var ownerSession = new ConsoleSession(Guid.NewGuid().ToString("N"), owner.Id, DateTimeOffset.UtcNow.AddHours(1));
try
{
    await facade.CreateUserAsync(ownerSession, new CreateConsoleUserRequest(
        "operator", "operator-password", Email: "operator@example.com", InitialRoleKey: AccessControlRoles.ConsoleOperator));
}
catch (AccessControlDuplicateException)
{
    Console.WriteLine("operator exists from an earlier run");
}

var operatorSession = await facade.LoginAsync(new ConsoleLoginRequest("operator", "operator-password"));
var current = await facade.GetCurrentUserAsync(operatorSession);
Console.WriteLine($"{current.User.Username}: roles [{string.Join(", ", current.RoleKeys)}], access {current.CanAccessAdminConsole}, manage {current.CanManageAdminConsole}");
var terminal = await facade.AuthorizeAsync(new SessionAccessProvider(operatorSession), "Execute", "infrastructure.terminal");
Console.WriteLine($"AuthorizeAsync Execute infrastructure.terminal: allowed {terminal.Allowed}, risk {terminal.Risk}");

var request = new AccessPermissionRequest(current.User.Id, "infrastructure.terminal", AccessAction.Execute);
Print("before deny", await decisions.AuthorizeAsync(request, ct));
var group = await accessControl.CreateGroupAsync(new CreateGroupRequest("Terminal blocked", ActorUserId: owner.Id), ct);
await accessControl.AddUserToGroupAsync(current.User.Id, group.Id, ct);
await accessControl.GrantRoleAsync(new GrantRoleRequest(
    AccessControlPrincipalType.Group, group.Id, AccessControlRoles.ConsoleOperator, CreatedByUserId: owner.Id, Effect: AccessBindingEffect.Deny), ct);
Print("after deny", await decisions.AuthorizeAsync(request, ct));

static void Print(string label, AccessDecision decision)
    => Console.WriteLine($"{label}: allowed {decision.Allowed}{(decision.DenialReason is null ? "" : $" ({decision.DenialReason})")}");

/// <summary>Hands the logged-in session's user to AuthorizeAsync as its access context.</summary>
sealed class SessionAccessProvider(ConsoleSession session) : IAccessProvider
{
    public Task<AccessContext?> GetAccessContextAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<AccessContext?>(new AccessContext(session.UserId));
}
