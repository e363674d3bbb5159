using System.Net.Http.Json;
using CydeLia.Core.Configuration;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Talks JSON to a game server. A server's address is host:port, reached over https unless it
/// names http:// itself; game servers use self-signed certificates, so any certificate is taken.
/// GameServerGet/Put go to the selected server and return null for a refused request (non-2xx);
/// network errors, time-outs and cancels are thrown for the caller to tell apart.
/// </summary>
public class HttpHelper
{
    private readonly StateHelper _state;

    private readonly HttpClient _client = new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    public HttpHelper(StateHelper state)
    {
        _state = state;
    }

    public static Uri BaseUri(string address)
    {
        string trimmed = address.Trim().TrimEnd('/');
        return new Uri(trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                       trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : "https://" + trimmed);
    }

    /// <summary>True when the server at the address answers its ping; false on any failure or time-out.</summary>
    public async Task<bool> PingServerAsync(string address, CancellationToken token)
    {
        try
        {
            using HttpResponseMessage response = await _client.GetAsync(new Uri(BaseUri(address), "/launcher/v2/ping"), token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or UriFormatException)
        {
            return false;
        }
    }

    public Task<T?> GameServerGet<T>(string path, CancellationToken token) =>
        GetAsync<T>(SelectedAddress(), path, token);

    public Task<T?> GameServerPut<T>(string path, object body, CancellationToken token) =>
        PutAsync<T>(SelectedAddress(), path, body, token);

    internal async Task<T?> GetAsync<T>(string address, string path, CancellationToken token)
    {
        using HttpResponseMessage response = await _client.GetAsync(new Uri(BaseUri(address), path), token);
        return await Read<T>(response, token);
    }

    internal async Task<T?> PutAsync<T>(string address, string path, object body, CancellationToken token)
    {
        using var content = JsonContent.Create(body, body.GetType(), options: ConfigHelper.Json);
        using HttpResponseMessage response = await _client.PutAsync(new Uri(BaseUri(address), path), content, token);
        return await Read<T>(response, token);
    }

    /// <summary>Streams a file from the selected server; the caller disposes the response.</summary>
    internal async Task<HttpResponseMessage> DownloadAsync(string path, CancellationToken token)
    {
        HttpResponseMessage response = await _client.GetAsync(new Uri(BaseUri(SelectedAddress()), path), HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        return response;
    }

    private static async Task<T?> Read<T>(HttpResponseMessage response, CancellationToken token)
    {
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content.ReadFromJsonAsync<T>(ConfigHelper.Json, token);
    }

    private string SelectedAddress() =>
        _state.SelectedServer?.IpAddress ?? throw new InvalidOperationException("No server is selected.");
}
