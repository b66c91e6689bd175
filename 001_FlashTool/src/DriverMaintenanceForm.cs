/*
 * The form owns no driver logic: it receives a loader that builds a DriverMaintenanceViewModel and
 * a set of action delegates. On Load, and again after every button action, ReloadAsync awaits the
 * loader and Render discards all content before rebuilding it from the model. Each button carries
 * a string value in its Tag. RunActionAsync looks that value up in the action table, and any value
 * not found there goes to the resource opener. Positions are hand-computed from RowWidth and
 * CardW, so changing either means rechecking the offsets in Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlashTool;

/// <summary>
/// Centre de maintenance drivers : affiche le view-model et renvoie chaque action vers MainForm.
/// Fixed sizes only: AutoSize layouts clip under Mono.
/// </summary>
public sealed class DriverMaintenanceForm : Form
{
    private const int RowWidth = 860; // width of a full row
    /// <summary>
    /// (860 - 10) / 2 = 425. Each box adds a 10-pixel right margin, so two cards take 870, the same
    /// as one full row.
    /// </summary>
    private const int CardW = (RowWidth - 10) / 2;

    private readonly Func<Task<DriverMaintenanceViewModel>> _load;
    /// <summary>
    /// Keys are the values buttons carry in their Tag. The folder action is synchronous and is
    /// wrapped to return a completed task.
    /// </summary>
    private readonly Dictionary<string, Func<Task>> _actions;
    private readonly Action<string> _openResource;
    private readonly FlowLayoutPanel _content;
    /// <summary>
    /// This list is cleared and refilled on each Render, so RunActionAsync only ever disables
    /// buttons that are on screen.
    /// </summary>
    private readonly List<Button> _actionButtons = new();

    public DriverMaintenanceForm(
        Func<Task<DriverMaintenanceViewModel>> load,
        Func<Task> audit,
        Func<Task> checkDevCon,
        Func<Task> fastReinstall,
        Func<Task> hardClean,
        Action openFolder,
        Action<string> openResource)
    {
        _load = load;
        _openResource = openResource;
        _actions = new Dictionary<string, Func<Task>>
        {
            ["audit"] = audit,
            ["check-devcon"] = checkDevCon,
            ["fast-reinstall"] = fastReinstall,
            ["hard-clean"] = hardClean,
            ["open-maintenance"] = () => { openFolder(); return Task.CompletedTask; }
        };

        Text = "Maintenance drivers";
        StartPosition = FormStartPosition.CenterParent;
        // 860 + 50 = 910 leaves room for the 12-pixel padding on both sides plus a vertical scroll
        // bar beside 870-wide rows.
        ClientSize = new Size(RowWidth + 50, 720);
        MinimumSize = new Size(RowWidth + 66, 400);
        BackColor = Color.FromArgb(243, 244, 246);
        Font = new Font("Segoe UI", 9f);

        // Full-width boxes take a row each; two cards fit side by side.
        _content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(12)
        };
        Controls.Add(_content);
        // This placeholder is disposed by the first Render.
        AddLabel(_content, "Chargement…", RowWidth, 30, Font, Color.Gray);

        Load += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync() => Render(await _load());

    private async Task RunActionAsync(string value)
    {
        // Every action button stays disabled until the reloaded model is rendered.
        foreach (var button in _actionButtons) button.Enabled = false;
        try
        {
            // Any value without an entry in the action table, such as one from a suggestion, is
            // handed to the resource opener.
            if (_actions.TryGetValue(value, out var action)) await action();
            else _openResource(value);
        }
        finally
        {
            // Reloading in finally refreshes the view even when the action throws. That exception
            // still propagates once the reload finishes.
            await ReloadAsync();
        }
    }

    private void Render(DriverMaintenanceViewModel vm)
    {
        // The window may have been closed while an action was running.
        if (IsDisposed) return;

        Text = "Maintenance drivers - " + vm.MachineName;
        var bold = new Font(Font, FontStyle.Bold);
        _content.SuspendLayout();
        // The controls are copied to a list first because disposing a control removes it from the
        // collection being iterated.
        foreach (var old in _content.Controls.Cast<Control>().ToList()) old.Dispose();
        _actionButtons.Clear();

        AddLabel(_content, "Maintenance drivers - " + vm.MachineName, RowWidth, 32, new Font(Font.FontFamily, 14f, FontStyle.Bold), Color.FromArgb(20, 20, 24));

        var banner = AddBox(_content, RowWidth, 96, vm.BannerTone);
        AddLabel(banner, vm.BannerTitle, RowWidth - 32, 44, new Font(Font.FontFamily, 11f, FontStyle.Bold), ToneColor(vm.BannerTone), 16, 8);
        AddLabel(banner, vm.BannerDetail, RowWidth - 32, 36, Font, Color.FromArgb(60, 60, 66), 16, 54);

        // Guide: title, detail and one box per step (three in practice).
        var guide = AddBox(_content, RowWidth, 224, vm.GuideTone);
        AddLabel(guide, vm.GuideTitle, RowWidth - 32, 22, bold, ToneColor(vm.GuideTone), 16, 8);
        AddLabel(guide, vm.GuideDetail, RowWidth - 32, 38, Font, Color.FromArgb(60, 60, 66), 16, 32);
        // (860 - 52) / 3 = 269. With a 10-pixel gap the steps start at x = 16, 295 and 574, so the
        // third ends at 843, inside the 860-wide box.
        int stepW = (RowWidth - 52) / 3;
        for (int i = 0; i < vm.GuideSteps.Count; i++)
        {
            var step = vm.GuideSteps[i];
            var box = new Panel
            {
                Bounds = new Rectangle(16 + i * (stepW + 10), 76, stepW, 136),
                BackColor = step.IsCurrent ? Tint(ToneColor(vm.GuideTone)) : Color.FromArgb(246, 247, 249)
            };
            guide.Controls.Add(box);
            string mark = step.IsComplete ? "✓ " : step.IsCurrent ? "▶ " : "";
            AddLabel(box, mark + step.Title, stepW - 16, 22, bold, Color.FromArgb(20, 20, 24), 8, 6);
            AddLabel(box, step.Detail, stepW - 16, 64, Font, Color.FromArgb(60, 60, 66), 8, 30);
            AddButton(box, step.ActionLabel, step.ActionTarget, step.ActionEnabled, step.IsCurrent, 8, 98, stepW - 16);
        }

        AddLabel(_content, "Suggestions", RowWidth, 26, bold, Color.FromArgb(20, 20, 24));
        foreach (var s in vm.Suggestions)
        {
            var box = AddBox(_content, RowWidth, 78, s.Tone);
            AddLabel(box, s.Title, RowWidth - 230, 22, bold, ToneColor(s.Tone), 16, 8);
            AddLabel(box, s.Detail, RowWidth - 230, 42, Font, Color.FromArgb(60, 60, 66), 16, 30);
            // The label column is 630 wide from x = 16, ending at 646. The button spans from 660
            // to 844.
            AddButton(box, s.ActionLabel, s.ActionValue, true, s.Primary, RowWidth - 200, 24, 184);
        }

        AddLabel(_content, "Etat detaille", RowWidth, 26, bold, Color.FromArgb(20, 20, 24));
        foreach (var c in vm.Cards)
        {
            var box = AddBox(_content, CardW, 214, c.Tone);
            AddLabel(box, c.Title, CardW - 32, 20, bold, Color.FromArgb(20, 20, 24), 16, 8);
            AddLabel(box, c.Status, CardW - 32, 20, bold, ToneColor(c.Tone), 16, 30);
            AddLabel(box, c.Summary, CardW - 32, 34, Font, Color.Gray, 16, 52);
            AddLabel(box, c.Detail, CardW - 32, 80, Font, Color.FromArgb(60, 60, 66), 16, 88);
            AddButton(box, c.ActionLabel, c.ActionValue, c.ActionEnabled, false, 16, 174, 184);
        }
        _content.ResumeLayout();
    }

    private static Panel AddBox(Control parent, int width, int height, DriverMaintenanceTone tone)
    {
        var box = new Panel { Size = new Size(width, height), BackColor = Color.White, Margin = new Padding(0, 0, 10, 10) };
        // Coloured strip, 6 pixels wide, down the left edge of the box.
        box.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 6, height), BackColor = ToneColor(tone) });
        parent.Controls.Add(box);
        return box;
    }

    private static void AddLabel(Control parent, string text, int width, int height, Font font, Color color, int x = 0, int y = 0)
    {
        parent.Controls.Add(new Label
        {
            Text = text,
            Bounds = new Rectangle(x, y, width, height),
            Margin = new Padding(0, 0, 10, 4),
            Font = font,
            ForeColor = color,
            AutoEllipsis = true
        });
    }

    private void AddButton(Control parent, string? label, string? value, bool enabled, bool primary, int x, int y, int width)
    {
        // A blank label means the item has no action, so no button is added and none is tracked.
        if (string.IsNullOrWhiteSpace(label)) return;
        var button = new Button
        {
            Text = label,
            Tag = value,
            Bounds = new Rectangle(x, y, width, 30),
            Enabled = enabled && !string.IsNullOrWhiteSpace(value),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(0, 120, 212) : Color.FromArgb(230, 232, 236),
            ForeColor = primary ? Color.White : Color.FromArgb(20, 20, 24)
        };
        button.FlatAppearance.BorderSize = 0;
        // The null-forgiving operator is sound because a button is enabled, and so clickable, only
        // when its value is non-blank.
        button.Click += async (_, _) => await RunActionAsync(value!);
        _actionButtons.Add(button);
        parent.Controls.Add(button);
    }

    private static Color ToneColor(DriverMaintenanceTone tone) => tone switch
    {
        DriverMaintenanceTone.Info => Color.FromArgb(0, 120, 212),
        DriverMaintenanceTone.Success => Color.FromArgb(34, 139, 34),
        DriverMaintenanceTone.Warning => Color.FromArgb(214, 128, 0),
        DriverMaintenanceTone.Danger => Color.FromArgb(200, 40, 40),
        _ => Color.FromArgb(110, 116, 125)
    };

    // A pale version of a tone for the current guide step.
    private static Color Tint(Color c) => Color.FromArgb(255 - (255 - c.R) / 8, 255 - (255 - c.G) / 8, 255 - (255 - c.B) / 8);
}
