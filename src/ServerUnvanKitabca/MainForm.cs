/*
 * Keeps a list of server records in memory, shows it in a filtered grid beside an edit panel, and
 * stores it as a tab-separated file under the roaming application-data folder. The whole list is
 * read once on Load, and the whole file is rewritten after each save or delete. _all is the one
 * source from which the grid, the file and the CSV export are built. Grid rows carry their record
 * in Tag, so selection, editing and deletion go through Selected() rather than row indexes. A read
 * failure is remembered and makes every later write fail instead of replacing the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ObleRio.ServerUnvanKitabca
{
    public class ServerRec
    {
        /// <summary>
        /// Fields start as empty strings, so joining them for the file or the CSV never meets null;
        /// their order here is the column order used in the file, grid and export.
        /// </summary>
        public string Name = "", Ip = "", Role = "", Os = "", Rdp = "", Ssh = "", Note = "";
    }

    public class MainForm : KyForm
    {
        /// <summary>
        /// Used both as grid column headers and as the CSV header line, so its order must match the
        /// field order written for each record.
        /// </summary>
        private static readonly string[] Cols = { "Ad", "IP ünvanı", "Rol", "OS", "RDP", "SSH", "Qeyd" };

        private readonly TextBox _search = new TextBox { Width = 220 };
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _name = new TextBox();
        private readonly TextBox _ip = new TextBox();
        private readonly TextBox _role = new TextBox();
        private readonly TextBox _os = new TextBox();
        private readonly TextBox _rdp = new TextBox();
        private readonly TextBox _ssh = new TextBox();
        private readonly TextBox _note = new TextBox();
        /// <summary>
        /// Replaced wholesale by LoadStore and LoadDemo, so code must not keep a reference to an
        /// old list.
        /// </summary>
        private List<ServerRec> _all = new List<ServerRec>();
        // Set when the store could not be read; the list shown instead is then not saved over it.
        private Exception _loadError;
        private string _store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObleRio", "ServerUnvanKitabca", "servers.tsv");

        private const string AboutText =
            "1C/SQL və digər serverləri bir yerdə kataloqlayır: ad, IP, rol, əməliyyat sistemi, " +
            "RDP/SSH portları və qeyd. Admin dəyişəndə və ya yeni işçi gələndə bütün server məlumatı əlçatan olsun.\n\n" +
            "Axtarış, əlavə/redaktə/sil və CSV ixrac. Məlumat lokal faylda (%APPDATA%\\ObleRio) saxlanılır.";

        public MainForm() : base("Server Ünvan Kitabçası", "Serverləri kataloqla, axtar, ixrac et", AboutText)
        {
            // yuxarı - axtarış + düymələr
            var top = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 44, WrapContents = false,
                Padding = new Padding(0, 4, 0, 4)
            };
            top.Controls.Add(new Label { Text = "Axtar:", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 11, 4, 0) });
            _search.Margin = new Padding(0, 7, 6, 0);
            _search.TextChanged += (s, e) => Render();
            top.Controls.Add(_search);
            top.Controls.Add(Ky.Btn("＋  Yeni", false, (s, e) => { Clear(); _name.Focus(); }));
            top.Controls.Add(Ky.Btn("💾  Saxla", true, (s, e) => SaveCurrent()));
            top.Controls.Add(Ky.Btn("🗑  Sil", false, (s, e) => DeleteCurrent()));
            top.Controls.Add(Ky.Btn("CSV", false, (s, e) => ExportCsv()));
            top.Controls.Add(Ky.Btn("Nümunə", false, (s, e) => LoadDemo()));

            Ky.StyleGrid(_grid);
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.MultiSelect = false;
            foreach (var c in Cols) _grid.Columns.Add(c, c);
            var widths = new[] { 180, 140, 160, 120, 70, 70, 220 };
            // Seven widths for the seven columns; column 6, the note, then stretches to fill the
            // remaining width.
            for (int i = 0; i < widths.Length; i++) _grid.Columns[i].Width = widths[i];
            _grid.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Fires when the user clicks a row and also when Render sets CurrentCell, so the side
            // fields follow the current record.
            _grid.SelectionChanged += (s, e) => ShowSelected();

            // sag - form
            var side = new Panel { Dock = DockStyle.Right, Width = 320, BackColor = Ky.Back, Padding = new Padding(10, 0, 0, 0) };
            var form = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow("Ad:", _name);
            AddRow("IP:", _ip);
            AddRow("Rol:", _role);
            AddRow("OS:", _os);
            AddRow("RDP:", _rdp);
            AddRow("SSH:", _ssh);
            AddRow("Qeyd:", _note);
            side.Controls.Add(form);
            // This label is added after the field table, so it docks to the top first and appears
            // above it.
            side.Controls.Add(new Label { Text = "Server detalları", ForeColor = Ky.Dark, Font = Ky.UiBold,
                                          Dock = DockStyle.Top, Height = 26 });

            Body.Controls.Add(_grid);
            Body.Controls.Add(side);
            // _grid is added first and therefore fills last: the top bar takes the full width, the
            // side panel takes the right edge, and the grid fills the rest.
            Body.Controls.Add(top);

            // The file is read in Load rather than in the constructor, so the window exists when
            // an error message is shown.
            Load += (s, e) => LoadStore();

            void AddRow(string lbl, Control c)
            {
                form.Controls.Add(new Label { Text = lbl, ForeColor = Ky.Gray, AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
                c.Margin = new Padding(0, 4, 0, 4);
                // Every field in this form is a TextBox, so each one gets the same 220-pixel
                // width.
                if (c is TextBox) c.Width = 220;
                form.Controls.Add(c);
            }
        }

        private void Clear()
        {
            _grid.ClearSelection();
            _grid.CurrentCell = null;
            // Clearing the current cell also makes Selected() return null, so the next save
            // appends a new record instead of editing the old one.
            _name.Text = _ip.Text = _role.Text = _os.Text = _rdp.Text = _ssh.Text = _note.Text = "";
        }

        private void SaveCurrent()
        {
            if (_name.Text.Trim().Length == 0) { Ky.Info(this, "Server adı mütləqdir."); return; }
            var r = Selected();
            // With no current row the entered data becomes a new record appended to _all;
            // otherwise the selected record is overwritten in place.
            if (r == null) { r = new ServerRec(); _all.Add(r); }
            r.Name = _name.Text.Trim(); r.Ip = _ip.Text.Trim(); r.Role = _role.Text.Trim();
            r.Os = _os.Text.Trim(); r.Rdp = _rdp.Text.Trim(); r.Ssh = _ssh.Text.Trim(); r.Note = _note.Text.Trim();
            bool saved = SaveStore();
            // Render(r) keeps the saved record current after the rebuild; the success message
            // replaces the count status only when the write succeeded.
            Render(r);
            if (saved) Status = "Saxlanıldı: " + r.Name;
        }

        private ServerRec Selected()
        {
            if (_grid.CurrentRow == null || _grid.CurrentRow.Tag == null) return null;
            return _grid.CurrentRow.Tag as ServerRec;
        }

        private void DeleteCurrent()
        {
            var r = Selected();
            if (r == null) return;
            // When Ky.ShotMode is set, no confirmation is asked and the record is removed at once.
            if (!Ky.ShotMode && MessageBox.Show(this, "\"" + r.Name + "\" silinsin?", "Təsdiq",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _all.Remove(r);
            SaveStore();
            Render();
            // Clear runs after Render, because the rebuild would otherwise refill the fields from
            // a newly current row.
            Clear();
        }

        private void ShowSelected()
        {
            var r = Selected();
            if (r == null) return;
            _name.Text = r.Name; _ip.Text = r.Ip; _role.Text = r.Role;
            _os.Text = r.Os; _rdp.Text = r.Rdp; _ssh.Text = r.Ssh; _note.Text = r.Note;
        }

        private void Render(ServerRec keep = null)
        {
            // A full rebuild: the grid holds only rows that match the filter, each tagged with the
            // record it shows. The given record, else the current one, stays current.
            keep = keep ?? Selected();
            _grid.Rows.Clear();
            string q = _search.Text.Trim();
            foreach (var r in _all)
            {
                // The query is matched case-insensitively against name, IP, role, OS and note
                // joined with spaces; the RDP and SSH ports are not searched, so "3389" only
                // matches a note that contains it.
                if (q.Length > 0 &&
                    (r.Name + " " + r.Ip + " " + r.Role + " " + r.Os + " " + r.Note).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                int i = _grid.Rows.Add(new object[] { r.Name, r.Ip, r.Role, r.Os, r.Rdp, r.Ssh, r.Note });
                _grid.Rows[i].Tag = r;
                if (r == keep) _grid.CurrentCell = _grid.Rows[i].Cells[0];
            }
            // Shows visible over total, for example "5 / 8 server (axtarış: srv)".
            Status = _grid.Rows.Count + " / " + _all.Count + " server" + (q.Length > 0 ? " (axtarış: " + q + ")" : "");
        }

        private void LoadStore()
        {
            // The list is reset before reading, so a failed read leaves it empty rather than half
            // filled.
            _all = new List<ServerRec>();
            try
            {
                if (File.Exists(_store))
                {
                    foreach (var ln in File.ReadAllLines(_store, Encoding.UTF8))
                    {
                        var p = ln.Split('\t');
                        // Lines with fewer than seven tab-separated parts are skipped, and any
                        // parts after the seventh are ignored.
                        if (p.Length >= 7)
                            _all.Add(new ServerRec { Name = p[0], Ip = p[1], Role = p[2], Os = p[3], Rdp = p[4], Ssh = p[5], Note = p[6] });
                    }
                }
            } catch (Exception e) { _loadError = e; if (!Ky.ShotMode) Ky.Error(this, e, "Oxunmadı"); }
            Render();
            if (_all.Count == 0 && !Ky.ShotMode) Status = "Server yoxdur. \"Yeni\" ilə əlavə edin, və ya \"Nümunə\".";
        }

        private bool SaveStore()
        {
            try
            {
                // After a failed read every save reports the same error and returns false, leaving
                // the existing file untouched.
                if (_loadError != null) throw _loadError;
                Directory.CreateDirectory(Path.GetDirectoryName(_store));
                var sb = new StringBuilder();
                foreach (var r in _all)
                    sb.AppendLine(string.Join("\t", new[] { r.Name, r.Ip, r.Role, r.Os, r.Rdp, r.Ssh, r.Note }));
                // The whole list is rewritten each time, one tab-joined line per record in the
                // order of _all.
                File.WriteAllText(_store, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception e) { Ky.Error(this, e, "Saxlanmadı"); return false; }
        }

        private void ExportCsv()
        {
            // Exports all records regardless of the current search filter.
            if (_all.Count == 0) { Ky.Info(this, "İxrac üçün server yoxdur."); return; }
            using (var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "serverler_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder(string.Join(";", Cols) + "\r\n");
                foreach (var r in _all)
                    sb.Append(string.Join(";", new[] { r.Name, r.Ip, r.Role, r.Os, r.Rdp, r.Ssh, r.Note }
                        .Select(c => "\"" + (c ?? "").Replace("\"", "\"\"") + "\""))).Append("\r\n");
                // The encoding writes a UTF-8 byte order mark, so programs that read CSV can tell
                // the file is UTF-8.
                File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                Status = "Saxlanıldı: " + sfd.FileName;
            }
        }

        private void LoadDemo()
        {
            // Replaces the list in memory only; nothing is written until the next save or delete,
            // which then overwrites the stored file with these records.
            _all = new List<ServerRec> {
                new ServerRec { Name = "SRV-1C", Ip = "192.168.1.10", Role = "1C klaster (ragent/rmngr)", Os = "Windows Server 2019", Rdp = "3389", Ssh = "", Note = "Produktiv, 8.3.24" },
                new ServerRec { Name = "SRV-SQL", Ip = "192.168.1.11", Role = "MS SQL Server 2019", Os = "Windows Server 2019", Rdp = "3389", Ssh = "", Note = "Ticarət bazası + yedək" },
                new ServerRec { Name = "SRV-TS1", Ip = "192.168.1.25", Role = "Terminal server", Os = "Windows Server 2022", Rdp = "3390", Ssh = "", Note = "10 RDP istifadəçi" },
                new ServerRec { Name = "SRV-WEB", Ip = "192.168.1.30", Role = "Veb-publikasiya (IIS)", Os = "Windows Server 2019", Rdp = "3389", Ssh = "", Note = "1C veb-klient, HTTPS" },
                new ServerRec { Name = "SRV-PG", Ip = "192.168.1.12", Role = "PostgreSQL 15", Os = "Ubuntu 22.04", Rdp = "", Ssh = "22", Note = "Buxalteriya bazası" },
                new ServerRec { Name = "SRV-BACKUP", Ip = "10.0.0.8", Role = "Yedəkləmə / NAS", Os = "Windows Server 2019", Rdp = "3389", Ssh = "", Note = "3-2-1 yedək, offline nüsxə" },
                new ServerRec { Name = "SRV-DC", Ip = "192.168.1.5", Role = "Domain Controller (AD/DNS)", Os = "Windows Server 2019", Rdp = "3389", Ssh = "", Note = "ticaret.local" },
                new ServerRec { Name = "SRV-TEST", Ip = "192.168.1.50", Role = "Test / dev mühiti", Os = "Windows Server 2022", Rdp = "3389", Ssh = "", Note = "Yoxlama bazaları" }
            };
            Render();
            // Marks the first row as selected so the side panel shows a filled record.
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
            Status = "Nümunə: 8 server (1C, SQL, terminal, veb, PostgreSQL, yedək, DC, test).";
        }

        protected override void PrepareShot()
        {
            // Screenshot mode captures the window filled with the sample list instead of the
            // user's stored servers.
            LoadDemo();
        }
    }
}
