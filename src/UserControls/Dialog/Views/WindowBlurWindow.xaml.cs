/*
 * Gives a WPF window a blurred background through the Windows SetWindowCompositionAttribute call.
 * Once the window has loaded, EnableBlur copies an accent policy set to ACCENT_ENABLE_BLURBEHIND
 * into unmanaged memory. It passes that memory with the WCA_ACCENT_POLICY attribute for the
 * window's handle, then frees it.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    public class WindowBlurWindow : Window
    {
        [DllImport("user32.dll", SetLastError = false)]
        internal static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        
        public WindowBlurWindow()
        {
            // The window handle needed by EnableBlur exists by the time Loaded fires, so blur is
            // applied then rather than in the constructor.
            this.Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.EnableBlur();
            
        }

        internal void EnableBlur()
        {
            WindowInteropHelper AccentPolicylper = new(this);

            /*
            不模糊或透明
            ACCENT_DISABLED
            渐变色
            ACCENT_ENABLE_GRADIENT(完整长条)
            ACCENT_ENABLE_TRANSPARENTGRADIENT(完整长条)
            高斯模糊
            ACCENT_ENABLE_BLURBEHIND
            亚克力
            ACCENT_ENABLE_ACRYLICBLURBEHIND(渲染问题不建议使用)
            */
            AccentPolicy accent = new AccentPolicy
            {
                AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND
            };


            int accentStructSize = Marshal.SizeOf(accent);

            // The native call takes a pointer, so the structure is marshalled into a block sized
            // exactly to it.
            IntPtr accentPtr = Marshal.AllocHGlobal(accentStructSize);

            Marshal.StructureToPtr(accent, accentPtr, false);

            WindowCompositionAttributeData data = new WindowCompositionAttributeData
            {
                Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                SizeOfData = accentStructSize,
                Data = accentPtr
            };

            SetWindowCompositionAttribute(AccentPolicylper.Handle, ref data);
            Marshal.FreeHGlobal(accentPtr);

        }
    }
}
