/*
 * A fixed-size selection card that shows a picture and three lines of text and raises Selected
 * when any of its parts is clicked, its button is pressed, or Enter or Space is pressed while
 * focus is inside it. Mouse enter and leave handlers on the card and its child controls, together
 * with focus changes, all call SetHover. SetHover stores the highlight flag and the background
 * tint, and OnPaint reads the flag to pick the border colour. The second constructor builds the
 * texts from a manifest target and routes every selection to an async callback.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlashTool
{
    public sealed class ModelCard : UserControl
    {
        private readonly PictureBox _pic;
        private readonly Label _lblTitle;
        private readonly Label _lblSub;
        private readonly Label _lblFw;
        private readonly Button _btnSelect;

        public string ModelId { get; }
        public string ModelLabel { get; }

        /// <summary>
        /// Handlers receive the card itself, so one handler can serve many cards and read ModelId
        /// or ModelLabel.
        /// </summary>
        public event Action<ModelCard>? Selected;

        private readonly TableLayoutPanel _layout;
        /// <summary>
        /// Written only by SetHover and read by OnPaint, so a highlight change needs a repaint to
        /// show.
        /// </summary>
        private bool _hover;

        public ModelCard(string modelId, string modelLabel)
        {
            ModelId = modelId;
            ModelLabel = modelLabel;

            // Taille fixe
            Size = new Size(240, 280);
            // Equal minimum and maximum sizes pin the card at 240x280, so the row arithmetic below
            // holds whatever the parent's layout does.
            MinimumSize = new Size(240, 280);
            MaximumSize = new Size(240, 280);

            BackColor = Color.White;
            BorderStyle = BorderStyle.None;
            // One pixel all round stays clear of the layout, for the border painted in OnPaint.
            Padding = new Padding(1);
            Margin = new Padding(10);

            TabStop = true;
            Cursor = Cursors.Hand;

            _layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(0),
                Padding = new Padding(10)
            };

            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows are image 150, title 26, subtitle 22, firmware 22, and the rest for the button.
            // Inside the card's 1-pixel border and with padding 10 the content area is 218x258, so
            // the last row gets 258-220 = 38 pixels, enough for the 36-pixel button.
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _pic = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 8),
                TabStop = false
            };

            _lblTitle = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 0, 2)
            };

            _lblSub = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 0, 0)
            };

            _lblFw = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 0, 8)
            };

            // Docked to the bottom with a fixed height, so the button keeps 36 pixels inside the
            // 38-pixel remaining row.
            _btnSelect = new Button
            {
                Text = "Sélectionner",
                Dock = DockStyle.Bottom,
                Height = 36,
                Margin = new Padding(0),
                FlatStyle = FlatStyle.System
            };

            // The button gets its own Click handler and is left out of the list below, so one
            // click on it raises Selected once.
            _btnSelect.Click += (_, _) => Selected?.Invoke(this);

            // Tooltips (affichés seulement si texte tronqué)
            var tip = new ToolTip
            {
                AutoPopDelay = 12000,
                InitialDelay = 400,
                ReshowDelay = 200,
                ShowAlways = true
            };
            Disposed += (_, _) => tip.Dispose();
            // The overflow check runs on every hover, so the tooltip is set to the label's current
            // text whenever it still does not fit.
            _lblTitle.MouseHover += (_, _) => { if (IsEllipsized(_lblTitle)) tip.SetToolTip(_lblTitle, _lblTitle.Text); };
            _lblSub.MouseHover += (_, _) => { if (IsEllipsized(_lblSub)) tip.SetToolTip(_lblSub, _lblSub.Text); };
            _lblFw.MouseHover += (_, _) => { if (IsEllipsized(_lblFw)) tip.SetToolTip(_lblFw, _lblFw.Text); };

            _layout.Controls.Add(_pic, 0, 0);
            _layout.Controls.Add(_lblTitle, 0, 1);
            _layout.Controls.Add(_lblSub, 0, 2);
            _layout.Controls.Add(_lblFw, 0, 3);
            _layout.Controls.Add(_btnSelect, 0, 4);

            Controls.Add(_layout);

            HookHoverRecursive(this);

            // Focus gives the same highlight as the mouse, so tabbing through the cards shows
            // which one Enter or Space will select.
            Enter += (_, _) => SetHover(true);
            Leave += (_, _) => SetHover(false);

            // The picture, the labels and the empty card and layout areas also select the card, so
            // the whole card acts as one click target.
            foreach (var c in new Control[] { this, _layout, _pic, _lblTitle, _lblSub, _lblFw })
                c.Click += (_, _) => Selected?.Invoke(this);
        }

        /// <summary>
        /// Card for a manifest target: shows its texts and hands the target to onSelected each
        /// time the card is selected.
        /// </summary>
        public ModelCard(TargetInfo target, Func<TargetInfo, Task> onSelected)
            : this(target.Id, target.Label)
        {
            // A null, empty or blank version leaves the firmware line empty; version "2.1" gives
            // "Firmware 2.1".
            string firmware = string.IsNullOrWhiteSpace(target.Firmware?.Version) ? "" : $"Firmware {target.Firmware!.Version}";
            SetTexts(target.Label, target.Project, firmware);
            // Selected is an Action, so the Task returned by onSelected is not awaited here; the
            // lambda ignores the card and passes the captured target.
            Selected += card => onSelected(target);
        }

        /// <summary>
        /// Margin returns a Padding struct, so a single side cannot be assigned in place and a
        /// whole new Padding is built from the other three sides.
        /// </summary>
        public int MarginRight
        {
            get => Margin.Right;
            set => Margin = new Padding(Margin.Left, Margin.Top, value, Margin.Bottom);
        }

        public int MarginBottom
        {
            get => Margin.Bottom;
            set => Margin = new Padding(Margin.Left, Margin.Top, Margin.Right, value);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Each control added straight to the card gets the hover handlers for itself and for
            // the children it has at that moment.
            HookHoverRecursive(e.Control);
        }

        private void HookHoverRecursive(Control? c)
        {
            if (c is null) return;

            // Moving from the card onto a child fires a leave on one control and an enter on the
            // other, in either order, so a leave only clears the highlight once the pointer is
            // off the card.
            c.MouseEnter += (_, _) => SetHover(true);
            c.MouseLeave += (_, _) => SetHover(ClientRectangle.Contains(PointToClient(Cursor.Position)));

            foreach (Control child in c.Controls)
                HookHoverRecursive(child);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The key must match exactly, so combinations such as Shift+Enter go to the base
            // class. Returning true marks the key as handled.
            if (keyData == Keys.Enter || keyData == Keys.Space)
            {
                Selected?.Invoke(this);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        public void SetImage(Image? img) => _pic.Image = img;

        public void SetTexts(string title, string subtitle, string firmware)
        {
            _lblTitle.Text = title;
            _lblSub.Text = subtitle;
            _lblFw.Text = firmware;
        }

        /// <summary>
        /// Measures the text at the label's font and compares it with the client width plus a
        /// 2-pixel margin: 150 pixels of text in a 148-pixel label gives 150 &gt; 150, false, while
        /// 151 gives true.
        /// </summary>
        private static bool IsEllipsized(Label lbl)
        {
            using var g = lbl.CreateGraphics();
            var size = g.MeasureString(lbl.Text ?? string.Empty, lbl.Font);
            return size.Width > (lbl.ClientSize.Width + 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The right and bottom edges are drawn on the given coordinates, so a 240-pixel-wide
            // card uses x from 0 to 239 and keeps the whole outline visible.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);

            // The faint 2-pixel outline is drawn first, so the 1-pixel border painted over it
            // leaves a thin shade beside it.
            using (var shadow = new Pen(Color.FromArgb(20, 0, 0, 0), 2))
                e.Graphics.DrawRectangle(shadow, rect);

            using var border = new Pen(_hover ? Color.FromArgb(120, 0, 90, 158) : Color.FromArgb(220, 220, 220));
            e.Graphics.DrawRectangle(border, rect);
        }

        private void SetHover(bool on)
        {
            _hover = on;
            // The labels set no BackColor of their own and the picture box is transparent, so the
            // tint shows across the whole card. Invalidate repaints the border even when the
            // colour is unchanged, for example when focus arrives while the pointer is already
            // over the card.
            BackColor = on ? Color.FromArgb(240, 247, 255) : Color.White;
            Invalidate();
        }
    }
}
