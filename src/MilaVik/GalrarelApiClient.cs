/*
 * Wraps the office authorization server's JSON API for the desktop client. Each public method
 * names a command and a body, and hands them to PostAsync. PostAsync builds a POST to ApiUrl with
 * the command as the query string, adds the office, protocol, version and optional device headers
 * plus an optional bearer token, and logs the call. It then unwraps an ApiEnvelope of T. Every
 * failure reaches the caller as an ApiException, except cancellation by the caller itself.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Galrarel.Shared;

namespace MilaVik;

internal sealed class GalrarelApiClient : IDisposable
{
    /// <summary>
    /// Read on each access, so requests follow whatever OfficeIdentity.Current holds at send time
    /// rather than a value captured when the client was built.
    /// </summary>
    private static string ApiUrl => OfficeIdentity.Current.ApiUrl;
    /// <summary>
    /// The 20-second timeout must stay in step with the timeoutSeconds=20 log text and the timeout
    /// message further down.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Sent as the device header only when it is not blank. An empty value leaves the header out.
    /// </summary>
    public string DeviceId { get; set; } = "";

    public static string ClientVersion
    {
        get
        {
            string infoVersion = System.Diagnostics.FileVersionInfo
                .GetVersionInfo(Application.ExecutablePath).ProductVersion ?? "0.0.0";
            return ClientProtocol.TryParseVersion(infoVersion, out Version version)
                ? version.ToString(3) : "0.0.0";
        }
    }

    public Task<SmsResult?> SendSmsAsync(string phone, CancellationToken cancellationToken)
        => PostAsync<SmsResult>("clientAppSms", new { phone }, null, cancellationToken);

    public Task<EnrollResult?> EnrollAsync(string phone, string password, string deviceId, string deviceName, CancellationToken cancellationToken)
        => PostAsync<EnrollResult>("clientAppEnroll", new { phone, password, passwordConfirm = password, deviceId, deviceName }, null, cancellationToken);

    public Task<ConnectResult?> ConnectAsync(string token, CancellationToken cancellationToken)
        => PostAsync<ConnectResult>("clientAppConnect", new { }, token, cancellationToken);

    public Task<ConnectResult?> GetRdpProfileAsync(string token, CancellationToken cancellationToken)
        => PostAsync<ConnectResult>("clientAppRdpProfile", new { }, token, cancellationToken);

    public Task<RdpCredentialsResult?> SaveRdpCredentialsAsync(
        string token,
        string user,
        string password,
        CancellationToken cancellationToken,
        ConnectResult? expected = null)
        => PostAsync<RdpCredentialsResult>("clientAppRdpCredentials", new
        {
            user,
            password,
            hasExpected = expected != null,
            expectedUser = expected?.RdpUser,
            expectedPassword = expected?.RdpPassword
        }, token, cancellationToken);

    public Task<DiagnosticsResult?> UploadDiagnosticsAsync(
        string token,
        IReadOnlyCollection<ClientDiagnosticEvent> events,
        CancellationToken cancellationToken)
        => PostAsync<DiagnosticsResult>("clientAppDiagnostics", new { events }, token, cancellationToken);

    private async Task<T?> PostAsync<T>(string command, object requestBody, string? bearerToken, CancellationToken cancellationToken)
    {
        // The command is the whole query string, as in ApiUrl + "?clientAppSms".
        string fullUrl = ApiUrl + "?" + command;
        using var reqMsg = new HttpRequestMessage(HttpMethod.Post, fullUrl)
        {
            Content = JsonContent.Create(requestBody)
        };
        try
        {
            reqMsg.Headers.Add(ClientProtocol.OfficeHeader, OfficeIdentity.Current.OfficeId);
            reqMsg.Headers.Add(ClientProtocol.ProtocolHeader, ClientProtocol.Current.ToString());
            reqMsg.Headers.Add(ClientProtocol.VersionHeader, ClientVersion);
            if (!string.IsNullOrWhiteSpace(DeviceId))
                reqMsg.Headers.Add(ClientProtocol.DeviceHeader, DeviceId);
            // The User-Agent carries the same three-part version as the version header.
            reqMsg.Headers.UserAgent.ParseAdd("MilaVik/" + ClientVersion);

            if (!string.IsNullOrWhiteSpace(bearerToken))
                reqMsg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            DateTime started = DateTime.UtcNow;
            try
            {
                ClientLogger.Write("HTTP_START", $"POST {fullUrl}; office={OfficeIdentity.Current.OfficeId}; version={ClientVersion}; timeoutSeconds=20");
                using var response = await _httpClient.SendAsync(reqMsg, cancellationToken);
                // The body is read before the status check, so error responses can still supply an
                // error code and message from the envelope.
                string json = await response.Content.ReadAsStringAsync(cancellationToken);
                ClientLogger.Write("HTTP_END", $"POST {fullUrl} status={(int)response.StatusCode}; responseBytes={Encoding.UTF8.GetByteCount(json)}", null, DateTime.UtcNow - started);
                ApiEnvelope<T>? envelope;
                try
                {
                    envelope = JsonSerializer.Deserialize<ApiEnvelope<T>>(json, JsonOptions);
                }
                catch (JsonException)
                {
                    throw new ApiException("INVALID_RESPONSE", "Сервер вернул пустой или некорректный ответ. Повторите подключение.", (int)response.StatusCode);
                }
                if (envelope is null) throw new ApiException("INVALID_RESPONSE", "Сервер вернул непонятный ответ.", (int)response.StatusCode);
                // Any one of these makes the call fail: a non-success status, Ok set to false, or
                // missing Data. The envelope's error code and message are used when present,
                // otherwise HTTP_ERROR and a generic message.
                if (!response.IsSuccessStatusCode || !envelope.Ok || envelope.Data is null)
                    throw new ApiException(envelope.Error?.Code ?? "HTTP_ERROR", envelope.Error?.Message ?? "Сервер вернул ошибку.", (int)response.StatusCode);
                return envelope.Data;
            }
            catch (ApiException)
            {
                throw;
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                ClientLogger.Write("HTTP_TIMEOUT", $"url={fullUrl}; timeoutSeconds=20; {ex.Message}", null, DateTime.UtcNow - started);
                throw new ApiException("SERVER_TIMEOUT", "Сервер авторизации не ответил за 20 секунд.");
            }
            catch (HttpRequestException ex)
            {
                ClientLogger.Write("HTTP_CONNECTION_FAILED", $"url={fullUrl}; {ex.Message}", null, DateTime.UtcNow - started);
                throw new ApiException("SERVER_UNAVAILABLE", "Нет связи с сервером авторизации: " + ex.Message);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                ClientLogger.Write("HTTP_CANCELLED", $"url={fullUrl}; отмена операции вызывающей стороной", null, DateTime.UtcNow - started);
                throw;
            }
        }
        finally
        {
            reqMsg.Dispose();
        }
    }

    /// <summary>
    /// Disposing ends the HttpClient, so the instance cannot send any further requests.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
