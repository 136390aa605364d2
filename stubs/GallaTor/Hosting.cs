// Stand-in of GallaTor.Hosting: a host builder whose Serilog logger is usable before Build.
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using System;

namespace GallaTor.Hosting
{
    /// <summary>
    /// Marker of the classes bound from the application's settings.
    /// </summary>
    public interface IApplicationSettings
    {
    }

    /// <summary>
    /// Wraps a <see cref="HostApplicationBuilder"/> whose logging goes through the Serilog
    /// configuration given to the constructor, as <see cref="LoggerFactory"/> does.
    /// </summary>
    public class LoggedHostApplicationBuilder
    {
        public LoggedHostApplicationBuilder(string[] args, Action<LoggerConfiguration> configureLogger)
        {
            var loggerConfiguration = new LoggerConfiguration().MinimumLevel.Verbose()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System", LogEventLevel.Warning);
            configureLogger(loggerConfiguration);
            var logger = loggerConfiguration.CreateLogger();

            ApplicationBuilder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
            });
            ApplicationBuilder.Services.AddSerilog(logger, dispose: true);
            LoggerFactory = new SerilogLoggerFactory(logger);
        }

        public HostApplicationBuilder ApplicationBuilder { get; }

        public ILoggerFactory LoggerFactory { get; }
    }
}
