/*
 * Declares authorization: AuthorizeAsync answers one permission request with a decision, and
 * GetEffectivePermissionsAsync lists what a principal holds.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.AccessControl;

public interface IAccessDecisionService
{
    public Task<AccessDecision> AuthorizeAsync(AccessPermissionRequest request, CancellationToken cancellationToken);
    public Task<IReadOnlyList<EffectivePermission>> GetEffectivePermissionsAsync(AccessPrincipal principal, CancellationToken cancellationToken);
}
