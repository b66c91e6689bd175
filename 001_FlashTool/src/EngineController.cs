/*
 * Launches an external executable through the shell and keeps its Process. It can hide or show the
 * process's main window with the Win32 ShowWindow call, and disposing kills the process tree if it
 * is still running.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FlashTool
{
    public sealed class EngineController : IDisposable
    {
        public Process? Process { get; private set; }

        public void Start(string exe, bool showWindow)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe)!
            };
            Process = Process.Start(psi) ?? throw new Exception("Cannot start ResearchDownload.");
            // Waiting up to five seconds for input idle gives the window time to exist before Hide
            // reads MainWindowHandle; if the handle is still zero, Hide does nothing.
            Process.WaitForInputIdle(5000);

            if (!showWindow) Hide();
        }

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public void Hide()
        {
            if (Process == null) return;
            var hWnd = Process.MainWindowHandle;
            if (hWnd != IntPtr.Zero) ShowWindow(hWnd, SW_HIDE);
        }

        public void Show()
        {
            if (Process == null) return;
            var hWnd = Process.MainWindowHandle;
            if (hWnd != IntPtr.Zero) ShowWindow(hWnd, SW_SHOW);
        }

        public void Dispose()
        {
            // Kill(true) also ends the child processes.
            try { if (Process != null && !Process.HasExited) Process.Kill(true); }
            catch { /* ignore */ }
            Process?.Dispose();
        }
    }
}
