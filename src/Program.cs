/*
 * Builds the scheduler host with its Serilog setup at Debug, registers its services, configures
 * the app, and runs until shutdown.
 */
using GallaTor.Hosting;
using Lordaren.Apps.JobScheduler.Startup;
using Microsoft.Extensions.Hosting;
using Serilog.Events;

var builder = new LoggedHostApplicationBuilder(args, configuration => configuration.SerilogConfigureForJobScheduler(LogEventLevel.Debug));
builder.RegisterServicesForJobScheduler();
var app = builder.ApplicationBuilder.Build();
app.ConfigureJobScheduler();
await app.RunAsync();
