/*
 * Gives both kinds of application builder a call that confirms the user table and then the
 * password reset token table. Each table is handled by its own processor, built from the given
 * connection string and the optional logger.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CysaRio.Helpers.PortalLogic.Builders;

namespace CysaRio.Helpers.PortalLogic;

public static class WebApplicationExtension
{
    public static void ConfirmPortalLocgicDb(this IApplicationBuilder builder, string connectionString, ILogger? logger = null)
    {
        new AppUserTableProcessor(connectionString, logger).ConfirmTable();
        new BuildPasswordResetTokenProcessor(connectionString, logger).ConfirmTable();
    }

    public static void ConfirmPortalLocgicDb(this IHostApplicationBuilder builder, string connectionString, ILogger? logger = null)
    {
        new AppUserTableProcessor(connectionString, logger).ConfirmTable();
        new BuildPasswordResetTokenProcessor(connectionString, logger).ConfirmTable();
    }
}
