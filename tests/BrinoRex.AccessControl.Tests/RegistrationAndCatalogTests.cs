/*
 * Tests that registration picks a store from the configured data directory, and that the feature
 * catalog merges several providers. With no directory or a blank one, the in-memory store is
 * expected. With a real directory, the JSON file store is expected, and its users, role grants and
 * seeded system roles must outlive the provider that wrote them. A second IAccessFeatureProvider
 * is used to check merging: the feature registered first keeps its descriptor, while permissions
 * for the same system role are united. Seeded system roles are then expected to be refused by the
 * custom-role calls.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.AccessControl.Tests;

public sealed class RegistrationAndCatalogTests
{
    [Fact]
    public void InMemoryStoreByDefaultAndForBlankDataDirectory()
    {
        using var plain = new TestHost();
        // A whitespace-only directory is expected to count as blank, just like no directory at
        // all.
        using var blank = new TestHost("  ");

        Assert.IsType<InMemoryAccessControlStore>(plain.Store);
        Assert.IsType<InMemoryAccessControlStore>(blank.Store);
    }

    [Fact]
    public async Task JsonStoreKeepsDataForNewServiceProviderOnSameDirectory()
    {
        // A fresh directory name per run keeps this test from reading files that another run left
        // behind.
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string userId;
        // The first host is disposed before the second one is built, so the second can only see
        // the user through files in the directory.
        using (var first = await TestHost.SeededAsync(directory))
        {
            Assert.IsType<JsonFileAccessControlStore>(first.Store);
            userId = (await first.RegisterAsync("kept@example.com", AccessControlRoles.ConsoleAdmin)).Id;
        }

        using var second = new TestHost(directory);
        var user = await second.Service.GetUserByIdAsync(userId, TestHost.None);
        Assert.Equal("kept@example.com", user?.Email);
        Assert.True(await second.Service.HasRoleAsync(userId, AccessControlRoles.ConsoleAdmin, null, null, TestHost.None));
        // The system roles seeded by the first host must come back from disk on the second host,
        // still flagged as system.
        Assert.Contains(await second.Service.ListRoleDefinitionsAsync(TestHost.None), role => role.RoleKey == AccessControlRoles.ConsoleOwner && role.IsSystem);
    }

    [Fact]
    public void CatalogMergesProvidersFirstFeatureWinsAndRolePermissionsUnite()
    {
        // ExtraProvider is registered after the library's own providers, so its duplicate
        // bss.orders must lose to the earlier one.
        using var host = new TestHost(extra: services => services.AddSingleton<IAccessFeatureProvider, ExtraProvider>());
        var catalog = host.Get<AccessFeatureCatalog>();

        // Lookup is expected to trim and ignore case, so " BSS.Orders " finds bss.orders with the
        // first provider's name and not "Shadowed Orders".
        Assert.Equal("BSS Orders", catalog.FindFeature(" BSS.Orders ")?.DisplayName);
        Assert.Null(catalog.FindFeature("missing"));
        var viewer = Assert.Single(catalog.SystemRoles, role => role.RoleKey == AccessControlRoles.ConsoleViewer);
        // The display name comes from the first provider, while the permissions checked next come
        // from both.
        Assert.Equal("Console Viewer", viewer.DisplayName);
        Assert.Contains(viewer.Permissions, x => x.FeatureKey == "admin.console" && x.Action == AccessAction.Read);
        Assert.Contains(viewer.Permissions, x => x.FeatureKey == "custom.reports" && x.Action == AccessAction.Read);

        // An action's own risk overrides the feature risk: for custom.reports, Manage declares
        // High even though the feature is Low.
        Assert.Equal(AccessFeatureRisk.High, catalog.GetRisk("custom.reports", AccessAction.Manage));
        // Read declares no risk of its own, so it falls back to the feature's Low.
        Assert.Equal(AccessFeatureRisk.Low, catalog.GetRisk("custom.reports", AccessAction.Read));
        Assert.Equal(AccessFeatureRisk.Critical, catalog.GetRisk("infrastructure.terminal", AccessAction.View));
        // An unknown feature is expected to report Low, even for the Owner action.
        Assert.Equal(AccessFeatureRisk.Low, catalog.GetRisk("missing", AccessAction.Owner));
    }

    [Fact]
    public async Task EnsureSystemRolesSeedsRolesThatCustomRoleCallsRefuse()
    {
        using var host = await TestHost.SeededAsync();
        var service = host.Service;

        var roles = await service.ListRoleDefinitionsAsync(TestHost.None);
        Assert.All(host.Get<AccessFeatureCatalog>().SystemRoles, role => Assert.Contains(roles, x => x.RoleKey == role.RoleKey && x.IsSystem));
        Assert.Contains(await service.ListRolePermissionsAsync(TestHost.None), x => x.RoleKey == AccessControlRoles.ConsoleOperator && x.FeatureKey == "infrastructure.terminal");

        // A mixed-case "Console.Admin" is still refused, because role keys are normalized before
        // the system-role check.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpsertRoleDefinitionAsync(new UpsertRoleDefinitionRequest("Console.Admin", "Mine", "Global"), TestHost.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReplaceRolePermissionsAsync(new ReplaceRolePermissionsRequest(AccessControlRoles.ConsoleAdmin, []), TestHost.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteRoleDefinitionAsync(AccessControlRoles.ConsoleAdmin, null, TestHost.None));
    }

    private sealed class ExtraProvider : IAccessFeatureProvider
    {
        public IReadOnlyList<AccessFeatureDescriptor> GetFeatures() =>
        [
            Feature("bss.orders", "Shadowed Orders", AccessFeatureRisk.Critical, AccessFeatureRisk.Critical),
            Feature("custom.reports", "Reports", AccessFeatureRisk.Low, AccessFeatureRisk.High)
        ];

        public IReadOnlyList<AccessSystemRoleDescriptor> GetSystemRoles() =>
        [
            new(AccessControlRoles.ConsoleViewer, "Other Viewer", "Global", "Adds reports.",
                [new AccessPermissionGrant(AccessControlRoles.ConsoleViewer, "custom.reports", AccessAction.Read, null, null!, true)])
        ];

        private static AccessFeatureDescriptor Feature(string key, string name, AccessFeatureRisk risk, AccessFeatureRisk manageRisk)
            => new(key, name, "Custom", null,
                [new AccessActionDescriptor(AccessAction.Read, "Read"), new AccessActionDescriptor(AccessAction.Manage, "Manage", manageRisk)],
                [], [], [], risk, false);
    }
}
