using System.Windows.Forms;

namespace FlashTool
{
    /// <summary>
    /// Extension methods pour gérer l'expansion/contraction des panels
    /// </summary>
    public static class PanelExtensions
    {
        /// <summary>
        /// Déplie ou replie un panel verticalement
        /// </summary>
        public static void ToggleCollapse(this Panel panel, bool open, int height)
        {
            // A null panel is a no-op rather than an error.
            if (panel == null) return;
            
            panel.SuspendLayout();
            // Height 0 hides the content but keeps the panel in the layout. Disabling it also
            // keeps its controls from taking focus while it is closed.
            panel.Height = open ? height : 0;
            panel.Enabled = open;
            panel.ResumeLayout(true);
            
            // Forcer le redessin du parent pour s'assurer que le changement s'applique
            if (panel.Parent is Panel parentPanel)
            {
                // Only a Panel parent is re-laid out and repainted here. Any other kind of
                // container is left to its own layout pass.
                parentPanel.PerformLayout();
                parentPanel.Invalidate(true);
            }
        }

        /// <summary>
        /// Déplie ou replie un panel horizontalement
        /// </summary>
        public static void ToggleCollapseRight(this Panel panel, bool open, int width)
        {
            if (panel == null) return;
            
            panel.SuspendLayout();
            // Same rule as the vertical case, applied to width.
            panel.Width = open ? width : 0;
            panel.Enabled = open;
            panel.ResumeLayout(true);
            
            if (panel.Parent is Panel parentPanel)
            {
                parentPanel.PerformLayout();
                parentPanel.Invalidate(true);
            }
        }

        /// <summary>
        /// Approche robuste pour rafraîchir l'affichage d'une zone de texte
        /// </summary>
        public static void RefreshTextBoxViewport(this TextBox textBox)
        {
            // The caret is moved to the end before scrolling, so the last line comes into view and
            // the user's caret position is replaced.
            if (textBox == null) return;
            
            // Place le curseur à la fin
            textBox.SelectionStart = textBox.TextLength;
            
            // Scroll vers le bas
            textBox.ScrollToCaret();
        }
    }
}
