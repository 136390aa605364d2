/*
 * Sets up Serilog for the job scheduler. Events are enriched from LogContext and written both to
 * the console and to an OpenTelemetry endpoint, each at the given minimum level.
 */
using Serilog;
using Serilog.Events;
using GallaTor.Logging.Serilog;
using Microsoft.AspNetCore.Diagnostics;

namespace Lordaren.Apps.JobScheduler.Startup
{
    public static class RegisterSerilog
    {
        public static void SerilogConfigureForJobScheduler(this LoggerConfiguration loggerConfiguration,
            LogEventLevel minLevel)
        {
            // FromLogContext supplies the Entete1 property that Programme pushes per schedule. The
            // lj format prints strings without quotes and structured values as JSON.
            loggerConfiguration.Enrich.FromLogContext()
            .Filter.ExcludeLoggerOfType<ExceptionHandlerMiddleware>()
            .WriteTo.Console(
                restrictedToMinimumLevel: minLevel,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3}] {Entete1}{Message:lj}{NewLine}{Exception}")
            .WriteTo.OpenTelemetry(endpoint: "http://localhost:4317", restrictedToMinimumLevel: minLevel);
        }
    }
}
