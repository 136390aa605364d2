/*
 * Describes each backend request as an ApiCall value that holds the HTTP method, a relative path
 * and an optional body, and sends nothing itself. The builder nests one instance per route group,
 * so a call reads as Auth.Login(request) or Process.Jobs.Create(request). The singleton
 * registration shares this fixed tree, which holds no other state.
 */
using GallaTor.Domain.Authentication.DTOs;
using GallaTor.Net.Http;
using Lordaren.InfraElevage.Process.DTOs;
using Lordaren.InfraElevage.Process.StrongIds;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;

namespace Lordaren.ApiCalls
{
    /// <summary>
    /// Builds the calls of the backend API, grouped as its routes are.
    /// </summary>
    public class LordarenApiCallBuilder
    {
        public AuthCalls Auth { get; } = new();
        public ProcessCalls Process { get; } = new();

        public class AuthCalls
        {
            public ApiCall<LoginResponse> Login(LoginRequest request) => new(HttpMethod.Post, "auth/login", request);
        }

        public class ProcessCalls
        {
            public JobScheduleCalls JobSchedules { get; } = new();
            public JobTypeCalls JobTypes { get; } = new();
            public JobCalls Jobs { get; } = new();
        }

        public class JobScheduleCalls
        {
            /// <summary>
            /// bool.ToString() gives "True" or "False", so it is lowered to produce a query such as
            /// activeOnly=true.
            /// </summary>
            public ApiCall<JobScheduleResponse> GetAll(bool activeOnly) =>
                new(HttpMethod.Get, $"process/jobschedules?activeOnly={activeOnly.ToString().ToLowerInvariant()}");
        }

        public class JobTypeCalls
        {
            /// <summary>
            /// Escaping keeps the id in one path segment: "A/B" becomes "A%2FB", so a slash in the
            /// id cannot add a route segment.
            /// </summary>
            public ApiCall<JobTypeInfoResponse> GetInfoById(JobTypeId id) =>
                new(HttpMethod.Get, $"process/jobtypes/{System.Uri.EscapeDataString(id.JtId)}/info");
        }

        public class JobCalls
        {
            public ApiCall<JobResponse> Create(JobRequest request) => new(HttpMethod.Post, "process/jobs", request);
        }
    }

    public static class SetupLordarenApiCallBuilder
    {
        public static void RegisterLordarenApiCalls(IServiceCollection services) => services.AddSingleton<LordarenApiCallBuilder>();
    }
}
