// Stand-in of GallaTor's JWT API client and of its sign-in DTOs.
using GallaTor.Domain.Authentication.DTOs;
using GallaTor.Net.Http.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace GallaTor.Domain.Authentication.DTOs
{
    public record LoginRequest(string AppCode, string Login, string Password);

    public record LoginResponse(string Token);
}

namespace GallaTor.Net.Http.Authentication.Jwt
{
    /// <summary>
    /// Calls the API through the HttpClient named <see cref="HttpClientName"/>, with the bearer
    /// token of the last successful sign-in.
    /// </summary>
    public class JwtApiClient(IHttpClientFactory httpClientFactory)
    {
        private string? _token;

        public string HttpClientName { get; set; } = string.Empty;

        /// <summary>
        /// Keeps the token and returns true; else reports the failure through onError and returns false.
        /// </summary>
        public async Task<bool> LogInAsync(ApiCall<LoginResponse> call, Action<ApiError> onError)
        {
            var client = httpClientFactory.CreateClient(HttpClientName);
            try
            {
                _token = (await SendAsync<LoginResponse>(client, call.Method, call.Uri, call.Body))!.Token;
                return true;
            }
            catch (ProblemDetailsException ex)
            {
                onError(new ApiError(ex.Details, ex.ToDetailledMessage()));
            }
            catch (Exception ex)
            {
                var problem = new ProblemDetails { Title = ex.GetType().Name, Instance = new Uri(client.BaseAddress!, call.Uri).AbsolutePath };
                onError(new ApiError(problem, ex.Message));
            }
            return false;
        }

        public async Task<ApiResponse<T?>> RequestSingleAsync<T>(ApiCall<T> call) =>
            new(await SendAsync<T>(httpClientFactory.CreateClient(HttpClientName), call.Method, call.Uri, call.Body));

        public async Task<ApiResponse<List<T>>> RequestManyAsync<T>(ApiCall<T> call) =>
            new(await SendAsync<List<T>>(httpClientFactory.CreateClient(HttpClientName), call.Method, call.Uri, call.Body) ?? []);

        private async Task<TData?> SendAsync<TData>(HttpClient client, HttpMethod method, string uri, object? body)
        {
            using var request = new HttpRequestMessage(method, uri)
            {
                Content = body == null ? null : JsonContent.Create(body),
            };
            if (_token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
            using var response = await client.SendAsync(request);
            return await response.Content.ReadFromJsonAsync<TData>();
        }
    }

    public static class SetupJwtApiClient
    {
        /// <summary>
        /// One client for the application, so that the token of the sign-in serves every later call.
        /// </summary>
        public static void RegisterJwtApiClient(IServiceCollection services) => services.AddSingleton<JwtApiClient>();
    }
}
