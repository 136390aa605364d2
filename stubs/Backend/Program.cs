// Stand-in of the product's backend API: the four routes that the job scheduler calls, answered
// from an in-memory store seeded from backend-seed.json. It runs no jobs.
using Lordaren.Stubs.Backend;

await BackendApi.Build(args, Store.Load()).RunAsync();

namespace Lordaren.Stubs.Backend
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;

    public record User(string Login, string Password);

    public record Schedule(int Id, string JobTypeId, string Cron, int LogLevel, string? Options,
        bool MailIfSuccess, bool MailIfFailure, bool Active);

    public record Job(int Id, string JobTypeId, string Status, DateTimeOffset? CreatedDate, int LogLevel,
        string? Options, bool MailIfSuccess, bool MailIfFailure);

    public record JobBody(string JtId, int LogLevel, string? Options, bool MailIfSuccess, bool MailIfFailure);

    /// <summary>
    /// What the stand-in knows; lock it to read or change it.
    /// </summary>
    public class Store
    {
        public required User User { get; init; }
        public List<string> JobTypes { get; init; } = [];
        public List<Schedule> Schedules { get; set; } = [];
        public List<Job> Jobs { get; set; } = [];
        public HashSet<string> Tokens { get; } = [];

        /// <summary>
        /// Reads the seed; a seeded job with no creation date was created at start.
        /// </summary>
        public static Store Load()
        {
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend-seed.json"));
            var store = JsonSerializer.Deserialize<Store>(json, JsonSerializerOptions.Web)!;
            store.Jobs = store.Jobs.Select(job => job with { CreatedDate = job.CreatedDate ?? DateTimeOffset.Now }).ToList();
            return store;
        }
    }

    public static class BackendApi
    {
        /// <summary>
        /// Listens on http://localhost:5080 unless the setting "urls" says otherwise.
        /// </summary>
        public static WebApplication Build(string[] args, Store store)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseSetting("urls", builder.Configuration["urls"] ?? "http://localhost:5080");
            var app = builder.Build();
            var api = app.MapGroup("/api");

            api.MapPost("auth/login", (User body, HttpContext context) =>
            {
                lock (store)
                {
                    if (body.Login != store.User.Login || body.Password != store.User.Password)
                    {
                        return Unauthorized(context, "Identifiant ou mot de passe incorrect");
                    }
                    var token = Guid.NewGuid().ToString("N");
                    store.Tokens.Add(token);
                    return Results.Ok(new { token });
                }
            });

            var secured = api.MapGroup("").AddEndpointFilter(async (filterContext, next) =>
            {
                var context = filterContext.HttpContext;
                var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
                lock (store)
                {
                    if (!store.Tokens.Contains(token))
                    {
                        return Unauthorized(context, "Jeton absent ou inconnu");
                    }
                }
                return await next(filterContext);
            });

            secured.MapGet("process/jobschedules", (bool? activeOnly) =>
            {
                lock (store)
                {
                    return store.Schedules.Where(schedule => activeOnly != true || schedule.Active).ToList();
                }
            });

            secured.MapGet("process/jobtypes/{jtId}/info", (string jtId) =>
            {
                lock (store)
                {
                    if (!store.JobTypes.Contains(jtId))
                    {
                        return Results.Content("null", "application/json");
                    }
                    var jobs = store.Jobs.Where(job => job.JobTypeId == jtId).ToList();
                    return Results.Json(new
                    {
                        jobTypeId = jtId,
                        isJobPending = jobs.Any(job => job.Status is "Pending" or "Running"),
                        lastCreatedJobDate = jobs.Max(job => job.CreatedDate),
                    });
                }
            });

            secured.MapPost("process/jobs", (JobBody body) =>
            {
                lock (store)
                {
                    var job = new Job(store.Jobs.Select(job => job.Id).DefaultIfEmpty().Max() + 1, body.JtId, "Pending",
                        DateTimeOffset.Now, body.LogLevel, body.Options, body.MailIfSuccess, body.MailIfFailure);
                    store.Jobs.Add(job);
                    return job;
                }
            });

            return app;
        }

        private static IResult Unauthorized(HttpContext context, string detail) =>
            Results.Problem(detail, context.Request.Path, StatusCodes.Status401Unauthorized, "Non autorisé");
    }
}
