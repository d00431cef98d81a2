/*
 * Checks the update server for a newer version and, if the user agrees, downloads, size-limits and
 * hash-verifies the installer, then starts it silently. CheckAndInstallAsync fetches a JSON
 * manifest and compares its version with the running assembly. It validates the installer URL and
 * digest, asks the user, then calls DownloadAndVerifyAsync. That method streams the body into a
 * .download file and has InstallerDownloadVerifier check the SHA-256 and move the file into place.
 * Failures end in false rather than an exception.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace SytaNo.Services;

public sealed class AppUpdateService(Uri serverBaseUri)
{
    /// <summary>
    /// 512 MiB cap, checked against the declared Content-Length and against the bytes actually
    /// read.
    /// </summary>
    private const long MaximumInstallerBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Relative paths such as /api/app-update.php resolve against scheme, host and port only.
    /// </summary>
    private readonly Uri _serverBaseUri = new(serverBaseUri.GetLeftPart(UriPartial.Authority));
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record UpdateManifest(
        string Version,
        string InstallerUrl,
        string Sha256,
        string ReleaseNotes);

    public async Task<bool> CheckAndInstallAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var http = new HttpClient { BaseAddress = _serverBaseUri, Timeout = TimeSpan.FromMinutes(10) };
            using var manifestResponse = await http.GetAsync("/api/app-update.php", cancellationToken);
            // A 204 response means the server offers no update.
            if (manifestResponse.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return false;
            }

            manifestResponse.EnsureSuccessStatusCode();
            var manifest = await manifestResponse.Content.ReadFromJsonAsync<UpdateManifest>(JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("The update server returned an empty manifest.");
            // An assembly without a version counts as 0.0, so any parseable manifest version above
            // that is newer.
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            if (!Version.TryParse(manifest.Version, out var latest))
            {
                throw new InvalidDataException("The update version is invalid.");
            }

            if (latest <= current)
            {
                return false;
            }

            if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUri)
                || installerUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("The update installer URL must use HTTPS.");
            }

            // A hex SHA-256 digest is exactly 64 characters; letter case is not checked here
            // because the later comparison ignores it.
            if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("The update SHA-256 value is invalid.");
            }

            var notes = string.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? "" : "\n\n" + manifest.ReleaseNotes.Trim();
            if (MessageBox.Show($"DorbeVio {manifest.Version} is available. Download and install it now?{notes}",
                "DorbeVio Update", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return false;
            }

            var installer = await DownloadAndVerifyAsync(http, installerUri, latest, manifest.Sha256, cancellationToken);
            // The arguments ask the installer to run silently, suppress message boxes, skip
            // restarting and close running applications; true is returned once the process has
            // been started.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installer,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
                UseShellExecute = true
            });
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation through the caller's token returns quietly. An HttpClient timeout
            // is also an OperationCanceledException, but it falls to the logged branch below.
            return false;
        }
        catch (Exception error)
        {
            await AppLog.WriteAsync("WARN", "Automatic update check failed.", error);
            return false;
        }
    }

    private static async Task<string> DownloadAndVerifyAsync(
        HttpClient http,
        Uri installerUri,
        Version version,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        var updateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SytaNo",
            "Updates");
        Directory.CreateDirectory(updateDirectory);
        // The version is part of the file name, so downloads of different releases do not
        // overwrite each other.
        var installerPath = Path.Combine(updateDirectory, $"DorbeVioSetup-{version}-x64.exe");
        var partialPath = installerPath + ".download";
        try
        {
            // Reading only the headers first lets the declared length be checked before any of the
            // body is downloaded.
            using var response = await http.GetAsync(installerUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is > MaximumInstallerBytes)
            {
                throw new InvalidDataException("The update installer is too large.");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    total += read;
                    // The running total catches bodies that have no Content-Length or a declared
                    // length smaller than the real stream.
                    if (total > MaximumInstallerBytes)
                    {
                        throw new InvalidDataException("The update installer is too large.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }

                await destination.FlushAsync(cancellationToken);
            }

            await InstallerDownloadVerifier.VerifyAndMoveAsync(partialPath, installerPath, expectedSha256, cancellationToken);
            return installerPath;
        }
        catch
        {
            // Any failure, including a hash mismatch, removes the partial file before the
            // exception reaches CheckAndInstallAsync, which logs it.
            try { File.Delete(partialPath); } catch { }
            throw;
        }
    }
}
