// Stand-in for the TaskDialog family (.NET 5+ WinForms), which net48 and Mono lack: a plain modal
// Form with the page's heading, text, icon and buttons. Called members only; fixed sizes, since
// AutoSize layouts clip under Mono.
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms;

public enum TaskDialogIcon { None, Information, Warning, Error }

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public sealed class TaskDialogButton
{
    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public static TaskDialogButton OK => new("OK");

    public string Text { get; }
    /// <summary>
    /// Enabled and AllowCloseDialog are read-only here and set once by the constructor; in .NET
    /// WinForms both are settable.
    /// </summary>
    public bool Enabled { get; }
    public bool AllowCloseDialog { get; }
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon Icon { get; set; }
    public Collection<TaskDialogButton> Buttons { get; } = new();
}

public static class TaskDialog
{
    /// <summary>
    /// Shows the page modally and returns the button that closed it; closing the window another
    /// way returns the last button.
    /// </summary>
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        TaskDialogButton? result = null;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(460, 200),
            StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner
                ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen
        };

        var icon = page.Icon switch
        {
            TaskDialogIcon.Information => SystemIcons.Information,
            TaskDialogIcon.Warning => SystemIcons.Warning,
            TaskDialogIcon.Error => SystemIcons.Error,
            _ => null
        };
        if (icon != null)
            form.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Location = new Point(16, 16), Size = new Size(32, 32) });

        form.Controls.Add(new Label
        {
            Text = page.Heading ?? "",
            Font = new Font(form.Font.FontFamily, 11f, FontStyle.Bold),
            Location = new Point(60, 16),
            Size = new Size(384, 26)
        });
        form.Controls.Add(new Label { Text = page.Text ?? "", Location = new Point(60, 46), Size = new Size(384, 96) });

        int x = form.ClientSize.Width - 16;
        // With an empty Buttons collection no button is drawn here, unlike .NET, whose task dialog
        // then shows an OK button; the method still returns a new OK button.
        for (int i = page.Buttons.Count - 1; i >= 0; i--)
        {
            var pageButton = page.Buttons[i];
            var button = new Button { Text = pageButton.Text, Enabled = pageButton.Enabled, Size = new Size(130, 30) };
            x -= button.Width;
            button.Location = new Point(x, form.ClientSize.Height - 44);
            x -= 8;
            button.Click += (_, _) =>
            {
                result = pageButton;
                if (pageButton.AllowCloseDialog)
                    form.Close();
            };
            form.Controls.Add(button);
        }

        form.ShowDialog(owner);
        return result ?? page.Buttons.LastOrDefault() ?? TaskDialogButton.OK;
    }
}
