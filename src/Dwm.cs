/*
 * Turns a window frame's immersive dark mode on or off through the DWM API, swallowing any failure
 * of the native call.
 */
using System;
using System.Runtime.InteropServices;

namespace TaldeZo
{
    /// <summary>
    /// 窗口边框跟随深色/浅色主题（Windows 10 1809+ 的沉浸式深色标题栏）。
    /// </summary>
    internal static class Dwm
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // 没有 dwmapi 的系统（旧版 Windows、Mono）什么也不做
        public static void UseDarkTitleBar(IntPtr handle, bool dark)
        {
            try
            {
                int value = dark ? 1 : 0;
                // The value is a 32-bit BOOL, 1 or 0, so its size is four bytes.
                DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
            }
            catch { }
        }
    }
}
