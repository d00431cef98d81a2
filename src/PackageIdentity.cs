/*
 * Reports whether the process has a package identity. It calls GetCurrentPackageFullName with an
 * empty buffer and checks only for the no-package error code.
 */
using System.Runtime.InteropServices;

namespace SytaNo;

internal static partial class PackageIdentity
{
    private const int AppModelErrorNoPackage = 15700;

    public static bool IsPackaged
    {
        get
        {
            var length = 0U;
            // Any result other than the no-package code counts as packaged, including an
            // insufficient-buffer error.
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
    }

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
}
