// Stand-in for the DesktopBridge.Helpers package: tells whether the process has a package identity.
using System;
using System.Runtime.InteropServices;

namespace DesktopBridge;

public class Helpers
{
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    public bool IsRunningAsUwp()
    {
        // The call exists from Windows 8; other systems have no package identity.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2))
            return false;
        int length = 0;
        return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
    }
}
