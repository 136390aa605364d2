using GallaTor.Hosting;
using Lordaren.Apps.JobScheduler.Startup;
using Lordaren.Stubs.Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Serilog.Events;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Lordaren.Apps.JobScheduler.Tests
{
    /// <summary>
    /// Each test runs the scheduler, built as Program.cs builds it, against the backend stand-in
    /// started in-process, and reads the stand-in's store and the console.
    /// </summary>
    public sealed class ProgrammeTests : IAsyncLifetime
    {
        private readonly Store _store = Store.Load();
        private readonly StringWriter _console = new();
        /// <summary>
        /// Host threads log concurrently, so writes go through a synchronized wrapper, and Output
        /// locks that same wrapper before it reads the buffer.
        /// </summary>
        private readonly TextWriter _syncConsole;
        /// <summary>
        /// The original writer is captured at construction so DisposeAsync can put it back.
        /// </summary>
        private readonly TextWriter _previousConsole = Console.Out;
        private WebApplication? _backend;
        private IHost? _scheduler;

        public ProgrammeTests()
        {
            _syncConsole = TextWriter.Synchronized(_console);
        }

        [Fact]
        public async Task DueScheduleQueuesOneJobAndEachOtherBranchLogsItsLine()
        {
            _store.Schedules.Insert(4, new Schedule(7, "BILAN_ANNUEL", "0 0 0 30 2 *", 2, null, false, false, true));
            await StartAsync();
            await UntilAsync(output => output.Contains("[Schedule=5] Aucune information de contexte"));

            lock (_store)
            {
                // The seed holds 2 jobs, as the refused sign-in test shows, so a count of 3 means
                // exactly one job was queued.
                Assert.Equal(3, _store.Jobs.Count);
                var job = Assert.Single(_store.Jobs, job => job.JobTypeId == "IMPORT_ANIMAUX");
                // Checks that the values posted for the job reached the store unchanged.
                Assert.Equal((2, "{\"source\":\"ftp\"}", false, true),
                    (job.LogLevel, job.Options, job.MailIfSuccess, job.MailIfFailure));
            }
            var output = Output;
            Assert.Contains("[Schedule=1] Mise en attente d'un nouveau job de type 'IMPORT_ANIMAUX' : 3", output);
            Assert.Contains("[Schedule=2] Arrêt d'évaluation de la programmation pour le type de job 'CALCUL_STOCKS'", output);
            // Only the prefix is matched, because the year varies.
            Assert.Contains("[Schedule=3] Prochaine occurence : 01/01/", output);
            Assert.Contains("[Schedule=4] L'instruction Cron '*/5 * * * *' n'est pas valide", output);
            Assert.Contains("6 programmations de jobs ont été récupérées", output);
            Assert.DoesNotContain("[Schedule=6]", output);
        }

        [Fact]
        public async Task RefusedSignInIsLoggedAndTriedAgainAfterTheDelay()
        {
            await StartAsync("--SystemSettings:SysUserPassword=faux");
            // A second failure proves the sign-in was tried again after the delay.
            await UntilAsync(output => Count(output, "Echec 401 suite à l'appel /api/auth/login") >= 2);

            Assert.Contains("Attente de 1 secondes avant une nouvelle tentative de reconnexion", Output);
            Assert.DoesNotContain("Actualisation des programmations", Output);
            lock (_store)
            {
                // Without a sign-in, no job is added to the 2 seeded ones.
                Assert.Equal(2, _store.Jobs.Count);
            }
        }

        [Fact]
        public async Task FailureInsideTheLoopSignsInAgainAndGoesOn()
        {
            await StartAsync();
            await UntilAsync(output => output.Contains("Mise en attente"));
            lock (_store)
            {
                _store.Tokens.Clear();
            }
            await UntilAsync(output => output.Contains("Echec 401 suite à l'appel /api/process/"));
            // A schedule fetch logged after the first 401 proves the loop signed in again and went
            // on.
            await UntilAsync(output => output.LastIndexOf("programmations de jobs ont été récupérées") > output.IndexOf("Echec 401"));

            // One entry happens at start and one after the new sign-in.
            Assert.Equal(2, Count(Output, "Entrée dans la boucle"));
        }

        [Fact]
        public async Task NoActiveScheduleWarnsAndTheLoopGoesOn()
        {
            // Keeping only the inactive schedules makes the activeOnly query return an empty list.
            _store.Schedules = _store.Schedules.Where(schedule => !schedule.Active).ToList();
            await StartAsync();
            await UntilAsync(output => Count(output, "Aucune programmation active de jobs n'a été récupérée") >= 2);

            Assert.Equal(2, _store.Jobs.Count);
        }

        public Task InitializeAsync()
        {
            // Redirection happens before any host starts, so everything they write to the console
            // lands in _console.
            Console.SetOut(_syncConsole);
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await _scheduler!.StopAsync();
            _scheduler.Dispose();
            await _backend!.DisposeAsync();
            Console.SetOut(_previousConsole);
        }

        private string Output
        {
            get
            {
                lock (_syncConsole)
                {
                    return _console.ToString();
                }
            }
        }

        /// <summary>
        /// The text is escaped so it matches literally, including the slashes and dots in paths
        /// such as "/api/auth/login".
        /// </summary>
        private static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        private async Task StartAsync(params string[] settings)
        {
            // With port 0 the system picks a free port, and after StartAsync, Urls reports the
            // address actually bound.
            _backend = BackendApi.Build(["--urls", "http://127.0.0.1:0"], _store);
            await _backend.StartAsync();

            // The trailing slash lets relative paths be appended to the base address instead of
            // replacing its last segment.
            string[] args = [$"--HttpClients:0:BaseUri={_backend.Urls.First()}/",
                "--JobSchedulerSettings:NbSecondsBeforeUpdateSchedules=1",
                "--JobSchedulerSettings:NbSecondsDelayAfterException=1", .. settings];
            var builder = new LoggedHostApplicationBuilder(args, configuration => configuration.SerilogConfigureForJobScheduler(LogEventLevel.Debug));
            builder.RegisterServicesForJobScheduler();
            _scheduler = builder.ApplicationBuilder.Build();
            await _scheduler.StartAsync();
        }

        private async Task UntilAsync(Func<string, bool> condition)
        {
            // The condition is polled every 100 ms, and the test fails after 20000 ms, about 200
            // polls, with the console output shown in the message.
            for (var waited = 0; !condition(Output); waited += 100)
            {
                Assert.True(waited < 20000, "Condition not met in 20 s; console:\n" + Output);
                await Task.Delay(100);
            }
        }
    }
}
