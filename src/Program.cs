/*
 * Runs the main window in a WinForms message loop, setting styles and text rendering first, as
 * WinForms requires before any window exists.
 */
using System;
using System.Windows.Forms;

namespace TaldeZo
{
    internal static class Program
    {
        // —— 入口 ——
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // 从对话框里关闭主窗口时，Mono 的模态循环会吞掉退出消息，主窗口关闭后再退出一次
            form.FormClosed += (s, e) => Application.Exit();
            Application.Run(form);
        }
    }
}
