/*
 * Registers the job scheduler's services on the host builder. These are settings bound from
 * configuration, one named HttpClient per HttpClients entry, the JWT API client, the API call
 * builder, mapper profiles from matching assemblies, and Programme as the hosted service.
 * Programme later reads both settings sections and the "backend" client, so all three must exist
 * in configuration.
 */
using GallaTor.Hosting;
using GallaTor.Mapping.Startup;
using GallaTor.Net.Http;
using GallaTor.Net.Http.Authentication.Jwt;
using GallaTor.Net.Http.Config;
using Lordaren.ApiCalls;
using Lordaren.Core.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Lordaren.Apps.JobScheduler.Startup
{
    public static class RegisterServices
    {
        public static void RegisterServicesForJobScheduler(this LoggedHostApplicationBuilder builder)
        {
            ArgumentNullException.ThrowIfNull(builder, nameof(builder));

            var loggerFactory = builder.LoggerFactory;
            var logger = loggerFactory.CreateLogger(nameof(RegisterServicesForJobScheduler));
            var environment = builder.ApplicationBuilder.Environment;
            var configuration = builder.ApplicationBuilder.Configuration;

            var services = builder.ApplicationBuilder.Services;

            logger.LogInformation("Begin registering 'JobScheduler' services");
            // Section names come from the class names, so the configuration keys must be
            // JobSchedulerSettings and SystemSettings.
            services.Configure<JobSchedulerSettings>(configuration.GetSection(nameof(JobSchedulerSettings)));
            services.Configure<SystemSettings>(configuration.GetSection(nameof(SystemSettings)));

            #region Adding HttpClients

            logger.LogInformation("JobScheduler Services : Add HTTP Message Handlers");
            // The handler is transient because the HttpClient factory builds a new handler chain
            // for each pipeline it creates.
            services.AddTransient<ProblemDetailsHttpMessageHandler>();

            logger.LogInformation("JobScheduler Services : Add list of HttpClient");
            var httpClientSection = configuration.GetSection("HttpClients");
            var httpClients = httpClientSection.Get<List<HttpClientInfo>>();
            // Each entry becomes a named client whose requests pass through
            // ProblemDetailsHttpMessageHandler.
            foreach (var httpClient in httpClients)
            {
                services.AddHttpClient(httpClient.Name)
                    .AddHttpMessageHandler<ProblemDetailsHttpMessageHandler>()
                    .ConfigureHttpClient((services, client) =>
                    {
                        var uri = new Uri(httpClient.BaseUri);
                        // GlobalPrefix is resolved as a relative URI against BaseUri. A base path
                        // /x/ with prefix api/ gives /x/api/, while /x with api/ gives /api/.
                        client.BaseAddress = new Uri(uri, httpClient.GlobalPrefix);
                        client.DefaultRequestHeaders.Add("User-Agent", httpClient.UserAgent);
                    });
            }

            #endregion              

            logger.LogInformation("JobScheduler Services : Adding JwtApiClient");
            SetupJwtApiClient.RegisterJwtApiClient(services);

            logger.LogInformation("JobScheduler Services : Adding LordarenApiCallBuilder");
            SetupLordarenApiCallBuilder.RegisterLordarenApiCalls(services);

            logger.LogInformation("JobScheduler Services : Adding Mapper Profiles");
            // Mapper profiles are searched for in assemblies whose file names match these
            // patterns.
            var resourcePaths = new string[] { "GallaTor.*.dll", "Lordaren.*.dll" };
            SetupMapper.RegisterMapper(services, loggerFactory, resourcePaths);
            
            logger.LogInformation("JobScheduler Services : Adding hosted service");
            services.AddHostedService<Programme>();
            
            logger.LogInformation("Finished registering 'JobScheduler' Services");
        }
    }
}
