/*
 * Borderless, semi-transparent WinForms panel that shows three lines: character, CPU/RAM and next
 * event. CreateParams adds extended styles so the window does not take focus, has no taskbar entry
 * and lets mouse input pass through, and ShowWithoutActivation keeps Show from activating it.
 * Callers push text through UpdateInfo or SetNextEventText. The flag set by SetShowCharName
 * changes what UpdateInfo writes, while the auto-hide flag is only stored and exposed here.
 * SetCompactMode hides the metrics line, shrinks the form and rebuilds the rounded Region to fit
 * the new size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dashboard.Services
{
    public class GameOverlayForm : Form
    {
        private Label _lblCharName;
        private Label _lblMetrics;
        private Label _lblNextEvent;

        // Win32 extended styles
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private bool _isCompact = false;

        protected override CreateParams CreateParams
        {
            get
            {
                // Read when the window handle is created, so the added styles take effect only for
                // handles created after that point.
                var cp = base.CreateParams;
                // Add WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TRANSPARENT to prevent focus stealing, taskbar entry and mouse capture
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT;
                return cp;
            }
        }

        private bool _showCharName = true;
        private bool _autoHideOnHover = true;

        public GameOverlayForm()
        {
            // Default initialization
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = false; // Set to false so it does not block interactions for foreground window
            BackColor = Color.FromArgb(12, 14, 18);
            Opacity = 0.85;
            // A height of 48 fits three rows of 14–15 px at y 2, 16 and 30, and SetCompactMode
            // switches between this size and a height of 34.
            Size = new Size(230, 48);

            // Character Name (Yellow)
            _lblCharName = new Label
            {
                ForeColor = Color.FromArgb(232, 182, 33),
                Font = new Font("Tahoma", 7.0f, FontStyle.Bold),
                AutoSize = false,
                Location = new Point(5, 2),
                Size = new Size(228, 14),
                BackColor = Color.Transparent,
                Text = "Char: None"
            };

            // CPU & RAM
            _lblMetrics = new Label
            {
                ForeColor = Color.White,
                Font = new Font("Tahoma", 7.0f),
                AutoSize = false,
                Location = new Point(5, 16),
                Size = new Size(228, 14),
                BackColor = Color.Transparent,
                Text = "CPU: 0% | RAM: 0MB"
            };

            // Next Event
            _lblNextEvent = new Label
            {
                ForeColor = Color.White,
                Font = new Font("Tahoma", 7.0f),
                AutoSize = false,
                Location = new Point(5, 30),
                Size = new Size(228, 15),
                BackColor = Color.Transparent,
                Text = "Event: --"
            };

            // The labels are fixed-size children placed by hand; nothing re-lays them out on
            // resize except SetCompactMode.
            Controls.Add(_lblCharName);
            Controls.Add(_lblMetrics);
            Controls.Add(_lblNextEvent);

            // Rounded corners
            ApplyRoundedCorners(5);
        }

        public bool ShowCharName => _showCharName;
        public bool AutoHideOnHover => _autoHideOnHover;

        public void SetShowCharName(bool show)
        {
            _showCharName = show;
        }

        public void SetAutoHideOnHover(bool enable)
        {
            _autoHideOnHover = enable;
        }

        public void UpdateInfo(string charName, string stats, double cpu, long ramMb, string nextEvent)
        {
            if (_showCharName)
            {
                // For example, charName "Hero" and stats "Lv 50" give "Hero - Lv 50", and null or
                // empty stats give just "Hero".
                _lblCharName.Text = string.IsNullOrEmpty(stats) ? charName : $"{charName} - {stats}";
            }
            else
            {
                // With the name hidden, only stats are shown, or "Game Status" when there are
                // none.
                _lblCharName.Text = string.IsNullOrEmpty(stats) ? "Game Status" : stats;
            }
            // cpu uses default double formatting, so 12.5 shows as "CPU: 12.5% | RAM: 512 MB" and
            // is written with the current culture's decimal separator.
            _lblMetrics.Text = $"CPU: {cpu}% | RAM: {ramMb} MB";
            // Null or empty shows "Next Event: --", which replaces the shorter "Event: --"
            // placeholder set in the constructor.
            _lblNextEvent.Text = string.IsNullOrEmpty(nextEvent) ? "Next Event: --" : $"Next Event: {nextEvent}";
        }

        public void SetNextEventText(string nextEvent)
        {
            // Uses the same format as UpdateInfo, so the event line can be refreshed alone without
            // touching the other labels.
            _lblNextEvent.Text = string.IsNullOrEmpty(nextEvent) ? "Next Event: --" : $"Next Event: {nextEvent}";
        }

        public bool IsCompact => _isCompact;

        public void SetCompactMode(bool compact)
        {
            // Returning early skips the relayout and avoids building a new Region when the mode is
            // unchanged.
            if (_isCompact == compact) return;

            _isCompact = compact;
            if (_isCompact)
            {
                _lblMetrics.Visible = false;
                // The event line moves up into the metrics row at y 16, so the 34 px form has no
                // gap.
                _lblNextEvent.Location = new Point(5, 16);
                Size = new Size(230, 34);
            }
            else
            {
                _lblMetrics.Visible = true;
                _lblNextEvent.Location = new Point(5, 30);
                Size = new Size(230, 48);
            }

            // The Region was computed from the old Width and Height, so it must be rebuilt after
            // the resize or the visible shape would keep the old outline.
            ApplyRoundedCorners(5);
        }

        /// <summary>
        /// Clips the window to a rounded rectangle built from four quarter-circle arcs, one per
        /// corner, joined by straight edges.
        /// </summary>
        private void ApplyRoundedCorners(int radius)
        {
            int width = Width;
            int height = Height;

            // Skips the work when the form has no area, since arcs on a zero or negative size
            // would make no usable shape.
            if (width <= 0 || height <= 0) return;

            using (GraphicsPath path = new GraphicsPath())
            {
                // With radius 5 the corner squares are 10 px, so on a 230×48 form the arcs sit at
                // x 0 and 220 and at y 0 and 38.
                int diameter = radius * 2;
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(width - diameter, 0, diameter, diameter, 270, 90);
                path.AddArc(width - diameter, height - diameter, diameter, diameter, 0, 90);
                path.AddArc(0, height - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();

                Region = new Region(path);
            }
        }

        /// <summary>
        /// Keeps Show from activating the overlay, which works together with WS_EX_NOACTIVATE to
        /// leave focus in the game window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
    }
}
