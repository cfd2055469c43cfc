using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Tunnel2.Contracts.Access;
using Tunnel2.TunnelServer.Client.Common;

namespace Tunnel.ClientCore.Access;

/// <summary>
/// The cabinet's account access API. Account calls carry the signed-in user's bearer token; the agent's bind permit is
/// asked for with the machine's own credential. A refusal becomes an <see cref="AccessApiException"/> naming the call.
/// </summary>
public sealed class AccessApiClient(HttpClient http, Uri baseUri)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Checks an account API base URL (absolute http or https, no query, fragment or user info) and gives it a trailing slash.</summary>
    public static Uri ValidateBaseUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
        {
            throw new ArgumentException("Invalid account API URL.", nameof(value));
        }

        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    public Task<AuthConfigResult> GetAuthConfigAsync(CancellationToken ct) =>
        SendAsync<AuthConfigResult>(AccessOperation.AuthConfiguration, HttpMethod.Get, "access/auth-config", null, null, ct);

    /// <summary>Links the signed-in user to a cabinet account, creating it on first use.</summary>
    public async Task EnsureAccountAsync(string token, CancellationToken ct) =>
        (await SendAsync(AccessOperation.Link, HttpMethod.Post, "access/account", token, null, ct)).Dispose();

    public Task<ListAccessMachinesResponse> ListAsync(string token, CancellationToken ct) =>
        SendAsync<ListAccessMachinesResponse>(AccessOperation.ListServices, HttpMethod.Get, "access/machines", token, null, ct);

    public Task<RegisterAccessMachineResponse> RegisterAsync(RegisterAccessMachineRequest request, string token, CancellationToken ct) =>
        SendAsync<RegisterAccessMachineResponse>(AccessOperation.Register, HttpMethod.Post, "access/machines", token, request, ct);

    public Task<ResolveAccessMachineResponse> ResolveAsync(string name, string token, CancellationToken ct) =>
        SendAsync<ResolveAccessMachineResponse>(AccessOperation.ResolveService, HttpMethod.Get, "access/machines/" + Uri.EscapeDataString(AccessVocabulary.NormalizeName(name)), token, null, ct);

    /// <summary>Asks for the relay address and a short-lived ticket to reach an account SSH service.</summary>
    public Task<ConnectAccessServiceResponse> ConnectAsync(Guid tunnelId, string token, CancellationToken ct) =>
        SendAsync<ConnectAccessServiceResponse>(AccessOperation.Connect, HttpMethod.Post, $"access/services/{tunnelId:D}/connect", token, null, ct);

    /// <summary>The registered agent's bind permit for its handshake.</summary>
    public Task<AccessAgentPermitResponse> AgentPermitAsync(AccessAgentPermitRequest request, CancellationToken ct) =>
        SendAsync<AccessAgentPermitResponse>(AccessOperation.AgentConnection, HttpMethod.Post, "access/agent/permit", null, request, ct);

    private async Task<T> SendAsync<T>(AccessOperation operation, HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        using var response = await SendAsync(operation, method, path, token, body, ct);
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new InvalidDataException($"Empty access {operation} response.");
    }

    private async Task<HttpResponseMessage> SendAsync(AccessOperation operation, HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        var response = await http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            string? code = null;
            try
            {
                code = (await response.Content.ReadFromJsonAsync<AccessErrorResponse>(Json, ct))?.ErrorCode;
            }
            catch (JsonException)
            {
                // A body that is not an access error (a proxy's page, say) leaves the status alone to speak.
            }

            throw new AccessApiException(operation, response.StatusCode, string.IsNullOrEmpty(code) ? null : code);
        }
    }
}
