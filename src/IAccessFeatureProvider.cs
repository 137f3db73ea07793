/*
 * Supplies feature descriptors and system role descriptors synchronously, without cancellation.
 */
using System.Collections.Generic;

namespace BrinoRex.AccessControl;

public interface IAccessFeatureProvider
{
    public IReadOnlyList<AccessFeatureDescriptor> GetFeatures();
    public IReadOnlyList<AccessSystemRoleDescriptor> GetSystemRoles();
}
