/*
 * Host-side configuration step for the job scheduler. It logs a begin and a finished message and
 * returns the same host so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;

namespace Lordaren.Apps.JobScheduler.Startup
{
    public static class ConfigureServices
    {
        #region App

        public static IHost ConfigureJobScheduler(this IHost app)
        {
            // Throws ArgumentNullException for a null host before the logger factory is resolved
            // from it.
            ArgumentNullException.ThrowIfNull(app, nameof(app));

            var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger(nameof(ConfigureJobScheduler));
            logger.LogInformation("Begin JobScheduler services configuration.");

            logger.LogInformation("Finished JobScheduler services configuration.");

            return app;
        }

        #endregion
    }
}
