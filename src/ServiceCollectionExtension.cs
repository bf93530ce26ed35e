/*
 * Registers the portal logic with the dependency injection container: options bound from the given
 * configuration section, a profile provider built from the connection string, and the persistence,
 * service and cache types. Every registration is transient, so each resolution gets a new
 * instance.
 */
using CysaRio.Helpers.Data;
using CysaRio.Helpers.PortalLogic.Options;
using CysaRio.Helpers.PortalLogic.Persistence;
using CysaRio.Helpers.PortalLogic.Providers;
using CysaRio.Helpers.PortalLogic.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CysaRio.Helpers.PortalLogic;

public static class ServiceCollectionExtension
{
    public static void AddPortalLogic(this IServiceCollection services, string connectionString, IConfiguration namedConfigurationSection)
    {
        services.Configure<PortalLogicOptions>(namedConfigurationSection);

        // A factory lambda is used because the connection string is a plain string the container
        // cannot supply, so it is captured here and passed to each new provider.
        services.AddTransient<IUserProfileProvider>(_ => new UserProfileProvider(connectionString));

        services.AddTransient<IUserProfilePersistence, UserProfilePersistence>();
        services.AddTransient<IUserProfileService, UserProfileService>();
        services.AddTransient<ICacheProvider,NullCacheProvider>();

    }
}
