/*
 * Renders a sectioned, colour-coded log into a WinForms RichTextBox and appends only what is new
 * on each pass. Callers add entries through Log, LogToSection or the level helpers. Each entry is
 * stored in its Section, and ScheduleRender then posts one coalesced Render to the UI thread.
 * Render walks the sections in creation order, writes each titled section's header once, then
 * writes its unwritten items. It scrolls down only if the view was at the bottom and the user
 * hasn't pinned it. Mouse and key handlers keep that pin state, and left clicks on header lines
 * toggle collapse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FlashTool;

public sealed class LogView : IDisposable
{
    private readonly RichTextBox _rtb;

    /// <summary>
    /// Both fonts belong to this instance and are disposed in Dispose. Every write through
    /// WriteColored uses one of them.
    /// </summary>
    private readonly Font _regularFont;
    private readonly Font _boldFont;

    // Le RTB reçoit parfois des événements/appels (WM_MOUSEWHEEL, EM_SCROLLCARET, etc.)
    // après sa destruction, notamment pendant la fermeture de l'appli.
    private bool _disposed;

    public bool ShowTimestamps { get; set; } = false;
    public bool AutoScroll { get; set; } = true;
    /// <summary>
    /// When true, a collapsible section whose status becomes Ok collapses, through SetSectionStatus
    /// or EndSection.
    /// </summary>
    public bool AutoCollapseOnSuccess { get; set; } = true;

    /// <summary>
    /// Coalesces renders: while a posted render is queued, further ScheduleRender calls return at
    /// once.
    /// </summary>
    private bool _renderPending;
    private bool _userPinned; // si l'utilisateur remonte, ne pas forcer le bas
    /// <summary>
    /// True from the last scroll gesture until the 400 ms timer fires.
    /// </summary>
    private bool _userScrolling;
    private System.Windows.Forms.Timer? _userScrollTimer;

    /// <summary>
    /// Per-section state. Items accumulate here, and LastRenderedCount marks how many have already
    /// been appended to the box, so Render writes only the tail.
    /// </summary>
    private sealed class Section
    {
        public string Id { get; }
        public string? Title { get; set; }
        /// <summary>
        /// Picks the header colour when the header is written.
        /// </summary>
        public LogView.Level Status { get; set; } = LogView.Level.Info;
        public bool Collapsed { get; set; } = false;
        public bool Collapsible { get; set; } = true;

        public int LastRenderedCount { get; set; } = 0;
        /// <summary>
        /// Set once the header has been appended, so Render never writes a header twice.
        /// </summary>
        public bool HeaderRendered { get; set; } = false;

        public List<LogView.Item> Items { get; } = new();

        public Section(string id) => Id = id;
    }

    public enum Level
    {
        Info,
        Ok,
        Warn,
        Error,
        Debug
    }

    /// <summary>
    /// Time is taken when the message is logged, not when it is rendered, so a delayed render still
    /// shows when the entry arrived.
    /// </summary>
    private readonly record struct Item(
        LogView.Level Level,
        string Message,
        DateTime Time
    );

    /// <summary>
    /// Kept in creation order, which is also the order in which sections appear in the box.
    /// </summary>
    private readonly List<Section> _sections = new();
    /// <summary>
    /// An entry is added each time a header is written and removed only by Clear.
    /// </summary>
    private readonly Dictionary<int, string> _lineToSectionId = new(); // line index -> sectionId (pour clic header)

    /// <summary>
    /// Throws on a null box, then sets the box's look and hooks its click, scroll, key and disposal
    /// events.
    /// </summary>
    public LogView(RichTextBox rtb)
    {
        _rtb = rtb ?? throw new ArgumentNullException(nameof(rtb));

        _regularFont = new Font("Consolas", 9f, FontStyle.Regular);
        _boldFont = new Font("Consolas", 9f, FontStyle.Bold);

        _rtb.ReadOnly = true;
        _rtb.WordWrap = true;
        _rtb.ScrollBars = RichTextBoxScrollBars.Vertical;
        _rtb.DetectUrls = false;
        _rtb.BorderStyle = BorderStyle.FixedSingle;

        _rtb.Font = _regularFont;
        _rtb.BackColor = Color.Black;
        _rtb.ForeColor = Color.White;

        _rtb.MouseDown += Rtb_MouseDown;
        // If the box is disposed first, this instance disposes itself too, so Render stops
        // touching it.
        _rtb.Disposed += Rtb_Disposed;

        // IMPORTANT : désactiver le follow dès qu'on tente de remonter
        _rtb.MouseWheel += (_, _) =>
        {
            // The pin follows the position seen when the wheel event arrives, and reaching the
            // bottom again releases it.
            _userPinned = !IsAtBottom();
            MarkUserScrolling();
        };

        _rtb.KeyDown += (_, e) =>
        {
            // Upward keys always pin. Downward keys pin only while the view is still above the
            // end, so End or Down at the bottom resumes following.
            if (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.Home || e.KeyCode == Keys.Up)
                _userPinned = true;

            if (e.KeyCode == Keys.PageDown || e.KeyCode == Keys.End || e.KeyCode == Keys.Down)
                _userPinned = !IsAtBottom();
        };

        // Barre de défilement / ascenseur : surveillé aussi
        _rtb.VScroll += (_, _) => MarkUserScrolling();
        // Certains déplacements de scroll passent surtout par la souris/barre :
        _rtb.MouseDown += (_, _) => MarkUserScrolling();

        // Every scroll gesture restarts it, so the flag clears 400 ms after the last one.
        _userScrollTimer = new System.Windows.Forms.Timer { Interval = 400 };
        _userScrollTimer.Tick += (_, _) =>
        {
            _userScrolling = false;
            _userScrollTimer!.Stop();
        };
    }

    public void Dispose()
    {
        // Dispose() peut être appelé plusieurs fois (ex: fermeture + boucle).
        // On ne libère qu'une seule fois pour éviter ObjectDisposedException.
        if (_disposed)
            return;

        // Set before teardown so that Render, and a second Dispose coming from the box's Disposed
        // event, return early.
        _disposed = true;

        _userScrollTimer?.Stop();
        _userScrollTimer?.Dispose();
        // The box's scroll handlers stay attached; without a timer they restart nothing.
        _userScrollTimer = null;

        // Eviter que des callbacks d'UI arrivent après Dispose().
        _rtb.MouseDown -= Rtb_MouseDown;
        _rtb.Disposed -= Rtb_Disposed;

        // The fonts are owned by this class, so nothing may use them after this point: a box
        // that lives on goes back to its inherited font, and Render writes nothing more.
        if (!_rtb.IsDisposed) _rtb.Font = null;
        _regularFont.Dispose();
        _boldFont.Dispose();
    }

    /// <summary>
    /// Ties this object's lifetime to the box: disposing the control also tears down the timer and
    /// fonts here.
    /// </summary>
    private void Rtb_Disposed(object? sender, EventArgs e) => Dispose();

    // =========================
    //  API publique
    // =========================

    public void Clear()
    {
        // Resets section state as well as text, so an id reused after Clear starts over with a new
        // header. The follow pin is also released.
        _sections.Clear();
        _lineToSectionId.Clear();
        _rtb.Clear();
        _userPinned = false;
    }

    /// <summary>
    /// A null section routes the entry to the shared "__GLOBAL__" section.
    /// </summary>
    public void Log(LogView.Level level, string message)
        => LogToSection(null, level, message);

    /// <summary>
    /// Collapsed only sticks when the section is collapsible: collapsed true with collapsible false
    /// gives an expanded section. An unknown id creates the section at the end of the list.
    /// </summary>
    public void BeginSection(string id, string title, bool collapsed = false, bool collapsible = true)
    {
        var s = GetOrCreateSection(id);
        s.Title = title;
        s.Collapsed = collapsed && collapsible;
        s.Collapsible = collapsible;
        ScheduleRender();
    }

    /// <summary>
    /// Collapses only when the caller, AutoCollapseOnSuccess and the section all allow it, and the
    /// status is already Ok from SetSectionStatus.
    /// </summary>
    public void EndSection(string id, bool collapseIfSuccess = true)
    {
        var s = GetOrCreateSection(id);

        if (collapseIfSuccess && AutoCollapseOnSuccess && s.Collapsible && s.Status == LogView.Level.Ok)
            s.Collapsed = true;

        ScheduleRender();
    }

    public void SetSectionStatus(string id, LogView.Level status)
    {
        var s = GetOrCreateSection(id);
        s.Status = status;
        // Ok collapses the section straight away, without waiting for EndSection.
        if (AutoCollapseOnSuccess && s.Collapsible && status == LogView.Level.Ok) s.Collapsed = true;
        ScheduleRender();
    }

    public void LogToSection(string? sectionId, LogView.Level level, string message)
    {
        // The global section gets a default title only once. Render never writes its header, so
        // global items appear without one.
        if (sectionId is null)
        {
            sectionId = "__GLOBAL__";
            var g = GetOrCreateSection(sectionId);
            g.Title ??= "Journal";
        }

        // Sections are created on first use, so logging to a new id appends that section after all
        // existing ones.
        var s = GetOrCreateSection(sectionId);
        s.Items.Add(new LogView.Item(level, message, DateTime.Now));
        ScheduleRender();
    }

    public void Info(string msg, string? sectionId = null) => LogToSection(sectionId, LogView.Level.Info, msg);
    public void Ok(string msg, string? sectionId = null) => LogToSection(sectionId, LogView.Level.Ok, msg);
    public void Warn(string msg, string? sectionId = null) => LogToSection(sectionId, LogView.Level.Warn, msg);
    public void Error(string msg, string? sectionId = null) => LogToSection(sectionId, LogView.Level.Error, msg);
    public void Debug(string msg, string? sectionId = null) => LogToSection(sectionId, LogView.Level.Debug, msg);

    public bool HasSection(string id) => _sections.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Win32 edit-control and scrollbar message numbers passed to SendMessage.
    /// </summary>
    private const int EM_GETFIRSTVISIBLELINE = 0x00CE;
    private const int EM_LINESCROLL = 0x00B6;
    private const int WM_VSCROLL = 0x0115;
    private const int SB_TOP = 6;

    /// <summary>
    /// Without a window handle BeginInvoke can't be used, so the render runs at once. Otherwise it
    /// is posted, and the flag clears just before rendering, so calls made while the post is queued
    /// fold into it.
    /// </summary>
    private void ScheduleRender()
    {
        if (_renderPending) return;
        _renderPending = true;

        if (!_rtb.IsHandleCreated)
        {
            _renderPending = false;
            Render();
            return;
        }
        _rtb.BeginInvoke(new Action(() =>
        {
            _renderPending = false;
            Render();
        }));
    }

    /// <summary>
    /// Does nothing before the handle exists. It scrolls the bar to the top and also moves the
    /// caret to index 0.
    /// </summary>
    public void ScrollToTop()
    {
        if (!_rtb.IsHandleCreated) return;

        // WM_VSCROLL : commande directe de la scrollbar (low-level)
        SendMessage(_rtb.Handle, WM_VSCROLL, (IntPtr)SB_TOP, IntPtr.Zero);

        // + caret au début = comportement “fait” côté RichTextBox
        _rtb.SelectionStart = 0;
        _rtb.SelectionLength = 0;
        _rtb.ScrollToCaret();
    }


    /// <summary>
    /// Ordinal, case-sensitive linear search. A miss appends a new section.
    /// </summary>
    private Section GetOrCreateSection(string id)
    {
        var s = _sections.FirstOrDefault(x => x.Id == id);
        if (s is not null) return s;

        s = new Section(id);
        _sections.Add(s);
        return s;
    }

    /// <summary>
    /// Position is sampled before appending, because after new text the view would no longer count
    /// as at the bottom.
    /// </summary>
    private void Render()
    {
        if (_disposed || _rtb.IsDisposed) return;

        var wasAtBottom = IsAtBottom();

        _rtb.SuspendLayout();
        try
        {
            foreach (var s in _sections)
            {
                if (s.Id != "__GLOBAL__" && !s.HeaderRendered && s.Title is not null)
                {
                    WriteSectionHeader(s);
                    s.HeaderRendered = true;
                }

                if (!s.Collapsed)
                {
                    for (int i = s.LastRenderedCount; i < s.Items.Count; i++)
                        WriteItem(s.Items[i]);
                }

                s.LastRenderedCount = s.Items.Count;
            }
        }
        finally
        {
            _rtb.ResumeLayout();
        }

        // With a handle, the scroll is queued to run after this render returns rather than inside
        // it. Without one, it runs directly.
        if (AutoScroll && !_userPinned && wasAtBottom)
        {
            if (_rtb.IsHandleCreated)
                _rtb.BeginInvoke(new Action(() => ScrollToBottom()));
            else
                ScrollToBottom();
        }
    }
    
    private bool IsNearBottom(int tolerancePx = 30)
    {
        var lastChar = Math.Max(0, _rtb.TextLength - 1);
        var pos = _rtb.GetPositionFromCharIndex(lastChar);
        return pos.Y < _rtb.ClientSize.Height + tolerancePx;
    }

    /// <summary>
    /// Puts the caret past the last character and scrolls it into view.
    /// </summary>
    private void ScrollToBottom()
    {
        _rtb.SelectionStart = _rtb.TextLength;
        _rtb.SelectionLength = 0;
        _rtb.ScrollToCaret();
    }

    /// <summary>
    /// Returns 0 before the handle exists. Otherwise it returns the index of the topmost visible
    /// line.
    /// </summary>
    private int GetFirstVisibleLine()
    {
        if (!_rtb.IsHandleCreated) return 0;
        return (int)SendMessage(_rtb.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero);
    }

    private bool IsAtBottom()
    {
        if (!_rtb.IsHandleCreated) return true;

        int first = GetFirstVisibleLine();
        // Estimates visible lines from control height and font height; with a 150 px box and a 15
        // px font that gives 10. Lines are counted as displayed, wrapped ones included, as the
        // first visible line is.
        int visibleLines = Math.Max(1, _rtb.Height / _rtb.Font.Height);
        // The line holding the end of the text, plus one. The empty line after the final newline
        // is counted too.
        int totalLines = _rtb.GetLineFromCharIndex(_rtb.TextLength) + 1;

        return first + visibleLines >= totalLines - 1;
    }

    private void RestoreFirstVisibleLine(int firstLine)
    {
        if (!_rtb.IsHandleCreated) return;

        // optionnel: mettre en haut DURING render pour stabiliser l’état
        SendMessage(_rtb.Handle, WM_VSCROLL, (IntPtr)SB_TOP, IntPtr.Zero);

        int max = Math.Max(0, _rtb.Lines.Length - 1);
        int target = Math.Clamp(firstLine, 0, max);
        if (target > 0)
            SendMessage(_rtb.Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)target);
    }

    /// <summary>
    /// Stop then Start restarts the 400 ms countdown, so the flag stays set during continuous
    /// scrolling.
    /// </summary>
    private void MarkUserScrolling()
    {
        _userScrolling = true;
        _userScrollTimer?.Stop();
        _userScrollTimer?.Start();
    }

    /// <summary>
    /// The line index is taken before appending, at the end of the text, so it is the line the
    /// header text starts on.
    /// </summary>
    private void WriteSectionHeader(Section s)
    {
        // associer header -> sectionId via ligne actuelle
        int headerLineIndex = _rtb.GetLineFromCharIndex(_rtb.TextLength);
        _lineToSectionId[headerLineIndex] = s.Id;

        // The arrow shows the collapse state at the moment the header is written.
        var prefix = s.Collapsed ? "▸" : "▾";
        var title = $"{prefix} {s.Title}";
        var line = title + Environment.NewLine;

        // Info and Debug both fall to the default blue.
        var color = s.Status switch
        {
            Level.Ok => Color.FromArgb(20, 130, 50),
            Level.Warn => Color.FromArgb(200, 120, 0),
            Level.Error => Color.FromArgb(180, 0, 0),
            _ => Color.FromArgb(20, 80, 180)
        };

        WriteColored(line, color, bold: true);

        // ligne séparatrice subtile
        WriteColored(new string('─', 40) + Environment.NewLine, Color.FromArgb(180, 180, 180), false);
    }

    /// <summary>
    /// Writes one line per item: icon, an optional "[HH:mm:ss] " stamp, then the message. For
    /// example, Warn "Low battery" without timestamps gives "⚠️ Low battery".
    /// </summary>
    private void WriteItem(Item it)
    {
        var icon = it.Level switch
        {
            Level.Ok => "✅",
            Level.Warn => "⚠️",
            Level.Error => "⛔",
            Level.Debug => "🧪",
            _ => "ℹ️"
        };

        var color = it.Level switch
        {
            Level.Ok => Color.FromArgb(0, 150, 40),
            Level.Warn => Color.FromArgb(180, 100, 0),
            Level.Error => Color.FromArgb(200, 0, 0),
            Level.Debug => Color.FromArgb(120, 120, 120),
            _ => Color.FromArgb(60, 60, 60)
        };

        var ts = ShowTimestamps ? $"[{it.Time:HH:mm:ss}] " : string.Empty;
        var line = $"{icon} {ts}{it.Message}{Environment.NewLine}";

        WriteColored(line, color, bold: false);
    }

    private void WritePlain(string text)
    {
        _rtb.SelectionColor = _rtb.ForeColor;
        _rtb.SelectionFont = _regularFont;
        _rtb.AppendText(text);
    }

    private void WriteColored(string text, Color color, bool bold)
    {
        // Formatting applies to the selection, so it is moved to the end of the text first.
        _rtb.Select(_rtb.TextLength, 0);
        _rtb.SelectionColor = color;
        _rtb.SelectionFont = bold ? _boldFont : _regularFont;
        _rtb.AppendText(text);
        // Resets the selection font so later appended text does not carry the bold style.
        _rtb.SelectionFont = _regularFont;
    }

    /// <summary>
    /// Only left clicks on lines recorded as headers do anything.
    /// </summary>
    private void Rtb_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;

        // Clic gauche sur une ligne "header" => toggle collapse
        int charIndex = _rtb.GetCharIndexFromPosition(e.Location);
        // Maps the click point to the nearest character, then to that character's line.
        int lineIndex = _rtb.GetLineFromCharIndex(charIndex);

        if (_lineToSectionId.TryGetValue(lineIndex, out var sectionId))
        {
            var s = _sections.FirstOrDefault(x => x.Id == sectionId);
            // Non-collapsible sections ignore clicks.
            if (s is null || !s.Collapsible) return;
            s.Collapsed = !s.Collapsed;
            ScheduleRender();
        }
    }
}
