/*
 * Hashes a downloaded file with SHA-256 and moves it over the installer path only when the hex
 * digest matches the expected value, ignoring case. On a mismatch it throws and leaves the partial
 * file in place.
 */
using System.IO;
using System.Security.Cryptography;

namespace SytaNo.Services;

public static class InstallerDownloadVerifier
{
    public static async Task VerifyAndMoveAsync(
        string partialPath, string installerPath, string expectedSha256, CancellationToken cancellationToken)
    {
        await using (var downloaded = File.OpenRead(partialPath))
        {
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, cancellationToken));
            if (!digest.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded installer failed SHA-256 verification.");
            }
        }

        File.Move(partialPath, installerPath, overwrite: true);
    }
}
