// Stand-in of GallaTor.Net.Http: API calls, answers and the handler that turns failed answers into problem details.
using GallaTor.Net.Http.Exceptions;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GallaTor.Net.Http
{
    /// <summary>
    /// A call of the API, relative to the client's base address, that answers <typeparamref name="TResponse"/>.
    /// </summary>
    public record ApiCall<TResponse>(HttpMethod Method, string Uri, object? Body = null);

    public record ApiResponse<TData>(TData Data);

    public record ApiError(ProblemDetails Problem, string DetailledMessage);

    /// <summary>
    /// Throws a <see cref="ProblemDetailsException"/> for each failed answer, with the problem
    /// details of its body, else with its status and the path called.
    /// </summary>
    public class ProblemDetailsHttpMessageHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            var details = response.Content.Headers.ContentType?.MediaType == "application/problem+json"
                ? await response.Content.ReadFromJsonAsync<ProblemDetails>(cancellationToken) : null;
            details ??= new ProblemDetails { Title = response.ReasonPhrase };
            details.Status ??= (int)response.StatusCode;
            details.Instance ??= request.RequestUri?.AbsolutePath;
            throw new ProblemDetailsException(details);
        }
    }
}

namespace GallaTor.Net.Http.Config
{
    /// <summary>
    /// One entry of the "HttpClients" section: a named HttpClient.
    /// </summary>
    public record HttpClientInfo(string Name, string BaseUri, string GlobalPrefix, string UserAgent);
}

namespace GallaTor.Net.Http.Exceptions
{
    public class ProblemDetailsException(ProblemDetails details) : System.Exception(details.Title)
    {
        public ProblemDetails Details { get; } = details;

        public string ToDetailledMessage() => Details.Detail ?? string.Empty;
    }
}
