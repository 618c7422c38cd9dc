/*
 * Checks the office server for a newer client, downloads and verifies it, and hands over to the
 * downloaded executable to replace the running one. CheckAndStartAsync fetches the manifest, saves
 * the build into the office Updates folder, and checks its size, its SHA-256 and the embedded
 * office id. It then starts the new file with --apply-update, the current path, this process id
 * and a fallback path. ApplyUpdate runs inside that new process: it waits for the old process to
 * exit, copies itself over the old path or the fallback, and starts the copy.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Galrarel.Shared;

namespace MilaVik;

/// <summary>
/// RestartStarted means the helper process was launched and Required says whether the update is
/// mandatory. Error is empty on success, and DownloadUrl holds the resolved build address or the
/// public fallback.
/// </summary>
internal sealed record UpdateCheckResult(bool RestartStarted, bool Required, string Error, string DownloadUrl);

static class ClientUpdater
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static string PublicDownloadUrl
    {
        get
        {
            var api = new Uri(OfficeIdentity.Current.ApiUrl);
            // Keeps only the scheme, host and port of ApiUrl, so any path on the API address is
            // dropped before the file name is added.
            return api.GetLeftPart(UriPartial.Authority) + "/MilaVik.exe";
        }
    }

    public static async Task<UpdateCheckResult> CheckAndStartAsync(CancellationToken cancellationToken)
    {
        ClientUpdateManifest? manifest = null;
        var stage = "manifest";
        var elapsed = Stopwatch.StartNew();
        try
        {
            // The infinite client timeout leaves the limits to the linked tokens below: 30 seconds
            // for the manifest and 120 for the whole download.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            AddHeaders(http);
            var api = new Uri(OfficeIdentity.Current.ApiUrl);
            // The leading slash replaces any path in ApiUrl, so an API address ending in /api/
            // still requests /client-update at the host root.
            var manifestUri = new Uri(api, "/client-update");
            ClientLogger.Write("UPDATE_CHECK_START", "url=" + SafeUrl(manifestUri) + "; current=" + GalrarelApiClient.ClientVersion + "; office=" + OfficeIdentity.Current.OfficeId + "; timeoutSeconds=30");
            using (var checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                checkTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var response = await http.GetAsync(manifestUri, checkTimeout.Token);
                ClientLogger.Write("UPDATE_MANIFEST_HTTP", "url=" + SafeUrl(response.RequestMessage!.RequestUri!) + "; status=" + (int)response.StatusCode, null, elapsed.Elapsed);
                response.EnsureSuccessStatusCode();
                manifest = await response.Content.ReadFromJsonAsync<ClientUpdateManifest>(JsonOptions, checkTimeout.Token);
            }
            // Rejects a manifest meant for another office before any file is written.
            if (manifest == null || manifest.OfficeId != OfficeIdentity.Current.OfficeId) throw new InvalidDataException("Сервер вернул неверные данные офиса.");
            var available = ClientProtocol.IsOlder(GalrarelApiClient.ClientVersion, manifest.LatestVersion);
            // The update is mandatory only in enforce mode, and then only when this version is
            // below MinimumVersion or the server protocol is above ClientProtocol.Current. An
            // unparseable own version counts as older in both comparisons.
            var required = manifest.UpdateMode == "enforce" && (ClientProtocol.IsOlder(GalrarelApiClient.ClientVersion, manifest.MinimumVersion) || ClientProtocol.Current < manifest.Protocol);
            ClientLogger.Write("UPDATE_MANIFEST", "current=" + GalrarelApiClient.ClientVersion + "; latest=" + manifest.LatestVersion + "; minimum=" + manifest.MinimumVersion + "; mode=" + manifest.UpdateMode + "; available=" + available + "; required=" + required + "; bytes=" + manifest.Size);
            if (!available)
            {
                ClientLogger.Write("UPDATE_NOT_NEEDED", "Новая версия отсутствует", null, elapsed.Elapsed);
                // If an update is required but LatestVersion is not newer, there is nothing to
                // install, so the result carries an error for the caller.
                return new UpdateCheckResult(false, required, required ? "На сервере ещё нет сборки нужной версии." : "", DownloadUri(api, manifest).ToString());
            }

            var updates = Path.Combine(OfficeIdentity.DirectoryFor(OfficeIdentity.Current.OfficeId), "Updates");
            Directory.CreateDirectory(updates);
            // A random suffix keeps each attempt's file distinct, so FileMode.CreateNew below does
            // not clash with a file left from an earlier run.
            var downloaded = Path.Combine(updates, "MilaVik-" + manifest.LatestVersion + "-" + Guid.NewGuid().ToString("N") + ".exe");
            stage = "download";
            ClientLogger.Write("UPDATE_DOWNLOAD_START", "url=" + SafeUrl(DownloadUri(api, manifest)) + "; expectedBytes=" + manifest.Size + "; timeoutSeconds=120");
            using (var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // This deadline covers the headers and the full body; ResponseHeadersRead lets
                // copying start before the whole body has arrived.
                downloadTimeout.CancelAfter(TimeSpan.FromSeconds(120));
                using var response = await http.GetAsync(DownloadUri(api, manifest), HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
                ClientLogger.Write("UPDATE_DOWNLOAD_HTTP", "status=" + (int)response.StatusCode + "; contentLength=" + response.Content.Headers.ContentLength);
                response.EnsureSuccessStatusCode();
                using var input = await response.Content.ReadAsStreamAsync(downloadTimeout.Token);
                using var output = new FileStream(downloaded, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[64 * 1024];
                long total = 0;
                var progress = Stopwatch.StartNew();
                while (true)
                {
                    var read = await input.ReadAsync(buffer, downloadTimeout.Token);
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), downloadTimeout.Token);
                    total += read;
                    // Stops as soon as more bytes arrive than the manifest promised, so an
                    // oversized body is never downloaded in full.
                    if (total > manifest.Size) throw new InvalidDataException("Размер загруженного клиента превышает ожидаемый.");
                    // Progress is logged at most once every two seconds of copying.
                    if (progress.ElapsedMilliseconds >= 2000)
                    {
                        ClientLogger.Write("UPDATE_DOWNLOAD_PROGRESS", "bytes=" + total + "/" + manifest.Size);
                        progress.Restart();
                    }
                }
                ClientLogger.Write("UPDATE_DOWNLOAD_END", "bytes=" + total, null, elapsed.Elapsed);
            }
            stage = "verify";

            var file = new FileInfo(downloaded);
            // A shorter body also fails here; only an exact size match goes on to hashing.
            if (file.Length != manifest.Size) throw new InvalidDataException("Размер загруженного клиента не совпал.");
            using (var stream = File.OpenRead(downloaded))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
                // Hex case is ignored, so an upper-case digest in the manifest still matches.
                if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Контрольная сумма загруженного клиента не совпала.");
            }
            // Reads the office trailer from the downloaded executable; a build without one throws
            // and the update is abandoned.
            var embedded = JsonDocument.Parse(ClientBootstrap.Read(downloaded)).RootElement;
            var embeddedOffice = embedded.GetProperty("OfficeId").GetString() ?? "";
            if (embeddedOffice != OfficeIdentity.Current.OfficeId) throw new InvalidDataException("Скачан клиент другого офиса.");
            ClientLogger.Write("UPDATE_VERIFIED", "Размер, SHA256 и офис проверены; version=" + manifest.LatestVersion);

            stage = "start-helper";
            var current = Application.ExecutablePath;
            // Fallback location under the office App folder, which ApplyUpdate uses when the
            // current path cannot be overwritten.
            var managed = Path.Combine(OfficeIdentity.DirectoryFor(OfficeIdentity.Current.OfficeId), "App", manifest.FileName);
            // The new executable acts as the helper. Its arguments are the flag, the path to
            // replace, this process id and the fallback path, in the positions ApplyUpdate reads.
            var start = new ProcessStartInfo(downloaded) { UseShellExecute = true };
            start.ArgumentList.Add("--apply-update");
            start.ArgumentList.Add(current);
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            start.ArgumentList.Add(managed);
            Process.Start(start);
            ClientLogger.Write("UPDATE_HELPER_STARTED", "version=" + manifest.LatestVersion + "; target=" + current, null, elapsed.Elapsed);
            return new UpdateCheckResult(true, required, "", DownloadUri(api, manifest).ToString());
        }
        catch (Exception ex)
        {
            // Every failure, including a timeout or cancellation by the caller, is logged with the
            // stage reached and returned as a result instead of thrown.
            ClientLogger.Write("UPDATE_FAILED", "stage=" + stage + "; api=" + SafeUrl(new Uri(OfficeIdentity.Current.ApiUrl)) + "; type=" + ex.GetType().Name + "; " + ex.Message, null, elapsed.Elapsed);
            // Here the server's UpdateRequired flag takes the place of the MinimumVersion
            // comparison. With no manifest, the null-conditional makes required false.
            var required = manifest?.UpdateMode == "enforce" && (manifest.UpdateRequired || ClientProtocol.Current < manifest.Protocol);
            // Without a manifest, the public download address is the only one known.
            return new UpdateCheckResult(false, required, ex.Message, manifest == null ? PublicDownloadUrl : DownloadUri(new Uri(OfficeIdentity.Current.ApiUrl), manifest).ToString());
        }
    }

    /// <summary>
    /// Exit code 21 means bad arguments, 22 a failure after parsing, and 0 that the replacement was
    /// started.
    /// </summary>
    public static int ApplyUpdate(string[] args)
    {
        try
        {
            // args[0] is the flag, args[1] the target, args[2] the parent process id and args[3]
            // the fallback path.
            if (args.Length < 4 || !int.TryParse(args[2], out var parentProcessId)) return 21;
            ClientLogger.Write("UPDATE_APPLY_START", "version=" + GalrarelApiClient.ClientVersion + "; parentPid=" + parentProcessId + "; target=" + Path.GetFullPath(args[1]));
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and the
                // catch below treats that as already exited. If the wait times out, the
                // IOException is not caught here and ends in exit code 22.
                using var parent = Process.GetProcessById(parentProcessId);
                // Polled: under Mono, WaitForExit returns at once for a process that this one did not start.
                if (!SpinWait.SpinUntil(() => parent.HasExited, 30000)) throw new IOException("Предыдущий клиент не завершился за 30 секунд.");
            }
            catch (ArgumentException) { }

            ClientLogger.Write("UPDATE_PARENT_EXITED", "Предыдущий клиент завершён");
            // Application.ExecutablePath is this helper, the downloaded build, which gets copied
            // over the old client.
            var source = Application.ExecutablePath;
            var target = Path.GetFullPath(args[1]);
            var managed = Path.GetFullPath(args[3]);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite is needed because the old executable still exists at the target.
                File.Copy(source, target, true);
            }
            catch (UnauthorizedAccessException)
            {
                // Without write access to the original location, the build goes to the fallback
                // path and that copy is started instead.
                target = CopyToManaged(source, managed);
            }
            catch (IOException)
            {
                // A locked or otherwise unwritable target takes the same fallback.
                target = CopyToManaged(source, managed);
            }
            ClientLogger.Write("UPDATE_EXE_REPLACED", "target=" + target);
            // Starts whichever copy succeeded, the original path or the fallback.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            ClientLogger.Write("UPDATE_RESTART_STARTED", "version=" + GalrarelApiClient.ClientVersion + "; target=" + target);
            return 0;
        }
        catch (Exception ex)
        {
            // Logging is wrapped again so exit code 22 is returned even if logging throws.
            try { ClientLogger.Write("UPDATE_APPLY_FAILED", "Не удалось заменить EXE", ex); } catch { }
            return 22;
        }
    }

    private static string CopyToManaged(string source, string managed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(managed)!);
        ClientLogger.Write("UPDATE_MANAGED_FALLBACK", "Нет возможности заменить исходный EXE; target=" + managed);
        File.Copy(source, managed, true);
        return managed;
    }

    /// <summary>
    /// An absolute DownloadUrl is used as given. A relative one is resolved against the API
    /// address, so files/x.exe under an API address ending in /api/ becomes /api/files/x.exe on
    /// that host.
    /// </summary>
    private static Uri DownloadUri(Uri api, ClientUpdateManifest manifest) =>
        Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var absolute) ? absolute : new Uri(api, manifest.DownloadUrl);

    /// <summary>
    /// Logs only the scheme, host, port and path; the query string and fragment are left out.
    /// </summary>
    private static string SafeUrl(Uri uri) => uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath;

    /// <summary>
    /// The headers are set on the client itself, so both the manifest request and the download
    /// carry the office id, protocol number and version.
    /// </summary>
    private static void AddHeaders(HttpClient http)
    {
        http.DefaultRequestHeaders.Add(ClientProtocol.OfficeHeader, OfficeIdentity.Current.OfficeId);
        http.DefaultRequestHeaders.Add(ClientProtocol.ProtocolHeader, ClientProtocol.Current.ToString());
        http.DefaultRequestHeaders.Add(ClientProtocol.VersionHeader, GalrarelApiClient.ClientVersion);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MilaVik/" + GalrarelApiClient.ClientVersion);
    }
}

/// <summary>
/// Filled from the /client-update response with case-insensitive property matching. Size and Sha256
/// decide whether the downloaded file is accepted, and FileName names the fallback copy.
/// </summary>
internal sealed class ClientUpdateManifest
{
    public string OfficeId { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string MinimumVersion { get; set; } = "";
    public string UpdateMode { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public int Protocol { get; set; }
    public bool UpdateRequired { get; set; }
}
