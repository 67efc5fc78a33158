using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ObroLio.Resources.Helper
{
    public class User32Class
    {
        private const int GWL_EXSTYLE = -20;
        private const uint WS_EX_APPWINDOW = 0x00040000;
        public const uint GA_ROOT = 2;
        
        #region C# window handling

        /// <summary>
        /// Window topmost (WS_EX_TOPMOST in the entry style).
        /// </summary>
        private const int WS_EX_TOPMOST = 0x00000008;
        private const uint SWP_NOSIZE = 1;
        private const uint SWP_NOMOVE = 2;
        private const uint SWP_NOACTIVATE = 16;

        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        private static readonly IntPtr HWND_TOP = new IntPtr(0);

        /// <summary>
        /// Delegate declaration.
        /// </summary>
        /// <param name="hWnd">window handle</param>
        /// <param name="lParam">specifies additional application-defined data</param>
        public delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        /// <summary>
        /// Send a message to a window.
        /// hWnd: handle of the target window.
        /// Msg:  constant such as WM_COPYDATA (copies a string into a Windows form application).
        /// </summary>
        /// <param name="Msg">WM_COPYDATA: copies a string into a Windows form application.</param>
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Enumerate all windows on the desktop.
        /// </summary>
        /// <param name="hDesktop">desktop handle</param>
        /// <param name="ewp">callback invoked on each detected window</param>
        /// <param name="lParam">additional data</param>
        [DllImport("user32.dll")]
        private static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc ewp, int lParam);

        /// <summary>
        /// Get the thread ID and process ID that created the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// 获取指定窗体标题文字的长度
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// 获取窗体的标题
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowText(IntPtr hWnd, StringBuilder lpString, uint nMaxCount);

        /// <summary>
        /// 获取窗体的类名
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// 获取窗口属性
        /// </summary>
        /// <param name="hWnd">窗口句柄</param>
        /// <param name="nIndex">要获取属性的索引</param>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// 设置活动窗口
        /// </summary>
        /// <remarks>
        /// 设置某个窗体为当前窗体
        /// 需要注意的是，如果设置的窗体在任务管理器中隐藏时，设置成功，但是不会显示
        /// </remarks>
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// True when the root ancestor of the foreground window is the given top-level window.
        /// Uses GetAncestor(GA_ROOT).
        /// </summary>
        public static bool IsForegroundUnderTopLevelWindow(IntPtr topLevelHwnd)
        {
            if (topLevelHwnd == IntPtr.Zero)
                return false;

            // Zero means no foreground window, for example while activation is changing. That case
            // reports false.
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero)
                return false;

            // GA_ROOT maps a child or control handle to its top-level window, so focus on a child
            // control still counts.
            return GetAncestor(fg, GA_ROOT) == topLevelHwnd;
        }

        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        /// <summary>
        /// 设置系统配置信息
        /// </summary>
        /// <param name="action">要设置的系统参数</param>
        /// <param name="uiParam">附加信息，根据具体参数而定</param>
        /// <param name="vparam">附加信息，根据具体参数而定</param>
        /// <param name="init">设置完系统配置后的写入参数，见SPIF_宏</param>
        /// <returns>写入成功，返回True</returns>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        public static extern bool SystemParametersInfoSet(uint action, uint uiParam, uint vparam, uint init);

        /// <summary>
        /// 获取前台窗口
        /// </summary>
        /// <returns>前台窗口句柄</returns>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        #endregion

        /// <summary>
        /// Determines whether a window is displayed in the taskbar.
        /// </summary>
        /// <param name="hWnd">窗口句柄</param>
        public static bool IsApplicationWindow(IntPtr hWnd)
        {
            // WS_EX_APPWINDOW is one of the styles that forces a taskbar button. A window without
            // it can still appear on the taskbar through other rules.
            return (GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_APPWINDOW) != 0;
        }

        /// <summary>
        /// 判断窗口是否处于 Z 序最顶层（WS_EX_TOPMOST）
        /// </summary>
        public static bool IsWindowTopMost(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return false;

            // GetWindowLong returns int, and the topmost flag sits in the low bits, so widening to
            // long keeps the test exact.
            long ex = GetWindowLong(hWnd, GWL_EXSTYLE);
            return (ex & WS_EX_TOPMOST) == WS_EX_TOPMOST;
        }

        /// <summary>
        /// 解除置顶（从最顶层 Z 序移除）
        /// </summary>
        public static bool ClearWindowTopMost(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return false;

            // SWP_NOSIZE and SWP_NOMOVE make the zero position and size arguments ignored.
            // SWP_NOACTIVATE keeps focus where it is.
            return SetWindowPos(hWnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// 将窗口提到 Z 序最前（同层内最前）
        /// </summary>
        public static bool BringWindowToTopOfZOrder(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return false;

            return SetWindowPos(hWnd, HWND_TOP, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }

        public static void PostClose(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return;

            // 0x0010 is WM_CLOSE. It is posted, so the call returns without waiting and the window
            // may still run its close handling or refuse.
            PostMessage(hWnd, 0x0010, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Find the window handle for a PID.
        /// </summary>
        public static IntPtr GetWindowHandle(int pid)
        {
            IntPtr Result = IntPtr.Zero;
            // The callback returns false to stop enumeration at the first match. A process with
            // several matching windows yields whichever the system lists first.
            EnumDesktopWindows(IntPtr.Zero, (hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out var Pid);
                if (pid == Pid)
                {
                    var SbClassName = new StringBuilder(256);
                    // HwndWrapper is the class-name prefix WPF gives its windows. Requiring it
                    // plus WS_EX_APPWINDOW skips hidden helper windows of the same process.
                    if (GetClassName(hWnd, SbClassName, 256) && SbClassName.ToString().StartsWith("HwndWrapper") &&
                        IsApplicationWindow(hWnd))
                    {
                        Result = hWnd;
                        return false;
                    }
                }

                return true;
            }, 0);
            // IntPtr.Zero means no matching window was found.
            return Result;
        }
    }
}
