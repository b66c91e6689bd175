/*
 * TryLoadPacAsync and TryStartAsync first poll for the engine process's main window handle, then
 * look up a button under it by class and caption and click it with a message. Loading goes
 * further. After the click it polls the top-level windows for a visible standard dialog of the
 * same process, writes the path into that dialog's first edit control and clicks its OK item.
 * Every wait goes through one helper that retries every 250 ms for up to ten seconds, so each step
 * gives up after roughly that long.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace FlashTool
{
    /// <summary>
    /// Drives the engine's window through user32, as EngineController does: finds its buttons by
    /// caption and clicks them, and fills the file dialog that the load button opens. Each step
    /// returns false when the window or control it needs is not found in time.
    /// </summary>
    public static class UiAutomationResearchDownload
    {
        private const int WM_SETTEXT = 0x000C;
        private const int BM_CLICK = 0x00F5;
        /// <summary>
        /// Standard dialog ID of the OK button, fetched from the file dialog with GetDlgItem.
        /// </summary>
        private const int IDOK = 1;
        /// <summary>
        /// Limits each single WaitForAsync poll, not a whole call. TryLoadPacAsync waits twice, so
        /// it can take about 20 s before returning false.
        /// </summary>
        private const int TimeoutMs = 10_000;

        /// <summary>
        /// Callback for both enumerations. Returning false stops the enumeration, which the finders
        /// do as soon as they have a match.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr dialog, int id);

        /// <summary>
        /// This overload marshals lParam as a pointer to a UTF-16 string, which WM_SETTEXT needs.
        /// The IntPtr overload below serves messages without a payload, such as BM_CLICK.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static async Task<bool> TryLoadPacAsync(Process? engine, string pacPath)
        {
            // A null or exited process makes FindMainWindow return zero on every poll, so this
            // waits the full timeout before giving up.
            var main = await WaitForAsync(() => FindMainWindow(engine));
            var load = main == IntPtr.Zero ? IntPtr.Zero : FindChild(main, "Button", "Load");
            if (load == IntPtr.Zero)
                return false;

            Click(load);
            // engine is non-null here: a load button was found, which needs a main window, and
            // FindMainWindow gives one only for a live process. #32770 is the class of standard
            // Windows dialogs, the common file dialog included.
            var dialog = await WaitForAsync(() => FindProcessWindow(engine!, "#32770"));
            // The first Edit descendant with any caption is taken as the file-name box. Class
            // names are compared exactly and case-sensitively.
            var fileNameEdit = dialog == IntPtr.Zero ? IntPtr.Zero : FindChild(dialog, "Edit", null);
            if (fileNameEdit == IntPtr.Zero)
                return false;

            // Setting the text replaces whatever the dialog had pre-filled. The return value is
            // not checked, so the OK click follows either way.
            SendMessage(fileNameEdit, WM_SETTEXT, IntPtr.Zero, pacPath);
            var okButton = GetDlgItem(dialog, IDOK);
            if (okButton == IntPtr.Zero)
                return false;

            Click(okButton);
            // True only means the OK click was sent, not that the engine accepted the file.
            return true;
        }

        public static async Task<bool> TryStartAsync(Process? engine)
        {
            var main = await WaitForAsync(() => FindMainWindow(engine));
            var start = main == IntPtr.Zero ? IntPtr.Zero : FindChild(main, "Button", "Start");
            if (start == IntPtr.Zero)
                return false;

            Click(start);
            return true;
        }

        private static void Click(IntPtr button) => SendMessage(button, BM_CLICK, IntPtr.Zero, IntPtr.Zero);

        private static IntPtr FindMainWindow(Process? engine)
        {
            if (engine == null || engine.HasExited)
                return IntPtr.Zero;

            // Refresh drops the Process object's cached data; without it MainWindowHandle could
            // keep returning the zero it held before the window appeared.
            engine.Refresh();
            return engine.MainWindowHandle;
        }

        private static IntPtr FindProcessWindow(Process engine, string className)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out var pid);
                // The window must belong to the engine's process id and be visible, so a hidden
                // dialog of the same class is skipped.
                if (pid == engine.Id && IsWindowVisible(hWnd) && ReadClass(hWnd) == className)
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// First descendant of the given class whose caption contains the text (any caption when
        /// the text is null), ignoring case and the accelerator ampersand.
        /// </summary>
        private static IntPtr FindChild(IntPtr parent, string className, string? captionPart)
        {
            IntPtr found = IntPtr.Zero;
            EnumChildWindows(parent, (hWnd, _) =>
            {
                if (ReadClass(hWnd) != className)
                    return true;

                // A caption longer than 255 characters is cut, which matters only if the searched
                // text lies past that point.
                var text = new StringBuilder(256);
                GetWindowText(hWnd, text, text.Capacity);
                // A caption "&Load PAC" becomes "Load PAC" and matches "Load". "Reload" would
                // match too, since this is a substring test.
                if (captionPart == null || text.ToString().Replace("&", "").IndexOf(captionPart, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        private static string ReadClass(IntPtr hWnd)
        {
            var name = new StringBuilder(256);
            GetClassName(hWnd, name, name.Capacity);
            return name.ToString();
        }

        private static async Task<IntPtr> WaitForAsync(Func<IntPtr> find)
        {
            var sw = Stopwatch.StartNew();
            IntPtr handle;
            // The search runs once before any delay, so a window already present is found at once.
            // After the timeout the last result, still zero, is returned. That gives about 40
            // attempts at 250 ms.
            while ((handle = find()) == IntPtr.Zero && sw.ElapsedMilliseconds < TimeoutMs)
                await Task.Delay(250);
            return handle;
        }
    }
}
