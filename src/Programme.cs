/*
 * Runs as a hosted background service that logs in to the backend API and then keeps polling. Each
 * pass fetches the active job schedules and queues a job for each schedule whose cron expression
 * has come due. ExecuteAsync wraps a retry loop around LoginAsync and an inner polling loop.
 * UpdateSchedulesAsync supplies the schedules and ProcessScheduleAsync decides for each one. Every
 * API call uses a JwtApiClient resolved from the container, set to the named client "backend",
 * with requests built by the shared call builder.
 */
using GallaTor.Domain.Authentication.DTOs;
using GallaTor.Extensions;
using GallaTor.Mapping;
using GallaTor.Net.Http;
using GallaTor.Net.Http.Authentication.Jwt;
using Lordaren.Apps.JobScheduler.Startup;
using Lordaren.ApiCalls;
using Lordaren.Core.Security;
using Lordaren.InfraElevage.Process.DTOs;
using Lordaren.InfraElevage.Process.Entities;
using Lordaren.InfraElevage.Process.StrongIds;
using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lordaren.Apps.JobScheduler
{
    internal sealed class Programme : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        private readonly JobSchedulerSettings _jobSchedulerSettings;

        private readonly LordarenApiCallBuilder _apiCallBuilder;

        public Programme(IServiceProvider serviceProvider, IMapper mapper)
        {
            _serviceProvider = serviceProvider;
            _mapper = mapper;

            var jobSchedulerSettings = serviceProvider.GetService<IOptions<JobSchedulerSettings>>();
            _jobSchedulerSettings = jobSchedulerSettings.Value;

            // Sets the culture for the current execution context, which culture-sensitive
            // formatting such as the "G" date pattern in log messages then uses.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");

            _apiCallBuilder = _serviceProvider.GetRequiredService<LordarenApiCallBuilder>();

            var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
            _logger = loggerFactory.CreateLogger<Programme>();
        }

        #region Overrides - BackgroundService

        /// <summary>
        /// Each pass of the outer loop makes one login attempt. On success, the inner loop runs
        /// until cancellation or an exception. Every pass, successful or not, ends with the
        /// configured pause before the next login.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            do
            {
                // Details of a failed login arrive through this callback. A false result skips the
                // inner loop and goes straight to the pause.
                var logged = await LoginAsync(onError: apiError =>
                {
                    var problem = apiError.Problem;
                    _logger.LogError("Echec {Status} suite à l'appel {instance}\nTitre : {Title}\n{Details}",
                        problem.Status, problem.Instance,
                        problem.Title, apiError.DetailledMessage);
                });
                if (logged)
                {
                    try
                    {
                        _logger.LogInformation("Entrée dans la boucle de traitement des programmations de jobs à {time}",
                            DateTimeOffset.Now.ToLocalTime().ToCustomString("G"));

                        while (!stoppingToken.IsCancellationRequested)
                        {
                            var schedules = await UpdateSchedulesAsync(stoppingToken);
                            // An empty result restarts the loop without a busy spin, because
                            // UpdateSchedulesAsync waits before each fetch.
                            if (!schedules.Any())
                            {
                                _logger.LogWarning("Aucune programmation active de jobs n'a été récupérée");
                                continue;
                            }

                            _logger.LogDebug("{Count} programmations de jobs ont été récupérées",
                                schedules.Count());
                            // Schedules are handled one after another, so an exception from any of
                            // them leaves the inner loop and skips the rest.
                            foreach (var schedule in schedules)
                            {
                                await ProcessScheduleAsync(schedule);
                            }
                        }
                    }
                    catch (GallaTor.Net.Http.Exceptions.ProblemDetailsException ex)
                    {
                        // Every catch here ends the polling loop. Control falls through to the
                        // pause and then a fresh login.
                        _logger.LogError("Echec {Status} suite à l'appel {instance}\nTitre : {Title}\n{Details}",
                            ex.Details.Status, ex.Details.Instance,
                            ex.Details.Title, ex.ToDetailledMessage());
                    }
                    catch (System.Net.Http.HttpRequestException ex)
                    {
                        _logger.LogWarning("Un appel vers l'API a échoué : {Message}", ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogCritical(ex, "Une erreur inattendue s'est produite : {Message}", ex.Message);
                    }
                }
                _logger.LogInformation("Attente de {nbSec} secondes avant une nouvelle tentative de reconnexion et la poursuite de la boucle de traitement des programmations de jobs.",
                    _jobSchedulerSettings.NbSecondsDelayAfterException);
                // For example, a setting of 30 waits 30000 ms. Cancelling stoppingToken ends the
                // wait early.
                await Task.Delay(_jobSchedulerSettings.NbSecondsDelayAfterException * 1000, stoppingToken);

            } while (!stoppingToken.IsCancellationRequested);
        }

        #endregion

        #region Private members

        /// <summary>
        /// Queues at most one job per call. It reads the job type's context, stops if a job of that
        /// type is pending, and creates a job only if the cron expression has had an occurrence
        /// between the last created job and now.
        /// </summary>
        private async Task ProcessScheduleAsync(JobSchedule schedule)
        {
            var apiClient = NewJwtApiClient();
            // While this scope is open, every log event carries the schedule id in the Entete1
            // property, which the console template prints before the message. The scope ends when
            // the method exits.
            using var scheduleLogContext = LogContext.PushProperty("Entete1", $"[Schedule={schedule.Id.JsId}] ");

            var jobTypeCall = _apiCallBuilder.Process.JobTypes.GetInfoById(schedule.JobTypeId);
            var responseJT = await apiClient.RequestSingleAsync(jobTypeCall);
            var info = _mapper.Map<JobTypeInfo>(responseJT.Data);
            if (info == null)
            {
                _logger.LogWarning("Aucune information de contexte n'a été trouvée pour le type de job {JtId}", schedule.JobTypeId.JtId);
                return;
            }
            // While a job of this type is queued or running, this schedule creates no new one.
            if (info.IsJobPending)
            {
                _logger.LogInformation("Arrêt d'évaluation de la programmation pour le type de job '{JtId}' car des jobs de même type sont déjà programmés ou en cours d'exécution",
                    schedule.JobTypeId.JtId);
                return;
            }

            // Fixed fallback start for job types that have never had a job. Their first matching
            // occurrence after it normally lies in the past, so a job is created at once.
            var cronFrom = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            if (info.LastCreatedJobDate != null)
            {
                cronFrom = info.LastCreatedJobDate.Value;
            }

            _logger.LogDebug("Evalution de l'instruction Cron '{Cron}' à partir du {cronFrom}",
                schedule.Cron, cronFrom.ToCustomString("G"));
            // IncludeSeconds expects six fields with seconds first. A parse failure leaves
            // cronExpr null, which the next check reports.
            CronExpression.TryParse(schedule.Cron, CronFormat.IncludeSeconds, out var cronExpr);
            if (cronExpr == null)
            {
                _logger.LogError("L'instruction Cron '{Cron}' n'est pas valide et ne peut pas être évaluée",
                    schedule.Cron);
                return;
            }
            // Example: with "0 0 * * * *" (hourly) and a last job created at 10:15, the next
            // occurrence is 11:00 local time. At 10:50 the method only logs it; at 11:05 it
            // creates a job.
            var nextOccurrence = cronExpr.GetNextOccurrence(cronFrom, TimeZoneInfo.Local);
            // A null occurrence (no further match) queues nothing.
            if (nextOccurrence == null || nextOccurrence > DateTimeOffset.Now)
            {
                _logger.LogInformation("Prochaine occurence : {nextProg}", nextOccurrence?.ToCustomString("G"));
                return;
            }

            // The schedule's log level is sent as its integer value, along with its options and
            // mail flags.
            var nextJob = new JobRequest(schedule.JobTypeId.JtId, (int)schedule.LogLevel,
                schedule.Options, schedule.MailIfSuccess, schedule.MailIfFailure);
            var createJobCall = _apiCallBuilder.Process.Jobs.Create(nextJob);
            var responseC = await apiClient.RequestSingleAsync(createJobCall);
            var job = _mapper.Map<Job>(responseC.Data);
            if (job == null)
            {
                _logger.LogWarning("La création d'un nouveau job n'a produit aucun job");
                return;
            }
            _logger.LogInformation("Mise en attente d'un nouveau job de type '{JtId}' : {JId}",
                    job.JobTypeId.JtId, job.Id.JId);
        }

        /// <summary>
        /// Resolves a client from the container and points it at the named HttpClient "backend", so
        /// that name must appear in the HttpClients configuration section.
        /// </summary>
        private JwtApiClient NewJwtApiClient()
        {
            var apiClient = _serviceProvider.GetRequiredService<JwtApiClient>();
            apiClient.HttpClientName = "backend";

            return apiClient;
        }

        private async Task<bool> LoginAsync(Action<ApiError> onError)
        {
            // SystemSettings is bound in RegisterServices and supplies the system user's login and
            // password.
            var systemSettings = _serviceProvider.GetService<IOptions<SystemSettings>>()!.Value;
            var apiClient = NewJwtApiClient();

            var request = new LoginRequest("JSCHEDULER", systemSettings.SysUserLogin, systemSettings.SysUserPassword);
            return await apiClient.LogInAsync(_apiCallBuilder.Auth.Login(request), onError);
        }

        /// <summary>
        /// The wait comes before the fetch, so it also sets the polling period. Schedules are then
        /// fetched with GetAll(true) and each item is mapped to a JobSchedule in response order.
        /// </summary>
        private async Task<IEnumerable<JobSchedule>> UpdateSchedulesAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(_jobSchedulerSettings.NbSecondsBeforeUpdateSchedules * 1000, cancellationToken);

            _logger.LogInformation(">>> Actualisation des programmations après un temps d'attente de {NbSecondsBeforeUpdateSchedules} secondes <<<",
                _jobSchedulerSettings.NbSecondsBeforeUpdateSchedules);

            var apiClient = NewJwtApiClient();
            var callJobSchedule = _apiCallBuilder.Process.JobSchedules.GetAll(true);
            var responseJS = await apiClient.RequestManyAsync(callJobSchedule);

            var list = new List<JobSchedule>();
            if (responseJS.Data.Count == 0) return list;

            foreach (var itemJS in responseJS.Data)
            {
                list.Add(_mapper.Map<JobSchedule>(itemJS));
            }

            return list;
        }

        #endregion
    }
}
