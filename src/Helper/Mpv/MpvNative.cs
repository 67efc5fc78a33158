using System;
using System.Runtime.InteropServices;

namespace ObroLio.Resources.Helper.Mpv;

/// <summary>
/// libmpv's C API (client.h): the function types <see cref="MpvClient"/> resolves from the module it
/// loads, the structs and enums its events carry, and the kernel32 calls that load the module.
/// </summary>
internal static class MpvNative
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LoadLibrary(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

    // GetProcAddress exists only in an ANSI form.
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
    public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FreeLibrary(IntPtr hModule);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr MpvCreate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvInitialize(IntPtr ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvSetOptionString(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvRequestLogMessages(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string minLevel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvTerminateDestroy(IntPtr ctx);

    /// <summary>args: a NULL-terminated array of UTF-8 strings.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvCommand(IntPtr ctx, IntPtr args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvSetPropertyString(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvSetProperty(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format, IntPtr data);

    /// <summary>Returns a string to be released with mpv_free, or NULL.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr MpvGetPropertyString(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvGetProperty(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format, IntPtr data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvFree(IntPtr data);

    /// <summary>Returns a pointer to an <see cref="MpvEvent"/> owned by mpv, valid until the next call.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr MpvWaitEvent(IntPtr ctx, double timeout);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int MpvObserveProperty(IntPtr ctx, ulong replyUserdata, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, MpvFormat format);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvSetWakeupCallback(IntPtr ctx, MpvWakeupCallback cb, IntPtr d);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr MpvErrorString(int error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void MpvWakeupCallback(IntPtr d);

    public enum MpvFormat
    {
        Flag = 3,
        Int64 = 4,
        Double = 5,
    }

    public enum MpvEventId
    {
        None = 0,
        Shutdown = 1,
        LogMessage = 2,
        EndFile = 7,
        FileLoaded = 8,
        PropertyChange = 22,
    }

    public enum MpvEndFileReason
    {
        Eof = 0,
        Error = 4,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEvent
    {
        public MpvEventId event_id;
        public int error;
        public ulong reply_userdata;
        public IntPtr data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventProperty
    {
        public IntPtr name;
        public MpvFormat format;
        public IntPtr data;
    }

    // The struct goes on with playlist entry ids; only the leading fields are read.
    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventEndFile
    {
        public MpvEndFileReason reason;
        public int error;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MpvEventLogMessage
    {
        public IntPtr prefix;
        public IntPtr level;
        public IntPtr text;
    }
}
