/*
 * Builds the shared window shell that subclasses fill through Body. The shell has a header with
 * logo, title, subtitle and an about button, then a two-colour stripe, a status footer with a site
 * link, and a central Body panel. The about dialog opens from the logo, the header button or F1,
 * and each of these goes through ShowAbout, which shows KyAbout modally. When the process gets a
 * --kyshot= argument, the Shown handler waits and lets the subclass prepare through
 * PrepareShotAsync. It then picks the window to capture (ShotTarget, the form itself, or an about
 * dialog under --kyabout), copies it from the screen into a PNG and exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// Əsas ekran: təxminən 1200x780, loqo və ad sol üstdə, "ObleRio haqqında" düyməsi
    /// sağ üstdə, başlığın altında iki rəngli zolaq, endə status və sayt sətri.
    /// </summary>
    public class KyForm : Form
    {
        /// <summary>
        /// Docked to fill whatever the header, stripe and footer leave free; subclasses put their
        /// whole layout inside it.
        /// </summary>
        protected readonly Panel Body;
        /// <summary>
        /// Already holds the about button; subclasses can add more buttons here, and they flow to
        /// its right.
        /// </summary>
        protected readonly FlowLayoutPanel HeaderButtons;
        private readonly Label _status;
        /// <summary>
        /// Kept so that ShowAbout and the screenshot path can build a fresh KyAbout with the same
        /// texts each time.
        /// </summary>
        private readonly string _title, _subtitle, _aboutText;

        public KyForm(string title, string subtitle, string aboutText)
        {
            _title = title;
            _subtitle = subtitle;
            _aboutText = aboutText;
            Text = title + " – ObleRio";
            Icon = Ky.AppIcon;
            Font = Ky.UiFont;
            BackColor = Ky.Back;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600);
            Size = new Size(1200, 780);

            // header - loqo və ad sol üstdə
            var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
            var logo = new PictureBox
            {
                Image = Ky.Mark, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(48, 48), Location = new Point(14, 10), Cursor = Cursors.Hand
            };
            // loqoya klik "ObleRio haqqında" dialoqunu açır
            logo.Click += (s, e) => ShowAbout();
            // Placed at x 70, just past the logo, which spans 14 to 62; the subtitle sits two
            // pixels further right and below it.
            var brand = new Label { Text = title, Font = Ky.TitleFont, ForeColor = Ky.Dark,
                                    AutoSize = true, Location = new Point(70, 9) };
            var sub = new Label { Text = subtitle, Font = Ky.SubFont, ForeColor = Ky.Gray,
                                  AutoSize = true, Location = new Point(72, 40) };

            HeaderButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Padding = new Padding(0, 18, 12, 0), BackColor = Color.White
            };
            HeaderButtons.Controls.Add(Ky.Btn("ObleRio haqqında", false, (s, e) => ShowAbout()));
            // HeaderButtons is the only docked child of the header, so it takes the right edge
            // while logo and labels keep their fixed positions on the left.
            header.Controls.AddRange(new Control[] { HeaderButtons, logo, brand, sub });

            // iki rəngli zolaq (bordo 62% / sarı) - header-in altında
            var stripe = new Panel { Dock = DockStyle.Top, Height = 4 };
            stripe.Paint += (s, e) =>
            {
                // Integer split point of the stripe; for a width of 1000 the red part is 0..620
                // and the yellow part covers the remaining 380 pixels.
                int cut = stripe.Width * 62 / 100;
                using (var r = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(r, 0, 0, cut, 4);
                using (var y = new SolidBrush(Ky.Yellow)) e.Graphics.FillRectangle(y, cut, 0, stripe.Width - cut, 4);
            };
            // Without this, a resize would repaint only newly exposed pixels and leave the old
            // red/yellow split in place.
            stripe.Resize += (s, e) => stripe.Invalidate();

            // status + sayt (endə)
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Ky.Dark };
            _status = new Label { Dock = DockStyle.Fill, ForeColor = Color.White,
                                  TextAlign = ContentAlignment.MiddleLeft,
                                  Padding = new Padding(10, 0, 0, 0), Text = "Hazırdır" };
            var site = new LinkLabel
            {
                Dock = DockStyle.Right, AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 6, 10, 0),
                Text = "ObleRio · 1C proqramlaşdırma və təhsil mərkəzi · oblerio.az",
                LinkColor = Ky.Yellow, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline
            };
            // The link covers only the trailing "oblerio.az", so the start index is the full text
            // length minus that suffix's length.
            site.LinkArea = new LinkArea(site.Text.Length - "oblerio.az".Length, "oblerio.az".Length);
            site.LinkClicked += (s, e) => Ky.OpenUrl("https://oblerio.az");
            // _status is added before site, so site docks to the right first and the fill label
            // takes the rest of the footer.
            footer.Controls.Add(_status);
            footer.Controls.Add(site);

            // məzmun
            Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Ky.Back };

            // Docking is resolved from the last added control backwards: footer takes the bottom,
            // header the top, stripe goes just under the header, and Body, added first, fills what
            // remains.
            Controls.Add(Body);
            Controls.Add(stripe);
            Controls.Add(header);
            Controls.Add(footer);

            // Lets the form see F1 before the focused child control does, so the about dialog
            // opens from anywhere in the window.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) { ShowAbout(); e.Handled = true; } };

            // KYSHOT rejimi: --kyshot=fayl.png ilə forma (və ya --kyabout ilə haqqında dialoqu)
            // göstərildikdən sonra ekrandan çəkilir, PNG kimi saxlanılır və tətbiq bağlanır.
            string shot = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kyshot="));
            if (shot != null)
            {
                // Checked once here; when true, the about dialog rather than the main form or
                // ShotTarget ends up in the capture.
                bool about = Environment.GetCommandLineArgs().Contains("--kyabout");
                Shown += async (s, e) =>
                {
                    // The pauses give the window time to lay out and paint before and after the
                    // subclass prepares its content.
                    await System.Threading.Tasks.Task.Delay(1500);
                    // A failing preparation is swallowed so that a capture is still taken of
                    // whatever is on screen.
                    try { await PrepareShotAsync(); } catch { }
                    await System.Threading.Tasks.Task.Delay(1500);
                    // ShotTarget is set by ShowCentered; if no child form was shown that way, the
                    // main form itself is captured.
                    Form target = ShotTarget ?? this;
                    if (about)
                    {
                        // Shown modelessly with Show, because ShowDialog would block this handler
                        // until the dialog closed.
                        var dlg = new KyAbout(_title, _subtitle, _aboutText) { StartPosition = FormStartPosition.CenterParent };
                        dlg.Show(this);
                        target = dlg;
                        await System.Threading.Tasks.Task.Delay(800);
                    }
                    // CopyFromScreen copies whatever pixels are on screen, so the target is raised
                    // above other windows and fully repainted first.
                    target.TopMost = true;
                    target.Activate();
                    target.Refresh();
                    await System.Threading.Tasks.Task.Delay(600);
                    Rectangle r = target.Bounds;
                    RECT rc;
                    // The extended frame bounds leave out the invisible resize border that Bounds
                    // includes; a return value of 0 means success, otherwise the plain Bounds
                    // rectangle is kept.
                    if (DwmGetWindowAttribute(target.Handle, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out rc, Marshal.SizeOf(typeof(RECT))) == 0)
                        r = Rectangle.FromLTRB(rc.L, rc.T, rc.R, rc.B);
                    using (var bmp = new Bitmap(r.Width, r.Height))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                        // Substring(9) drops the nine characters of "--kyshot=", so
                        // "--kyshot=main.png" saves to "main.png".
                        bmp.Save(shot.Substring(9), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Screenshot mode ends the application once the PNG is written.
                    Application.Exit();
                };
            }
        }

        /// <summary>Ekran şəklindən əvvəl formanın hazırlığı; varsayılan olaraq boşdur.</summary>
        protected virtual void PrepareShot() { }

        /// <summary>Varsayılan olaraq PrepareShot-u çağırır; alt-sinif asinxron hazırlıq üçün örtə bilər.</summary>
        protected virtual System.Threading.Tasks.Task PrepareShotAsync() { PrepareShot(); return System.Threading.Tasks.Task.CompletedTask; }

        /// <summary>Alt formanı bu formanın ortasında göstərir və ekran şəkli üçün hədəf edir.</summary>
        protected void ShowCentered(Form f)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Show(this);
            // Location is set after Show, so it uses the size the child has once shown; a 400-wide
            // child over a 1200-wide parent at Left 100 lands at x 500.
            f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
            // This child, not the main form, becomes what screenshot mode captures.
            ShotTarget = f;
        }

        /// <summary>Ekran şəkli üçün hədəf forma (yoxdursa - this).</summary>
        protected Form ShotTarget;

        #region KYSHOT - proqramatik screenshot (ekran və "ObleRio haqqında" dialoqu üçün)
        /// <summary>
        /// Native call used only by screenshot mode to read the visible window rectangle.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT rect, int size);

        /// <summary>
        /// Field order must be left, top, right, bottom to match the native RECT layout that the
        /// call fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int L, T, R, B; }
        #endregion

        /// <summary>
        /// Refresh repaints the label at once, so the new text shows even before control returns to
        /// the message loop.
        /// </summary>
        public string Status { get { return _status.Text; } set { _status.Text = value; _status.Refresh(); } }

        public void ShowAbout()
        {
            // ShowDialog does not dispose the form when it closes, so the using block disposes
            // each dialog after it is dismissed.
            using (var a = new KyAbout(_title, _subtitle, _aboutText)) a.ShowDialog(this);
        }
    }

    /// <summary>Modal "ObleRio haqqında" dialoqu.</summary>
    public class KyAbout : Form
    {
        /// <summary>
        /// Builds a dialog that sizes itself to its content: a logo and the app texts side by side,
        /// a stripe, fixed texts and a row of two buttons.
        /// </summary>
        public KyAbout(string app, string subtitle, string aboutApp)
        {
            // Every label auto-sizes with a maximum width w and height 0, meaning no height limit,
            // so long text wraps at w and grows downwards.
            Label L(string t, Font f, Color c, int w, Padding m) =>
                new Label { Text = t, Font = f, ForeColor = c, AutoSize = true, MaximumSize = new Size(w, 0), Margin = m };

            Text = "ObleRio haqqında";
            Icon = Ky.AppIcon;
            Font = Ky.UiFont;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            // With GrowAndShrink the dialog takes exactly the size of the content panel plus the
            // 20-pixel padding.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(20);

            // məzmun - bir sütunlu TableLayoutPanel
            var content = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(20, 20)
            };

            var row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
            // The 200-pixel logo plus its 16-pixel margin and the 424-pixel text column add up to
            // 640, the width used for the separator, the lower labels and the button row.
            var logo = new PictureBox { Image = Ky.Logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(200, 200), Margin = new Padding(0, 0, 16, 0) };
            var info = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
            info.Controls.Add(L(app, Ky.TitleFont, Ky.Dark, 424, new Padding(0, 4, 0, 2)));
            info.Controls.Add(L("Versiya " + Ky.Version + " · pulsuz tətbiq", Ky.SubFont, Ky.Gray, 424, new Padding(2, 0, 0, 10)));
            info.Controls.Add(L(aboutApp, Ky.UiFont, Ky.Dark, 424, new Padding(2, 0, 0, 0)));
            row.Controls.Add(logo, 0, 0);
            row.Controls.Add(info, 1, 0);
            content.Controls.Add(row);

            var sep = new Panel { Size = new Size(640, 3), Margin = new Padding(0, 14, 0, 10) };
            sep.Paint += (s, e) =>
            {
                // Same 62 percent red split as the main window stripe; on the 640-wide separator
                // red ends at x 396.
                using (var r = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(r, 0, 0, sep.Width * 62 / 100, 3);
                using (var y = new SolidBrush(Ky.Yellow)) e.Graphics.FillRectangle(y, sep.Width * 62 / 100, 0, sep.Width, 3);
            };
            content.Controls.Add(sep);

            content.Controls.Add(L("ObleRio – 1C proqramlaşdırma və təhsil mərkəzi", Ky.UiBold, Ky.Red, 640, new Padding(0, 0, 0, 6)));
            content.Controls.Add(L("ObleRio Bakıda fəaliyyət göstərən komandadır: 1C proqramlaşdırma, sistem inteqrasiyası, n8n əsaslı biznes avtomatlaşdırması və 1C təlimləri (fərdi və korporativ kurslar) üzrə xidmət göstərir.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
            content.Controls.Add(L("oblerio.az saytında pulsuz 1C emalları, onlayn alətlər (əmək haqqı, kredit, ƏDV kalkulyatorları, QR Studio), 1C xətaları kataloqu, kurs proqramı və məqalələr var. Bu tətbiq ObleRio tərəfindən pulsuz paylanır.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
            content.Controls.Add(L("Sayt: oblerio.az   ·   Telefon: +994 00 000 00 00", Ky.UiFont, Ky.Gray, 640, new Padding(0, 0, 0, 12)));

            // düymələr - sağdan sola
            var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Size = new Size(640, 40), Margin = new Padding(0) };
            var close = Ky.Btn("Bağla", false, (s, e) => Close());
            var site = Ky.Btn("oblerio.az saytına keç", true, (s, e) => Ky.OpenUrl("https://oblerio.az"));
            // In a right-to-left flow the first added button sits at the far right, so Close is
            // rightmost and the site button is to its left.
            btns.Controls.Add(close);
            btns.Controls.Add(site);
            content.Controls.Add(btns);

            // Enter and Escape both close the dialog, since both map to the close button.
            AcceptButton = close;
            CancelButton = close;
            Controls.Add(content);
        }
    }
}
