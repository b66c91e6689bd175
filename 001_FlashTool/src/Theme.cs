namespace FlashTool;

/// <summary>
/// Applies the light or dark palette to a window: the form's colours, which child controls
/// without colours of their own inherit, and every text box's, since text boxes keep their own.
/// </summary>
public static class Theme
{
    public static AppTheme Current { get; private set; } = AppTheme.Light;

    public static void Apply(Control root, AppTheme theme)
    {
        Current = theme;
        bool dark = theme == AppTheme.Dark;
        root.BackColor = dark ? Color.FromArgb(32, 32, 36) : Color.FromArgb(245, 246, 247);
        root.ForeColor = dark ? Color.Gainsboro : Color.FromArgb(30, 30, 30);
        ApplyToTextBoxes(root, dark);
    }

    private static void ApplyToTextBoxes(Control parent, bool dark)
    {
        foreach (Control child in parent.Controls)
        {
            // LogView's item colours are meant for a light box, so the light theme gives every
            // text box, the log included, a white background.
            if (child is TextBoxBase)
            {
                child.BackColor = dark ? Color.FromArgb(24, 24, 28) : Color.White;
                child.ForeColor = dark ? Color.Gainsboro : Color.FromArgb(30, 30, 30);
            }

            ApplyToTextBoxes(child, dark);
        }
    }
}
