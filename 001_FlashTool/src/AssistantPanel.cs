/*
 * Builds a light-grey, top-docked panel that shows a row of four status badges above a title, a
 * read-only multi-line box of steps and a highlighted next-action line. Callers reach the controls
 * through the public properties and change them through UpdateBadge, UpdateSteps and
 * UpdateNextAction. The panel and its inner containers auto-size, so a new height for the steps
 * box changes the height of the whole panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FlashTool
{
    public class AssistantPanel : Panel
    {
        /// <summary>
        /// Holds the badges in one left-to-right row with wrapping off, so four 140 px badges with
        /// 8 px right margins need about 592 px and never move to a second row.
        /// </summary>
        private readonly FlowLayoutPanel _badgesPanel;
        private readonly Panel _contentPanel;
        
        /// <summary>
        /// Set once in the constructor and never replaced; callers pass these labels back to
        /// UpdateBadge to change their look.
        /// </summary>
        public Label BadgePhone { get; private set; }
        public Label BadgeDrivers { get; private set; }
        public Label BadgeFirmware { get; private set; }
        public Label BadgeReady { get; private set; }
        public Label TitleLabel { get; private set; }
        public TextBox StepsTextBox { get; private set; }
        public Label NextActionLabel { get; private set; }

        public AssistantPanel()
        {
            this.Name = "panelAssistant";
            this.Dock = DockStyle.Top;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(16, 12, 16, 12);
            this.BackColor = Color.FromArgb(248, 249, 250);

            _badgesPanel = new FlowLayoutPanel
            {
                Name = "flowBadges",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 0, 0, 8),
                Margin = new Padding(0, 0, 0, 8)
            };

            // The badges appear left to right in the order they are added below, not in this
            // creation order: drivers, firmware, phone, ready.
            BadgeDrivers = CreateBadge("🧩 Pilotes", "En attente...");
            BadgeFirmware = CreateBadge("📦 Firmware", "En attente...");
            BadgePhone = CreateBadge("📱 Téléphone", "Non détecté");
            BadgeReady = CreateBadge("✅ Prêt", "Non");

            _badgesPanel.Controls.Add(BadgeDrivers);
            _badgesPanel.Controls.Add(BadgeFirmware);
            _badgesPanel.Controls.Add(BadgePhone);
            _badgesPanel.Controls.Add(BadgeReady);
            this.Controls.Add(_badgesPanel);

            _contentPanel = new Panel
            {
                Name = "panelAssistantContent",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0)
            };

            TitleLabel = new Label
            {
                Name = "lblAssistantTitle",
                Text = "📋 Assistant Flash - Étapes à suivre",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 8)
            };
            _contentPanel.Controls.Add(TitleLabel);

            // Starts at 200 px high; UpdateSteps later clamps its height to between 120 and 280
            // px, and the vertical scroll bar shows any text beyond that.
            StepsTextBox = new TextBox
            {
                Name = "txtAssistantSteps",
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(248, 249, 250),
                ForeColor = Color.FromArgb(50, 50, 50),
                Font = new Font("Segoe UI", 9.5f),
                Dock = DockStyle.Top,
                Height = 200,
                ScrollBars = ScrollBars.Vertical,
                Text = "Chargement des instructions..."
            };
            _contentPanel.Controls.Add(StepsTextBox);

            // Fixed at 36 px because AutoSize is off, and the 8 px top padding leaves 28 px for
            // the text.
            NextActionLabel = new Label
            {
                Name = "lblNextAction",
                Text = "👉 Étape suivante : ...",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.DarkOrange,
                AutoSize = false,
                Height = 36,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 8, 0, 0)
            };
            _contentPanel.Controls.Add(NextActionLabel);

            this.Controls.Add(_contentPanel);

            // Top-docked controls stack from the last added: reversing that order puts the badges
            // above the content, and the title above the steps and the next action.
            _badgesPanel.SendToBack();
            TitleLabel.SendToBack();
            NextActionLabel.BringToFront();
        }

        /// <summary>
        /// Builds a fixed 140 by 48 px label with the title on one line and the value on the next;
        /// UpdateBadge rewrites the text in the same two-line form.
        /// </summary>
        private Label CreateBadge(string title, string value)
        {
            var badge = new Label
            {
                Text = title + "\n" + value,
                AutoSize = false,
                Width = 140,
                Height = 48,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5f),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(100, 100, 100),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 8, 0),
                Padding = new Padding(4)
            };
            return badge;
        }

        /// <summary>
        /// Any state other than the four listed falls back to the white and grey colours a new
        /// badge starts with, so it resets a badge to its initial look.
        /// </summary>
        public void UpdateBadge(Label badge, string title, string value, BadgeState state)
        {
            badge.Text = title + "\n" + value;
            var (bgColor, fgColor, icon) = state switch
            {
                BadgeState.Ok => (Color.FromArgb(220, 252, 231), Color.FromArgb(22, 101, 52), "✅"),
                BadgeState.Warning => (Color.FromArgb(254, 249, 195), Color.FromArgb(133, 77, 14), "⚠️"),
                BadgeState.Error => (Color.FromArgb(254, 226, 226), Color.FromArgb(153, 27, 27), "❌"),
                BadgeState.Busy => (Color.FromArgb(219, 234, 254), Color.FromArgb(29, 78, 216), "🔄"),
                _ => (Color.White, Color.FromArgb(100, 100, 100), "⏳")
            };
            badge.BackColor = bgColor;
            badge.ForeColor = fgColor;
        }

        public void UpdateSteps(string stepsText)
        {
            StepsTextBox.Text = stepsText;
            // Ajuster la hauteur dynamiquement
            using var g = StepsTextBox.CreateGraphics();
            // Measures the wrapped text at 20 px less than the box width, which gives its height
            // when it is laid out in that width.
            var textSize = g.MeasureString(stepsText, StepsTextBox.Font, StepsTextBox.Width - 20);
            // Adds 20 px and clamps to 120..280; for example, a measured height of 50 gives 70 and
            // then 120, and a measured height of 400 gives 420 and then 280.
            var newHeight = Math.Max(120, Math.Min(280, (int)textSize.Height + 20));
            // Skips changes of 10 px or less: a box at 200 px stays the same for a new height of
            // 205, which avoids a relayout for a small difference.
            if (Math.Abs(StepsTextBox.Height - newHeight) > 10)
            {
                StepsTextBox.Height = newHeight;
            }
        }

        /// <summary>
        /// The colour switches between the constructor's default orange and green, depending on
        /// whether the caller reports the tool as ready.
        /// </summary>
        public void UpdateNextAction(string text, bool isReady)
        {
            NextActionLabel.Text = text;
            NextActionLabel.ForeColor = isReady ? Color.DarkGreen : Color.DarkOrange;
        }
    }
}
