/*
 * Reports whether the machine's native processor is ARM64: IsWow64Process2 on the current process
 * handle returns the native machine type, which is compared with the ARM64 machine constant.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ObroLio.Resources.Helper;

public static class ArchitectureInfo
{
    private const ushort ImageFileMachineArm64 = 0xAA64;

    [DllImport("kernel32.dll", EntryPoint = "IsWow64Process2", SetLastError = true)]
    private static extern bool IsWow64Process2(nint process, out ushort processMachine, out ushort nativeMachine);

    public static bool IsArm64()
    {
        IsWow64Process2(Process.GetCurrentProcess().Handle, out _, out var nativeMachine);
        return nativeMachine == ImageFileMachineArm64;
    }
}
