/*
 * Shows one short-lived notification popup at a time without taking focus. ShowToast marshals to
 * the UI thread, and ShowToastInternal closes any toast still open before creating, positioning
 * and showing the new one. The static _activeToast field holds that single instance, and
 * OnFormClosed clears it. Each toast fades in on a 15 ms timer, waits on a 5 second timer, then
 * fades out and closes itself; a click dismisses it early by starting the fade-out. The height is
 * measured from the message when the toast is built, and OnPaint draws the card, recording the
 * close button's bounds for the mouse handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dashboard.Services
{
    /// <summary>
    /// A borderless, non-activating floating notification window.
    /// Shows an event title and a description message.
    /// </summary>
    public class ToastNotificationForm : Form
    {
        // Track the active open toast to close it and prevent accumulation spam
        private static ToastNotificationForm _activeToast = null;

        /// <summary>
        /// Drives both fades, with _isFadingOut choosing the direction; the display timer hands
        /// over to it for the fade-out.
        /// </summary>
        private readonly Timer _fadeTimer;
        private readonly Timer _displayTimer;
        /// <summary>
        /// Once set to true it is never reset, so a toast that starts fading out can only end by
        /// closing.
        /// </summary>
        private bool _isFadingOut = false;
        private readonly string _title;
        private readonly string _message;

        /// <summary>
        /// The form starts fully transparent at a fixed 400 px width, with a height of at least 90
        /// px. For example, a measured message height of 20 px gives 16 + 24 + 6 + 20 + 16 = 82,
        /// which is raised to 90.
        /// </summary>
        public ToastNotificationForm(string title, string message)
        {
            // Safe fallbacks if strings are somehow empty
            _title = string.IsNullOrWhiteSpace(title) ? "Sample Realm - Dashboard" : title;
            _message = string.IsNullOrWhiteSpace(message) ? "Event / Notification" : message;

            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            this.BackColor = Color.FromArgb(14, 18, 26);
            this.Opacity = 0;

            // Auto-size the window height based on dynamic text length
            int reqHeight = CalculateRequiredHeight(_title, _message, 400);
            this.Size = new Size(400, Math.Max(90, reqHeight));

            // Fade-in animation timer
            _fadeTimer = new Timer { Interval = 15 };
            _fadeTimer.Tick += OnFadeTick;

            // Display duration timer (5 seconds)
            _displayTimer = new Timer { Interval = 5000 };
            // Fires once: it stops itself and starts the fade-out.
            _displayTimer.Tick += (s, e) =>
            {
                _displayTimer.Stop();
                _isFadingOut = true;
                _fadeTimer.Start();
            };

            this.Cursor = Cursors.Hand;
            // A click anywhere on the toast dismisses it, not only a click on the close button.
            this.Click += (s, e) => Dismiss();
        }

        /// <summary>
        /// Static launcher to display an event notification toast.
        /// Automatically closes any lingering old toast.
        /// </summary>
        public static void ShowToast(string title, string message)
        {
            // Errors from invoking on a closing form or from building the toast are swallowed, so
            // a failed notification never reaches the caller.
            try
            {
                // Run on the UI thread if accessible
                if (Application.OpenForms.Count > 0)
                {
                    // The first open form is used only to reach the UI thread. With no open forms,
                    // the toast is created on the calling thread.
                    var parent = Application.OpenForms[0];
                    if (parent.InvokeRequired)
                    {
                        parent.Invoke((MethodInvoker)(() => ShowToastInternal(title, message)));
                        return;
                    }
                }
                ShowToastInternal(title, message);
            }
            catch
            {
                // Silently ignore disposed controls or dismissed forms
            }
        }

        private static void ShowToastInternal(string title, string message)
        {
            try
            {
                // Force dispose/close any preceding toast notification
                if (_activeToast != null)
                {
                    if (!_activeToast.IsDisposed)
                    {
                        try { _activeToast.Close(); } catch { }
                    }
                    _activeToast = null;
                }

                _activeToast = new ToastNotificationForm(title, message);
                // Positioning comes after construction because it reads the final height, and
                // before Show so the toast first appears in place.
                _activeToast.PositionOnScreen();
                _activeToast.Show();
                // The fade starts only after Show; it raises opacity to 0.96 and then starts the
                // display timer.
                _activeToast._fadeTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Tries the bottom-right of the primary work area, then the spot left of the first
        /// visible, non-minimized other form, then the spot above it, and otherwise falls back to
        /// bottom-right. Example: with a 1920×1040 work area at the origin and a 400×90 toast,
        /// bottom-right is (1500, 930). If the other form spans (1200, 500) to (1900, 1030), the
        /// two overlap, so the toast goes left at X = 1200 − 400 − 15 = 785, Y = max(10, min(940,
        /// 930)) = 930.
        /// </summary>
        private void PositionOnScreen()
        {
            var workArea = Screen.PrimaryScreen.WorkingArea;

            // Priority 1: Bottom-right corner of the screen
            int bottomRightX = workArea.Right - this.Width - 20;
            int bottomRightY = workArea.Bottom - this.Height - 20;

            Rectangle proposed = new Rectangle(bottomRightX, bottomRightY, this.Width, this.Height);

            try
            {
                if (Application.OpenForms.Count > 0)
                {
                    Form mainForm = null;
                    foreach (Form frm in Application.OpenForms)
                    {
                        // Only the first matching form is checked for overlap, even if later forms
                        // would also be covered.
                        if (frm != this && frm.Visible && frm.WindowState != FormWindowState.Minimized)
                        {
                            mainForm = frm;
                            break;
                        }
                    }

                    if (mainForm != null)
                    {
                        var mfr = mainForm.Bounds;

                        if (proposed.IntersectsWith(mfr))
                        {
                            // Priority 2: Left beside mainform
                            int besideLeftX = mfr.Left - this.Width - 15;
                            // Lines the toast's bottom up with the other form's bottom, clamped to
                            // at least 10 px below the work-area top and 20 px above its bottom.
                            int besideLeftY = Math.Max(workArea.Top + 10, Math.Min(mfr.Bottom - this.Height, workArea.Bottom - this.Height - 20));

                            // The left spot needs a 10 px margin from the work area's left edge;
                            // if it doesn't fit, the spot above is tried.
                            if (besideLeftX >= workArea.Left + 10)
                            {
                                this.Location = new Point(besideLeftX, besideLeftY);
                                return;
                            }

                            // Priority 3: Above mainform
                            int besideTopX = Math.Max(workArea.Left + 10, Math.Min(mfr.Right - this.Width, workArea.Right - this.Width - 20));
                            int besideTopY = mfr.Top - this.Height - 15;

                            if (besideTopY >= workArea.Top + 10)
                            {
                                this.Location = new Point(besideTopX, besideTopY);
                                return;
                            }
                        }
                    }
                }
            }
            catch { }

            // Reached when nothing overlaps, when neither side fits, or when the search throws.
            this.Location = new Point(bottomRightX, bottomRightY);
        }

        private int CalculateRequiredHeight(string titleText, string msgText, int width)
        {
            // 400 - 58 - 30 = 312 px wrap width, the same text area OnPaint draws the message in.
            int textAreaWidth = width - 58 - 30; // 88px total
            int titleH = 24;
            int msgH = 36;

            // A 1×1 bitmap supplies a Graphics object for measuring without drawing on the form.
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            using (var msgFont = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            {
                // The message is measured with the same font as OnPaint so wrapped lines add
                // height; the title is drawn on one 24 px line.
                msgH = (int)Math.Ceiling(g.MeasureString(msgText, msgFont, textAreaWidth).Height);
            }

            // Total = Top padding (16) + Title (24) + 6px gap + Message + bottom padding (16)
            return 16 + titleH + 6 + msgH + 16;
        }

        /// <summary>
        /// Draws the bell outline around the given centre. With OnPaint's centre (32, 34), every
        /// stroke stays inside the 32 px circle drawn from (16, 18).
        /// </summary>
        private void DrawBellIconVector(Graphics g, int centerX, int centerY)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Color goldColor = Color.FromArgb(245, 197, 66);

            using (var pen = new Pen(goldColor, 1.8f))
            using (var brushGold = new SolidBrush(goldColor))
            {
                // 1. Bell handle (Tiny loop at the very top)
                g.DrawEllipse(pen, centerX - 2, centerY - 10, 4, 4);

                // 2. Bell body
                using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // The top half of a 12×10 ellipse forms the dome. Lines from its ends at y − 1
                    // flare out to ±9 at y + 4 to make the skirt.
                    gp.AddArc(centerX - 6, centerY - 6, 12, 10, 180f, 180f);
                    gp.AddLine(centerX + 6, centerY - 1, centerX + 9, centerY + 4);
                    gp.AddLine(centerX + 9, centerY + 4, centerX - 9, centerY + 4);
                    gp.AddLine(centerX - 9, centerY + 4, centerX - 6, centerY - 1);
                    gp.CloseFigure();

                    g.DrawPath(pen, gp);
                    using (var subtleFill = new SolidBrush(Color.FromArgb(40, 245, 197, 66)))
                    {
                        // An alpha of 40 makes the body a faint tint inside the gold outline.
                        g.FillPath(subtleFill, gp);
                    }
                }

                // 3. Clapper (Ball at the bottom center)
                g.FillEllipse(brushGold, centerX - 2.5f, centerY + 5, 5, 5);

                // 4. Flange base
                g.DrawLine(pen, centerX - 10, centerY + 4, centerX + 10, centerY + 4);
            }
        }

        private void OnFadeTick(object sender, EventArgs e)
        {
            // Skips all work once the form is disposed.
            if (this.IsDisposed) return;

            try
            {
                if (!_isFadingOut)
                {
                    // Each 15 ms tick adds 0.08, so the 0.96 cap is reached after about 12 ticks.
                    // The fade timer then stops and the 5 second display timer starts.
                    this.Opacity += 0.08; // ~200ms fade in
                    if (this.Opacity >= 0.96)
                    {
                        this.Opacity = 0.96;
                        _fadeTimer.Stop();
                        _displayTimer.Start();
                    }
                }
                else
                {
                    // The fade-out uses the same step and closes the form once opacity reaches
                    // zero, which runs OnFormClosed.
                    this.Opacity -= 0.08; // ~200ms fade out
                    if (this.Opacity <= 0.0)
                    {
                        _fadeTimer.Stop();
                        this.Close();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared by both click handlers. It skips the remaining display time and fades out from
        /// the current opacity, even in the middle of a fade-in.
        /// </summary>
        private void Dismiss()
        {
            if (this.IsDisposed) return;
            try
            {
                _displayTimer.Stop();
                _isFadingOut = true;
                _fadeTimer.Start();
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Disposing both timers here means a closed toast leaves no timer running; any
                // failure is ignored.
                _fadeTimer?.Stop();
                _fadeTimer?.Dispose();
                _displayTimer?.Stop();
                _displayTimer?.Dispose();
            }
            catch { }

            // Clears the static slot only while it still refers to this toast, so a newer toast
            // isn't forgotten.
            if (_activeToast == this)
            {
                _activeToast = null;
            }
            base.OnFormClosed(e);
        }

        // Interactive Close button bounds and states
        private Rectangle _closeButtonRect;
        /// <summary>
        /// The close rectangle stays empty until the first paint, so hover and click tests miss
        /// until then. The hover flag picks the glyph colour.
        /// </summary>
        private bool _isCloseHovered = false;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool wasHovered = _isCloseHovered;
            _isCloseHovered = _closeButtonRect.Contains(e.Location);
            // Repaints only the close button area, and only when the hover state actually changes.
            if (wasHovered != _isCloseHovered)
            {
                this.Invalidate(_closeButtonRect);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // A click on the button dismisses the toast here as well as through the form-wide
            // Click handler.
            if (_closeButtonRect.Contains(e.Location))
            {
                Dismiss();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // 1. Draw Premium dark backdrop
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                this.ClientRectangle,
                Color.FromArgb(245, 16, 20, 28),
                Color.FromArgb(250, 9, 12, 18),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(brush, this.ClientRectangle);
            }

            // 2. Draw Game-Matching Gold border
            Rectangle borderRect = new Rectangle(0, 0, this.Width - 1, this.Height - 1);
            using (var pen = new Pen(Color.FromArgb(218, 165, 32), 1.2f))
            {
                g.DrawRectangle(pen, borderRect);
            }

            // 3. Highlight accent gold strip on the left edge
            using (var accentBrush = new SolidBrush(Color.FromArgb(232, 182, 33)))
            {
                g.FillRectangle(accentBrush, 0, 0, 4, this.Height);
            }

            // 4. Draw Vector Bell Icon
            int iconCenterX = 16 + 16;
            // (32, 34) is the centre of the 32 px indicator circle drawn from (16, 18), so the
            // bell sits in the middle of it.
            int iconCenterY = 18 + 16;

            using (var indicatorBg = new SolidBrush(Color.FromArgb(40, 232, 182, 33)))
            using (var indicatorBorder = new Pen(Color.FromArgb(232, 182, 33), 1.5f))
            {
                g.FillEllipse(indicatorBg, 16, 18, 32, 32);
                g.DrawEllipse(indicatorBorder, 16, 18, 32, 32);
            }

            DrawBellIconVector(g, iconCenterX, iconCenterY);

            // 5. Compute Text X Position and Content Bounds
            int textX = 58;
            int titleY = 14;

            int textAreaWidth = this.Width - textX - 30; // Reserve space for close button

            using (var titleFont = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(Color.FromArgb(245, 197, 66)))
            using (var sfTitle = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
            {
                // A title wider than the text area ends in an ellipsis before the close button.
                g.DrawString(_title, titleFont, titleBrush, new RectangleF(textX, titleY, textAreaWidth, 24), sfTitle);
            }

            int messageY = titleY + 24;
            // The message box starts at y 38 and ends 10 px above the bottom edge; lines beyond it
            // are clipped by DrawString's layout rectangle.
            var msgRect = new RectangleF(textX, messageY, textAreaWidth, this.Height - messageY - 10);

            using (var bodyFont = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            using (var bodyBrush = new SolidBrush(Color.FromArgb(235, 238, 245)))
            {
                using StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Near;
                sf.LineAlignment = StringAlignment.Near;
                sf.FormatFlags = StringFormatFlags.MeasureTrailingSpaces;
                g.DrawString(_message, bodyFont, bodyBrush, msgRect, sf);
            }

            // 6. Draw interactive Close (X) button
            int btnSize = 20;
            int btnX = this.Width - btnSize - 8;
            int btnY = 10;
            // Stored at paint time for OnMouseMove and OnMouseClick: a 20 px square, 8 px from the
            // right edge and 10 px from the top.
            _closeButtonRect = new Rectangle(btnX, btnY, btnSize, btnSize);

            Color xColor = _isCloseHovered ? Color.FromArgb(255, 215, 0) : Color.FromArgb(160, 170, 190);

            using (var xFont = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var xBrush = new SolidBrush(xColor))
            {
                using StringFormat sfX = new StringFormat()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                g.DrawString("\u2715", xFont, xBrush, _closeButtonRect, sfX);
            }
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE below, Show leaves keyboard focus with whichever window
        /// already had it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Style |= unchecked((int)0x80000000); // WS_POPUP
                cp.ExStyle |= 0x08000000;              // WS_EX_NOACTIVATE
                cp.ExStyle |= 0x00000008;              // WS_EX_TOPMOST
                cp.ExStyle |= 0x00000080;              // WS_EX_TOOLWINDOW (Hides from Alt-Tab and Taskbar)
                return cp;
            }
        }
    }
}
