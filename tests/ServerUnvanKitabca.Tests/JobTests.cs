/*
 * Runs the real MainForm in-process against a catalogue file under a per-test temporary folder,
 * then finds its controls by type, parent and text and drives them as a user would. Start builds
 * and shows the form, and the grid, field and button properties look it up again on every use.
 * Modal arms a timer before running an action, so a tick can answer the modal window while the
 * action is blocked in it; Message and SaveAs build on it. Call invokes protected handlers by
 * reflection to stand in for clicks and keys. The screenshot test instead runs the built program
 * as a separate mono process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObleRio.ServerUnvanKitabca.Tests
{
    /// <summary>
    /// Each test drives the real MainForm through its buttons, text boxes and grid, with the
    /// catalogue in a temporary XDG_CONFIG_HOME. Mono's MessageBox, SaveFileDialog and the about
    /// dialog are answered by a timer that runs inside their modal loop.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Two tab-separated store lines of seven fields, in grid column order; A fills RDP and
        /// leaves SSH empty, B does the reverse, so empty fields can be checked on both sides.
        /// </summary>
        private const string A = "A\t1.1.1.1\tr\to\t3389\t\tn", B = "B\t2.2.2.2\tr\to\t\t22\tn";
        /// <summary>
        /// xunit makes a new instance for each test, so every test gets its own folder and store.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "suk-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tests write and read the catalogue file at this path directly, bypassing the form.
        /// </summary>
        private string Store => Path.Combine(_dir, "ObleRio", "ServerUnvanKitabca", "servers.tsv");
        private MainForm _form;

        public JobTests()
        {
            Directory.CreateDirectory(_dir);
            // The variable is process-wide and is set before Start creates any form, so each form
            // in this test looks for its catalogue under _dir.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        }

        public void Dispose()
        {
            // _form stays null in the screenshot test, which starts no form; it is disposed before
            // the folder is removed.
            _form?.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void StartShowsTheWindowAndSaysTheCatalogueIsEmpty()
        {
            Start();
            Assert.Equal("Server Ünvan Kitabçası – ObleRio", _form.Text);
            Assert.Equal(new[] { "Ad", "IP ünvanı", "Rol", "OS", "RDP", "SSH", "Qeyd" },
                Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
            // Btn uses Single, so this loop fails unless each of these buttons exists exactly
            // once.
            foreach (var b in new[] { "ObleRio haqqında", "Yeni", "Saxla", "Sil", "CSV", "Nümunə" }) Btn(b);
            Assert.Contains(All(_form), c => c.Text == "Server detalları");
            Assert.Empty(Grid.Rows);
            Assert.Equal("Server yoxdur. \"Yeni\" ilə əlavə edin, və ya \"Nümunə\".", _form.Status);
        }

        [Fact]
        public void AddSavesANewRecord_SavingAgainUpdatesIt_ABlankNameIsRefused()
        {
            WriteStore(A);
            Start();
            Btn("Yeni").PerformClick();
            Fields[0].Text = "   ";
            Assert.Equal("Server adı mütləqdir.", Message(() => Btn("Saxla").PerformClick(), "OK"));
            Assert.Equal(new[] { A }, File.ReadAllLines(Store));

            // The surrounding spaces must be trimmed, and the non-ASCII letter checks that the
            // store is read back as UTF-8.
            Fields[0].Text = " SRV-Ə ";
            Fields[1].Text = "10.1.2.3";
            Fields[6].Text = "qeyd";
            Btn("Saxla").PerformClick();
            Assert.Equal(new[] { "A", "SRV-Ə" }, Names);
            Assert.Equal("Saxlanıldı: SRV-Ə", _form.Status);
            // Five empty fields between the IP and the note give five consecutive tabs in the
            // stored line.
            Assert.Equal(new[] { A, "SRV-Ə\t10.1.2.3\t\t\t\t\tqeyd" }, File.ReadAllLines(Store, Encoding.UTF8));

            // The saved record stays selected, so the second save replaces its line instead of
            // adding a third.
            Fields[1].Text = "10.1.2.4";
            Btn("Saxla").PerformClick();
            Assert.Equal(new[] { A, "SRV-Ə\t10.1.2.4\t\t\t\t\tqeyd" }, File.ReadAllLines(Store, Encoding.UTF8));
        }

        [Fact]
        public void EditOverwritesTheSelectedRecord()
        {
            WriteStore(A, B);
            Start();
            Select(1);
            // Fields follow the column order, and B's empty RDP value comes back as an empty
            // string.
            Assert.Equal(new[] { "B", "2.2.2.2", "r", "o", "", "22", "n" }, Fields.Select(f => f.Text));
            Fields[1].Text = "9.9.9.9";
            Btn("Saxla").PerformClick();
            Assert.Equal(new[] { "A", "B" }, Names);
            // Only B's IP changes and A's line is untouched.
            Assert.Equal(new[] { A, B.Replace("2.2.2.2", "9.9.9.9") }, File.ReadAllLines(Store));
        }

        [Fact]
        public void DeleteAsksFirst_NoKeeps_NothingSelectedDoesNothing()
        {
            WriteStore(A, B);
            Start();
            Select(0);
            Assert.Equal("\"A\" silinsin?", Message(() => Btn("Sil").PerformClick(), "No"));
            Assert.Equal(new[] { "A", "B" }, Names);
            Assert.Equal("\"A\" silinsin?", Message(() => Btn("Sil").PerformClick(), "Yes"));
            Assert.Equal(new[] { "B" }, Names);
            Assert.Equal(new[] { B }, File.ReadAllLines(Store));

            // Deleting A leaves nothing selected, so no box opens and Message returns null.
            Assert.Null(Message(() => Btn("Sil").PerformClick(), "Yes"));
            Assert.Equal(new[] { "B" }, Names);
        }

        [Fact]
        public void SearchKeepsMatchingRowsInAnyCase_AndTheSelectedRecord()
        {
            Start();
            Btn("Nümunə").PerformClick();
            Select(4);
            SearchBox.Text = "sql";
            // The lower-case query matches names in upper case, keeping 2 of the 8 samples.
            Assert.Equal(new[] { "SRV-SQL", "SRV-PG" }, Names);
            Assert.Equal("2 / 8 server (axtarış: sql)", _form.Status);
            Btn("Saxla").PerformClick();
            Assert.Equal(new[] { "SRV-SQL", "SRV-PG" }, Names);
        }

        [Fact]
        public void CsvExport_QuotesEveryValue_RefusesEmpty_CancelWritesNothing()
        {
            Start();
            Assert.Equal("İxrac üçün server yoxdur.", Message(() => Btn("CSV").PerformClick(), "OK"));
            // A quote in the name and a semicolon in the note test CSV escaping.
            Fields[0].Text = "Ə\"1";
            Fields[6].Text = "x;y";
            Btn("Saxla").PerformClick();
            string csv = Path.Combine(_dir, "out.csv");

            SaveAs(() => Btn("CSV").PerformClick(), null);
            Assert.False(File.Exists(csv));
            SaveAs(() => Btn("CSV").PerformClick(), csv);
            Assert.Equal("Saxlanıldı: " + csv, _form.Status);
            // Semicolon separator, CRLF line ends, every value quoted even when empty, and the
            // inner quote doubled.
            var text = "Ad;IP ünvanı;Rol;OS;RDP;SSH;Qeyd\r\n\"Ə\"\"1\";\"\";\"\";\"\";\"\";\"\";\"x;y\"\r\n";
            // The file must start with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes(text)), File.ReadAllBytes(csv));
        }

        [Fact]
        public void SampleDataIsWrittenOnlyByTheNextSave()
        {
            Start();
            Btn("Nümunə").PerformClick();
            Assert.Equal(8, Grid.Rows.Count);
            Assert.StartsWith("Nümunə: 8 server (", _form.Status);
            Assert.False(File.Exists(Store));
            Btn("Yeni").PerformClick();
            Fields[0].Text = "X";
            Btn("Saxla").PerformClick();
            // The next save writes all 8 sample rows plus X, giving 9 lines.
            Assert.Equal(9, File.ReadAllLines(Store).Length);
        }

        [Fact]
        public void RecordsComeBackOnTheNextStart_ShortLinesSkipped_AnUnreadableStoreIsKept()
        {
            Start();
            Fields[0].Text = "A";
            Fields[1].Text = "1.1.1.1";
            Btn("Saxla").PerformClick();
            _form.Close();
            _form.Dispose();
            // A two-field line is appended so the next load has to skip it.
            File.AppendAllText(Store, "short\tline\n");

            Start();
            Assert.Equal(new[] { "A" }, Names);
            Assert.Equal("1.1.1.1", Grid.Rows[0].Cells[1].Value);
            Assert.Equal("1 / 1 server", _form.Status);

            _form.Close();
            _form.Dispose();
            var kept = File.ReadAllLines(Store);
            using (new FileStream(Store, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.StartsWith("Oxunmadı", Message(Start, "OK"));
            Fields[0].Text = "B";
            Assert.StartsWith("Saxlanmadı", Message(() => Btn("Saxla").PerformClick(), "OK"));
            Assert.NotEqual("Saxlanıldı: B", _form.Status);
            // The failed save must leave the previously readable lines in place.
            Assert.Equal(kept, File.ReadAllLines(Store));
        }

        [Fact]
        public void AboutOpensFromButtonLogoAndF1_ClosesWithBaglaEnterEsc()
        {
            Start();
            var logo = All(_form).OfType<PictureBox>().Single();
            // Each way of opening is paired with a different way of closing, so all three closings
            // are covered.
            var ways = new (Action open, Action<Form> close)[]
            {
                (() => Btn("ObleRio haqqında").PerformClick(), f => Press(f, "Bağla")),
                (() => Call(logo, "OnClick", EventArgs.Empty), f => Call(f, "ProcessDialogKey", Keys.Enter)),
                (() => Call(_form, "OnKeyDown", new KeyEventArgs(Keys.F1)), f => Call(f, "ProcessDialogKey", Keys.Escape)),
            };
            foreach (var (open, close) in ways)
            {
                Form dlg = null;
                string[] texts = null;
                // The texts are collected inside the answer, while the dialog is still open.
                Modal(open, f => { dlg = f; texts = All(f).Select(c => c.Text).ToArray(); close(f); });
                Assert.IsType<KyAbout>(dlg);
                Assert.Equal("ObleRio haqqında", dlg.Text);
                Assert.Contains("Server Ünvan Kitabçası", texts);
                Assert.Contains(texts, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^Versiya \d+\.\d+\.\d+ · pulsuz tətbiq$"));
                Assert.Contains(texts, t => t.StartsWith("1C/SQL və digər serverləri"));
                Assert.Contains("ObleRio – 1C proqramlaşdırma və təhsil mərkəzi", texts);
            }
        }

        [Fact]
        public void SiteLinkAndAboutButtonHandTheAddressToTheBrowser()
        {
            string opened = Path.Combine(_dir, "opened"), browser = Path.Combine(_dir, "browser.sh");
            // Each address passed to this script ends up as one more line in the opened file.
            File.WriteAllText(browser, "echo \"$1\" >> " + opened + "\n");
            Environment.SetEnvironmentVariable("BROWSER", "sh " + browser);
            Start();
            var link = All(_form).OfType<LinkLabel>().Single();
            Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
            Modal(() => Btn("ObleRio haqqında").PerformClick(), f => { Press(f, "oblerio.az saytına keç"); Press(f, "Bağla"); });

            // The browser runs as its own process, so the test polls every 100 ms for up to 20
            // seconds until both addresses have arrived.
            for (int i = 0; i < 200 && !(File.Exists(opened) && File.ReadAllLines(opened).Length == 2); i++) Thread.Sleep(100);
            Assert.Equal(new[] { "https://oblerio.az", "https://oblerio.az" }, File.ReadAllLines(opened));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScreenshotModeSavesAPngAndExits(bool about)
        {
            string png = Path.Combine(_dir, "shot.png");
            // The built program, not xunit's shadow copy of it: libdwmapi.so lies beside the former.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerUnvanKitabca.exe");
            // The exe path is quoted against spaces, and --kyabout asks for the about dialog
            // instead of the main window.
            string args = "\"" + exe + "\" --kyshot=" + png + (about ? " --kyabout" : "");
            // UseShellExecute false starts mono directly with these arguments, and the program
            // must exit by itself within 30 seconds.
            using (var p = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false }))
                Assert.True(p.WaitForExit(30000), "the program did not exit by itself");
            using (var img = Image.FromFile(png))
            {
                // Without --kyabout the image has the full main window size, 1200 by 780.
                if (about) Assert.InRange(img.Width, 641, 1199); // the about dialog, 640 wide inside its padding
                else Assert.Equal(new Size(1200, 780), img.Size);
            }
        }

        private void Start()
        {
            _form = new MainForm();
            _form.Show();
            // Pumps the messages queued by Show before the test inspects or clicks any control.
            Application.DoEvents();
        }

        private void WriteStore(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Store));
            // WriteAllLines ends every line, the last one included, with a newline.
            File.WriteAllLines(Store, lines);
        }

        private DataGridView Grid => All(_form).OfType<DataGridView>().Single();
        private string[] Names => Grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
        /// <summary>
        /// The detail fields are the text boxes inside the TableLayoutPanel, in control-tree order,
        /// so indexes 0, 1 and 6 are name, IP and note.
        /// </summary>
        private TextBox[] Fields => All(_form).OfType<TextBox>().Where(t => t.Parent is TableLayoutPanel).ToArray();
        private TextBox SearchBox => All(_form).OfType<TextBox>().Single(t => t.Parent is FlowLayoutPanel);
        /// <summary>
        /// EndsWith lets a button whose text has a prefix still match, and Single fails when none
        /// or several match.
        /// </summary>
        private Button Btn(string text) => All(_form).OfType<Button>().Single(b => b.Text.EndsWith(text));

        // Makes the row current, as a click on it does.
        private void Select(int row) => Grid.CurrentCell = Grid.Rows[row].Cells[0];

        /// <summary>
        /// Depth-first and parent before children, which fixes the order that Fields relies on.
        /// </summary>
        private static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k)));

        private static void Press(Control f, string text) => All(f).OfType<Button>().First(b => b.Text == text).PerformClick();

        /// <summary>
        /// Looks up a non-public instance method by name and calls it with one argument.
        /// </summary>
        private static void Call(object o, string method, object arg) =>
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new[] { arg });

        /// <summary>Runs act, and answers the first modal window it opens.</summary>
        private static void Modal(Action act, Action<Form> answer)
        {
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // The modal loop keeps pumping messages, so this tick runs while act is still
                // blocked.
                t.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Modal);
                    if (f == null) return;
                    // The timer stops before answering, so each modal window is answered once.
                    t.Stop();
                    answer(f);
                };
                t.Start();
                // Blocks until the modal window closes; if act opens none, it returns and the
                // timer is disposed unanswered.
                act();
            }
        }

        /// <summary>The text of the message box that act shows, answered with button; null if none.</summary>
        private static string Message(Action act, string button)
        {
            string text = null;
            Modal(act, f =>
            {
                // The box's text is read from a non-public field of the modal form by reflection.
                text = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Press(f, button);
            });
            return text;
        }

        /// <summary>Answers the file dialog that act shows: saves as path, or cancels when path is null.</summary>
        private static void SaveAs(Action act, string path) => Modal(act, f =>
        {
            // The file-name box is recognised by its suggested name, which starts with
            // "serverler_", and gets the path instead.
            if (path != null) All(f).OfType<ComboBox>().First(c => c.Text.StartsWith("serverler_")).Text = path;
            Press(f, path == null ? "Cancel" : "Save");
        });
    }
}
