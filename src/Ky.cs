using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// ObleRio tətbiqlərinin ümumi köməkçisi: başlanğıc, rənglər, şriftlər, şəkillər, düymə,
    /// cədvəl üslubu, mesajlar və saytın açılması.
    /// </summary>
    public static class Ky
    {
        public static readonly Color Back = Color.FromArgb(244, 245, 247);
        public static readonly Color Dark = Color.FromArgb(33, 37, 41);
        public static readonly Color Gray = Color.FromArgb(108, 117, 125);
        public static readonly Color Red = Color.FromArgb(128, 0, 32);
        public static readonly Color Yellow = Color.FromArgb(242, 183, 5);

        public static readonly Font UiFont = new Font("Segoe UI", 9.75f);
        public static readonly Font UiBold = new Font(UiFont, FontStyle.Bold);
        public static readonly Font TitleFont = new Font("Segoe UI", 16f, FontStyle.Bold);
        public static readonly Font SubFont = new Font("Segoe UI", 9f);

        // No art exists: the header mark, the about dialog's logo and the window icon are plain
        // squares of the brand colour.
        public static readonly Image Mark = Blank(48);
        public static readonly Image Logo = Blank(200);
        public static readonly Icon AppIcon = Icon.FromHandle(Blank(32).GetHicon());

        public static readonly string Version = typeof(Ky).Assembly.GetName().Version.ToString(3);

        /// <summary>True when the program was started with --kyshot=FILE (KyForm's screenshot mode).</summary>
        public static bool ShotMode => Environment.GetCommandLineArgs().Any(a => a.StartsWith("--kyshot="));

        public static void Run(Func<Form> create)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(create());
        }

        /// <summary>A button with the given text and handler; primary marks the main action.</summary>
        public static Button Btn(string text, bool primary, EventHandler click)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(6, 2, 6, 2),
                BackColor = primary ? Red : Color.White, ForeColor = primary ? Color.White : Dark
            };
            b.Click += click;
            return b;
        }

        /// <summary>Whole-row selection, no row headers and no empty new-row line.</summary>
        public static void StyleGrid(DataGridView g)
        {
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.BackgroundColor = Color.White;
        }

        public static void Info(IWin32Window owner, string text) =>
            MessageBox.Show(owner, text, "Məlumat", MessageBoxButtons.OK, MessageBoxIcon.Information);

        public static void Error(IWin32Window owner, Exception e, string text) =>
            MessageBox.Show(owner, text + "\n\n" + e.Message, "Xəta", MessageBoxButtons.OK, MessageBoxIcon.Error);

        /// <summary>
        /// Hands the address to the user's browser. Mono 6.6+ cannot start a URL itself, so on Unix
        /// xdg-open gets it.
        /// </summary>
        public static void OpenUrl(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", url);
            else Process.Start(url);
        }

        private static Bitmap Blank(int size)
        {
            var b = new Bitmap(size, size);
            using (var g = Graphics.FromImage(b)) g.Clear(Red);
            return b;
        }
    }
}
