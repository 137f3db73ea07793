using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.AccessControl;

/// <summary>Microsoft DI registration helpers for the BrinoRex access-control module.</summary>
public static class AccessControlServiceCollectionExtensions
{
    /// <summary>
    /// Registers access-control services. When no storage options are specified, uses an
    /// ephemeral in-memory store registered as a singleton (lifetime matches the service provider,
    /// typically the whole process in a single-user desktop app). For persistent storage, pass
    /// <paramref name="configure"/> with a <see cref="AccessControlStorageOptions.DataDirectory"/>
    /// value to use the built-in JSON file store.
    /// </summary>
    public static IServiceCollection AddBrinoRexAccessControl(
        this IServiceCollection services,
        Action<AccessControlStorageOptions>? configure = null)
    {
        if (configure is null)
        {
            // In-memory: data is not shared across service-provider instances or process restarts.
            // Use TryAddSingleton so a caller can pre-register its own IAccessControlStore first.
            services.TryAddSingleton<IAccessControlStore, InMemoryAccessControlStore>();
        }
        else
        {
            // The options object is built once at registration time, so later changes to it are
            // never seen by the store factory.
            var options = new AccessControlStorageOptions();
            configure(options);
            // A blank or whitespace DataDirectory falls back to the in-memory store rather than
            // failing; TryAdd keeps any store registered earlier.
            services.TryAddSingleton<IAccessControlStore>(_ =>
                !string.IsNullOrWhiteSpace(options.DataDirectory)
                    ? new JsonFileAccessControlStore(options.DataDirectory)
                    : new InMemoryAccessControlStore());
        }

        // TryAddEnumerable skips only an identical provider/implementation pair, so other
        // IAccessFeatureProvider registrations still add to the catalog.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAccessFeatureProvider, BuiltinAccessFeatureProvider>());
        services.TryAddScoped<AccessFeatureCatalog>();
        services.TryAddScoped<AccessControlService>();
        services.TryAddScoped<IAccessControlService>(provider => provider.GetRequiredService<AccessControlService>());
        services.TryAddScoped<IExternalIdentityService>(provider => provider.GetRequiredService<AccessControlService>());
        services.TryAddScoped<IAccessDecisionService, AccessDecisionService>();

        return services;
    }
}
