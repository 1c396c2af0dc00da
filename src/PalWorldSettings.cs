/*
 * Runs the desktop editor for a PalWorldSettings.ini file. It merges the server file with an
 * embedded default template and field metadata into a list of SettingRow objects, shows them in a
 * filterable grid with per-row validation, and writes them back with a timestamped backup. The
 * constructor loads embedded resources and any cached channel data, builds the UI, then reads the
 * config. After the form is shown it may ask for a config path and starts a remote channel
 * refresh. The `rows` list is the single source of truth: the grid binds to a copied list of the
 * same objects, so cell edits reach `rows` directly, while filtering and rebinding only change
 * which rows are visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PalWorldSettingsDesktop
{
    internal sealed class EditorForm : Form
    {
        private readonly BindingSource bindingSource = new BindingSource();
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox searchBox = new TextBox();
        private readonly Label statusLabel = new Label();
        private readonly Label statsLabel = new Label();
        private readonly Label pathLabel = new Label();
        private readonly Label providerLabel = new Label();
        private readonly Label toastLabel = new Label();
        private readonly System.Windows.Forms.Timer toastTimer = new System.Windows.Forms.Timer();
        private readonly Panel adBar = new Panel();
        private readonly Color pageBack = Color.FromArgb(243, 246, 250);
        private readonly Color panelBack = Color.White;
        private readonly Color line = Color.FromArgb(226, 232, 240);
        private readonly Color ink = Color.FromArgb(23, 32, 51);
        private readonly Color muted = Color.FromArgb(102, 112, 133);
        private readonly Color accent = Color.FromArgb(37, 99, 235);
        private readonly Color accentHover = Color.FromArgb(29, 78, 216);
        private string defaultRaw;
        private string currentRaw;
        private string currentConfigPath;
        /// <summary>
        /// The default is UTF-8 without a byte-order mark. ReloadConfig resets to it whenever no
        /// file was read, so a newly created file is written the same way.
        /// </summary>
        private Encoding currentEncoding = new UTF8Encoding(false);
        private ChannelConfig channel;
        private bool promptForConfigPath;
        /// <summary>
        /// Holds every merged row, whatever the search filter. SaveConfig, RestoreDefaults and
        /// UpdateStats work on this list and never on the filtered grid view.
        /// </summary>
        private List<SettingRow> rows = new List<SettingRow>();
        /// <summary>
        /// Keyed without regard to case, so metadata entries match INI keys that differ only in
        /// letter case.
        /// </summary>
        private Dictionary<string, FieldMeta> metadata = new Dictionary<string, FieldMeta>(StringComparer.OrdinalIgnoreCase);

        public EditorForm()
        {
            Text = "幻兽帕鲁配置编辑器 v1.1.0";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 660);
            Size = new Size(1300, 800);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = pageBack;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Resize += delegate { PositionToast(); };

            // ReadResource throws when a resource is absent, so a build without these three
            // embedded files fails here, before any UI exists.
            defaultRaw = ReadResource("DefaultPalWorldSettings.ini");
            metadata = ReadMetadataJson(ReadResource("field-meta.json"));
            channel = ChannelConfig.FromJson(ReadResource("channel.json"));
            // A cached channel replaces the embedded one wholesale; the embedded channel.json is
            // only used when the cache read returns null.
            ChannelConfig cachedChannel = RemoteChannelConfig.ReadCache();
            if (cachedChannel != null) channel = cachedChannel;
            AppSettings settings = AppSettings.Load();
            currentConfigPath = settings.ConfigPath;
            // The first-run prompt is only shown when no file exists yet at the remembered path;
            // an existing file at the default path skips it.
            promptForConfigPath = settings.IsFirstRun && !File.Exists(currentConfigPath);

            BuildUi();
            ReloadConfig();
            // Deferred to Shown so the message box and file dialog have a visible owner window.
            // The flag is cleared before the dialog so the prompt cannot appear twice.
            Shown += delegate
            {
                if (promptForConfigPath)
                {
                    promptForConfigPath = false;
                    DialogResult result = MessageBox.Show(this,
                        "首次运行请选择服务端的 PalWorldSettings.ini。\r\n\r\n如果配置文件尚未生成，可选择预计保存的位置。",
                        "PalWorldSettings", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (result == DialogResult.OK) ChangeConfigPath();
                }
                // ApplyRemoteChannel is the callback and may run after the form has closed, which
                // is why it checks IsDisposed.
                RemoteChannelConfig.RefreshAsync(this, ApplyRemoteChannel);
            };
        }

        /// <summary>
        /// Builds a header docked at the top over a fill area that holds the grid card and the
        /// right-hand ad bar, plus a floating toast label. WinForms docks controls in reverse order
        /// of addition, so the control added last takes its edge first. That is why the title is
        /// added last, to sit at the very top, and why each Fill control is added before its
        /// siblings, so it only gets the space they leave.
        /// </summary>
        private void BuildUi()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 188, Padding = new Padding(18, 16, 18, 12), BackColor = panelBack };
            header.Paint += delegate(object sender, PaintEventArgs e) { e.Graphics.DrawLine(new Pen(line), 0, header.Height - 1, header.Width, header.Height - 1); };
            Label title = new Label { Dock = DockStyle.Top, Height = 32, ForeColor = ink, Text = "幻兽帕鲁配置编辑器", Font = new Font(Font.FontFamily, 15F, FontStyle.Bold) };
            providerLabel.Dock = DockStyle.Top;
            providerLabel.Height = 24;
            providerLabel.ForeColor = accent;
            providerLabel.Text = ProviderText();
            pathLabel.Dock = DockStyle.Top;
            pathLabel.Height = 22;
            pathLabel.AutoEllipsis = true;
            pathLabel.ForeColor = muted;
            statusLabel.Dock = DockStyle.Top;
            statusLabel.Height = 30;
            statusLabel.Padding = new Padding(0, 5, 0, 0);
            statusLabel.ForeColor = muted;

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(0, 8, 0, 0), WrapContents = true };
            buttons.BackColor = panelBack;
            buttons.Controls.Add(MakeButton("重新读取", 90, delegate { ReloadConfig(); }));
            buttons.Controls.Add(MakeButton("保存到服务端", 110, true, delegate { SaveConfig(); }));
            buttons.Controls.Add(MakeButton("恢复默认配置", 120, delegate { RestoreDefaults(); }));
            buttons.Controls.Add(MakeButton("备份当前文件", 110, delegate { BackupConfig(); }));
            buttons.Controls.Add(MakeButton("打开目录", 90, delegate { OpenConfigFolder(); }));
            buttons.Controls.Add(MakeButton("更改路径", 90, delegate { ChangeConfigPath(); }));
            buttons.Controls.Add(MakeButton("默认路径", 90, delegate { RestoreDefaultPath(); }));
            buttons.Controls.Add(new Label { Width = 42, Height = 30, ForeColor = muted, TextAlign = ContentAlignment.MiddleRight, Text = "搜索" });
            searchBox.Width = 280;
            searchBox.Height = 30;
            searchBox.BorderStyle = BorderStyle.FixedSingle;
            searchBox.Margin = new Padding(3, 2, 12, 3);
            searchBox.TextChanged += delegate { ApplyFilter(); };
            buttons.Controls.Add(searchBox);
            statsLabel.AutoSize = true;
            statsLabel.Height = 28;
            statsLabel.ForeColor = muted;
            statsLabel.TextAlign = ContentAlignment.MiddleLeft;
            buttons.Controls.Add(statsLabel);
            header.Controls.Add(buttons);
            header.Controls.Add(statusLabel);
            header.Controls.Add(pathLabel);
            header.Controls.Add(providerLabel);
            header.Controls.Add(title);

            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(12);
            grid.BackgroundColor = panelBack;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = line;
            grid.AutoGenerateColumns = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
            grid.DefaultCellStyle.BackColor = panelBack;
            grid.DefaultCellStyle.ForeColor = ink;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(226, 236, 255);
            grid.DefaultCellStyle.SelectionForeColor = ink;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 253);
            grid.RowTemplate.Height = 42;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ink;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            grid.ColumnHeadersHeight = 40;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            // Rebinding recreates the grid rows with the default text cells, so the Value cells
            // must be rebuilt after every binding pass and not only once.
            grid.DataBindingComplete += delegate { ConfigureValueCells(); };
            // Suppresses the grid's default exception dialog when a cell value cannot be committed
            // or displayed; invalid input is instead rejected in ValidateGridCell.
            grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            grid.CellClick += HandleGridCellClick;
            grid.CellValidating += ValidateGridCell;
            grid.CellEndEdit += delegate(object sender, DataGridViewCellEventArgs e) { RefreshRowStatus(e.RowIndex); };
            grid.CellFormatting += FormatGridCell;
            grid.EditingControlShowing += ConfigureEditingControl;
            // An open drop-down list would otherwise stay in place while its cell scrolls away.
            grid.Scroll += delegate { CloseActiveDropDown(); };
            grid.MouseWheel += delegate { CloseActiveDropDown(); };
            // Each column name matches a SettingRow property through DataPropertyName. Only Value
            // is editable, and the code elsewhere looks columns up by these names.
            AddColumn("Status", "状态", 70, true);
            AddColumn("Label", "中文名称", 170, true);
            AddColumn("Key", "参数", 230, true);
            AddColumn("Value", "当前值（点击这里编辑）", 250, false);
            AddColumn("DefaultValue", "默认值（只读参考）", 210, true);
            AddColumn("Help", "说明", 420, true);
            grid.Columns["Value"].DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255);
            grid.Columns["Value"].DefaultCellStyle.SelectionBackColor = Color.FromArgb(191, 219, 254);
            grid.Columns["DefaultValue"].DefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            grid.Columns["DefaultValue"].DefaultCellStyle.ForeColor = muted;

            Panel centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = pageBack };
            BuildAdBar();
            Panel card = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = pageBack };
            card.Controls.Add(grid);
            centerPanel.Controls.Add(card);
            centerPanel.Controls.Add(adBar);
            Controls.Add(centerPanel);
            Controls.Add(header);

            toastLabel.AutoSize = false;
            toastLabel.Visible = false;
            toastLabel.Height = 34;
            toastLabel.Width = 280;
            toastLabel.Padding = new Padding(12, 8, 12, 6);
            toastLabel.BackColor = ink;
            toastLabel.ForeColor = Color.White;
            toastLabel.TextAlign = ContentAlignment.MiddleLeft;
            toastTimer.Interval = 2600;
            toastTimer.Tick += delegate { toastTimer.Stop(); toastLabel.Visible = false; };
            // The toast is added to the form itself, above the docked panels, and brought to the
            // front so it overlays the grid in the bottom-right corner.
            Controls.Add(toastLabel);
            toastLabel.BringToFront();
            PositionToast();
        }

        /// <summary>
        /// Configures the right-docked panel and fills it. It returns the same field it filled, and
        /// BuildUi ignores the return value and adds `adBar` itself.
        /// </summary>
        private Panel BuildAdBar()
        {
            adBar.Dock = DockStyle.Right;
            adBar.Width = 286;
            adBar.Padding = new Padding(0, 12, 14, 12);
            adBar.BackColor = pageBack;
            RenderAds();
            return adBar;
        }

        private void RenderAds()
        {
            while (adBar.Controls.Count > 0) adBar.Controls[0].Dispose();
            // 右下角先加入署名控件，使其保持在最底部。
            adBar.Controls.Add(MakeWatermark());
            // Each box docks Top, and later Top-docked controls are placed above earlier ones.
            // Adding the list in reverse therefore puts the first ad at the top: with ads A, B, C,
            // the order of addition is C, B, A, and they show top to bottom as A, B, C.
            foreach (AdItem ad in channel.Ads.AsEnumerable().Reverse()) adBar.Controls.Add(MakeAdBox(ad));
        }

        /// <summary>
        /// Swaps in the refreshed channel and redraws only the parts that depend on it: the
        /// provider line and the ad bar. A null result keeps the current channel.
        /// </summary>
        private void ApplyRemoteChannel(ChannelConfig updatedChannel)
        {
            if (updatedChannel == null || IsDisposed) return;
            channel = updatedChannel;
            providerLabel.Text = ProviderText();
            RenderAds();
        }

        private string ProviderText()
        {
            // A blank watermark falls back to a text built from the provider name; otherwise the
            // watermark itself is shown in the header.
            return string.IsNullOrWhiteSpace(channel.Watermark)
                ? "Power by " + channel.ProviderName + " v1.1.0"
                : channel.Watermark;
        }

        private Panel MakeAdBox(AdItem ad)
        {
            bool hasImage = !string.IsNullOrWhiteSpace(ad.ImageUrl);
            // Boxes with an image are 72 pixels taller, enough for the 70-pixel picture plus
            // spacing.
            Panel box = new Panel { Dock = DockStyle.Top, Height = hasImage ? 204 : 132, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 12), BackColor = panelBack };
            box.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(line))
                    e.Graphics.DrawRectangle(border, 0, 0, box.Width - 1, box.Height - 1);
                using (SolidBrush accentBrush = new SolidBrush(accent))
                    e.Graphics.FillRectangle(accentBrush, 0, 0, 4, box.Height);
            };
            Label title = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = ink, Text = ad.Title, Font = new Font(Font.FontFamily, 10F, FontStyle.Bold) };
            Label body = new Label { Dock = DockStyle.Fill, ForeColor = muted, Text = ad.Body };
            LinkLabel detail = new LinkLabel { Dock = DockStyle.Bottom, Height = 24, Text = "查看详情 →", LinkColor = accent, ActiveLinkColor = accentHover };
            detail.Click += delegate { OpenUrl(ad.Url); };
            // The body fills the box, so it is added first and docks last, taking whatever height
            // the title, link and picture leave.
            box.Controls.Add(body);
            box.Controls.Add(detail);
            box.Controls.Add(title);
            if (hasImage)
            {
                PictureBox picture = new PictureBox { Dock = DockStyle.Top, Height = 70, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(248, 250, 252), Margin = new Padding(0, 0, 0, 8) };
                // Added after the title, so this Top-docked picture ends up above the title.
                box.Controls.Add(picture);
                LoadRemoteImageAsync(picture, ad.ImageUrl);
            }
            return box;
        }

        private Label MakeWatermark()
        {
            return new Label { Dock = DockStyle.Bottom, Height = 46, ForeColor = Color.FromArgb(130, 138, 150), TextAlign = ContentAlignment.BottomLeft, Text = channel.Watermark };
        }

        private void OpenUrl(string url)
        {
            try
            {
                Uri uri;
                // Only absolute http and https addresses are launched; anything else throws into
                // the local catch, the same path as a launch failure.
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) throw new InvalidOperationException("链接地址无效。");
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                // Any non-blank address is copied, even one that failed the scheme check, so the
                // user can still see and inspect it.
                if (!string.IsNullOrWhiteSpace(url)) Clipboard.SetText(url);
                MessageBox.Show(this, "无法打开链接，地址已复制到剪贴板。", "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private Button MakeButton(string text, int width, EventHandler handler)
        {
            return MakeButton(text, width, false, handler);
        }

        /// <summary>
        /// Primary buttons use a filled accent background with no border; the others are white with
        /// a thin border. The hover handlers switch between the matching pair of colors.
        /// </summary>
        private Button MakeButton(string text, int width, bool primary, EventHandler handler)
        {
            Button button = new Button { Text = text, Width = width, Height = 30, Margin = new Padding(3), Cursor = Cursors.Hand };
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = primary ? accent : line;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.BackColor = primary ? accent : Color.White;
            button.ForeColor = primary ? Color.White : ink;
            button.MouseEnter += delegate { button.BackColor = primary ? accentHover : Color.FromArgb(248, 250, 252); };
            button.MouseLeave += delegate { button.BackColor = primary ? accent : Color.White; };
            button.Click += handler;
            return button;
        }

        private void FormatGridCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Only cells of the Status column in real data rows are styled; header cells arrive
            // with row index -1.
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Status") return;
            string status = Convert.ToString(e.Value);
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (status == "已修改") cell.Style.ForeColor = Color.FromArgb(23, 118, 64);
            else if (status == "已补齐") cell.Style.ForeColor = Color.FromArgb(36, 96, 178);
            else if (status == "额外") cell.Style.ForeColor = Color.FromArgb(176, 50, 50);
            else cell.Style.ForeColor = muted;
            cell.Style.Font = new Font(Font, FontStyle.Bold);
        }

        private void AddColumn(string property, string header, int width, bool readOnly)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, Name = property, Width = width, ReadOnly = readOnly });
        }

        /// <summary>
        /// Reads the file if it exists and remembers its encoding so a save writes it back the same
        /// way. A missing file yields an empty text, so the merge shows the default template. The
        /// read-or-missing decision drives both the status line and the toast through
        /// `currentRaw.Length`.
        /// </summary>
        private void ReloadConfig()
        {
            try
            {
                pathLabel.Text = "配置路径：" + currentConfigPath;
                if (File.Exists(currentConfigPath))
                {
                    TextDocument document = TextFile.Read(currentConfigPath);
                    currentRaw = document.Text;
                    currentEncoding = document.Encoding;
                }
                else
                {
                    currentRaw = string.Empty;
                    currentEncoding = new UTF8Encoding(false);
                }

                rows = SettingsCore.Merge(defaultRaw, currentRaw, metadata);
                BindRows(rows);
                statusLabel.Text = currentRaw.Length > 0 ? "已读取服务端配置。" : "配置文件不存在，当前显示默认模板；保存时会创建文件。";
                UpdateStats();
                ShowToast(currentRaw.Length > 0 ? "已读取服务端配置" : "未找到配置文件，已加载默认模板");
            }
            catch (Exception exception)
            {
                // After a read failure the editor still shows the template and resets the raw
                // text, so a later save generates from the default template instead of a half-read
                // file.
                currentRaw = string.Empty;
                currentEncoding = new UTF8Encoding(false);
                rows = SettingsCore.Merge(defaultRaw, string.Empty, metadata);
                BindRows(rows);
                ShowFileError("无法读取配置文件", exception);
            }
        }

        /// <summary>
        /// Clearing DataSource first forces a full rebind. The BindingList holds the same
        /// SettingRow objects as the source, so a filtered view still edits the rows in `rows`.
        /// </summary>
        private void BindRows(IEnumerable<SettingRow> source)
        {
            bindingSource.DataSource = null;
            bindingSource.DataSource = new BindingList<SettingRow>(source.ToList());
            grid.DataSource = bindingSource;
            ConfigureValueCells();
        }

        /// <summary>
        /// Replaces each row's Value cell with a plain text cell or a drop-down, depending on
        /// whether InputRules gives the setting a fixed option list.
        /// </summary>
        private void ConfigureValueCells()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                SettingRow setting = row.DataBoundItem as SettingRow;
                if (setting == null) continue;
                List<string> options = InputRules.GetOptions(setting).ToList();
                if (options.Count == 0)
                {
                    row.Cells["Value"] = new DataGridViewTextBoxCell { Value = setting.Value };
                    continue;
                }

                // The current value is appended when it is not among the options (compared without
                // case), so a drop-down can still show a value outside the list. For example,
                // options True and False with a value of 1 give the items True, False, 1.
                if (!options.Contains(setting.Value, StringComparer.OrdinalIgnoreCase)) options.Add(setting.Value);
                DataGridViewComboBoxCell combo = new DataGridViewComboBoxCell { FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton, Value = setting.Value };
                foreach (string option in options) combo.Items.Add(option);
                row.Cells["Value"] = combo;
            }
        }

        private void HandleGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Value") return;
            // A single click starts editing the Value cell at once instead of needing a second
            // click.
            grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            grid.BeginEdit(true);
            ComboBox combo = grid.EditingControl as ComboBox;
            // Opening the list is posted with BeginInvoke so it happens after the click has
            // finished processing; opened synchronously it could close again straight away.
            if (combo != null) BeginInvoke(new Action(delegate { combo.DroppedDown = true; }));
        }

        private void ConfigureEditingControl(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            ComboBox combo = e.Control as ComboBox;
            if (combo == null) return;
            // DropDownList stops typing free text, so a drop-down cell can only take one of its
            // items.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.IntegralHeight = false;
            combo.MaxDropDownItems = 8;
            BeginInvoke(new Action(delegate { combo.DroppedDown = true; }));
        }

        private void CloseActiveDropDown()
        {
            ComboBox combo = grid.EditingControl as ComboBox;
            if (combo != null && combo.DroppedDown) combo.DroppedDown = false;
        }

        private void ApplyFilter()
        {
            // Commits any edit in progress before the grid is rebound, so a half-typed value is
            // not lost.
            grid.EndEdit();
            string query = SearchHelper.Normalize(searchBox.Text);
            string compactQuery = SearchHelper.Compact(searchBox.Text);
            // An empty query rebinds the full list. Otherwise each row is matched with both the
            // normalized query and the compacted form of the raw search text.
            if (query.Length == 0)
            {
                BindRows(rows);
                return;
            }
            BindRows(rows.Where(delegate (SettingRow row) { return row.MatchesSearch(query, compactQuery); }));
        }

        /// <summary>
        /// The binding source and the grid share row indexes even when filtered, so the edited row
        /// is looked up through the binding source. Its value is normalized, its status recomputed,
        /// and the row repainted.
        /// </summary>
        private void RefreshRowStatus(int rowIndex)
        {
            // Guards against indexes left over from a rebind that shrank the list, and against the
            // header row (-1).
            if (rowIndex < 0 || rowIndex >= bindingSource.Count) return;
            SettingRow item = (SettingRow)bindingSource[rowIndex];
            item.Value = InputRules.NormalizeValue(item, item.Value);
            item.Status = item.GetStatus();
            grid.InvalidateRow(rowIndex);
            UpdateStats();
            ShowToast("修改完成");
        }

        /// <summary>
        /// Validates the pending text on a clone, so the bound row keeps its old value until the
        /// edit passes. Setting Cancel keeps the editor open on the bad value.
        /// </summary>
        private void ValidateGridCell(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Value") return;
            SettingRow source = grid.Rows[e.RowIndex].DataBoundItem as SettingRow;
            if (source == null) return;
            SettingRow preview = source.CloneWithValue(Convert.ToString(e.FormattedValue));
            string error = InputRules.Validate(preview);
            if (string.IsNullOrEmpty(error)) return;
            e.Cancel = true;
            MessageBox.Show(this, error, "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Recomputes every row's status first, then counts exact matches of three status strings;
        /// any other status counts only toward the total.
        /// </summary>
        private void UpdateStats()
        {
            foreach (SettingRow row in rows) row.Status = row.GetStatus();
            statsLabel.Text = string.Format("字段 {0} | 已修改 {1} | 已补齐 {2} | 额外 {3}",
                rows.Count,
                rows.Count(delegate (SettingRow row) { return row.Status == "已修改"; }),
                rows.Count(delegate (SettingRow row) { return row.Status == "已补齐"; }),
                rows.Count(delegate (SettingRow row) { return row.Status == "额外"; }));
        }

        /// <summary>
        /// The order is: commit the pending edit, validate and normalize every row, make sure the
        /// directory exists, back up an existing file, generate the new text, and write it. Nothing
        /// is written when validation fails, and the backup always comes before the write.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                grid.EndEdit();
                string error = ValidateAllRows();
                if (!string.IsNullOrEmpty(error))
                {
                    MessageBox.Show(this, error, "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // GetFullPath throws on a malformed path, and that error lands in the catch below
                // like any other I/O failure.
                string directory = Path.GetDirectoryName(Path.GetFullPath(currentConfigPath));
                if (string.IsNullOrEmpty(directory)) throw new InvalidOperationException("配置文件路径无效。");
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                if (File.Exists(currentConfigPath))
                {
                    // The backup name is the full file name followed by a dot, the local time as
                    // yyyyMMdd-HHmmss, and .bak. Two saves within the same second overwrite the
                    // same backup because of the true flag.
                    string backupPath = currentConfigPath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
                    File.Copy(currentConfigPath, backupPath, true);
                }

                // Generate starts from the existing text, or from the template when the file was
                // empty or missing.
                string original = string.IsNullOrEmpty(currentRaw) ? defaultRaw : currentRaw;
                string content = SettingsCore.Generate(original, rows);
                TextFile.Write(currentConfigPath, content, currentEncoding);
                currentRaw = content;
                // The rows are rebuilt from the text just written, so statuses compare against the
                // saved file. ApplyFilter then rebinds them under the current search.
                rows = SettingsCore.Merge(defaultRaw, currentRaw, metadata);
                ApplyFilter();
                statusLabel.Text = "已保存：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                ShowToast("保存完成");
                MessageBox.Show(this, "已安全保存到服务端配置文件。", "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                ShowFileError("无法保存配置文件", exception);
            }
        }

        /// <summary>
        /// Sets every row that has a default back to it; extra rows, which the template lacks, keep
        /// their values. Only memory changes until the user saves.
        /// </summary>
        private void RestoreDefaults()
        {
            grid.EndEdit();
            foreach (SettingRow row in rows)
            {
                if (row.IsExtra) continue;
                row.Value = row.DefaultValue;
                row.Status = row.GetStatus();
            }
            ApplyFilter();
            UpdateStats();
            statusLabel.Text = "已恢复默认配置，点击保存后写回服务端。";
            ShowToast("已恢复默认配置，尚未保存");
        }

        /// <summary>
        /// Stops at the first error and returns it, or an empty string when every row passes.
        /// Normalization writes back into each row as it goes, so rows checked before a failing one
        /// stay normalized.
        /// </summary>
        private string ValidateAllRows()
        {
            foreach (SettingRow row in rows)
            {
                row.Value = InputRules.NormalizeValue(row, row.Value);
                string error = InputRules.Validate(row);
                if (!string.IsNullOrEmpty(error)) return error;
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses the same backup naming as SaveConfig, including the overwrite within one second.
        /// </summary>
        private void BackupConfig()
        {
            if (!File.Exists(currentConfigPath))
            {
                MessageBox.Show(this, "当前配置文件不存在，无法备份。", "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                string backupPath = currentConfigPath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
                File.Copy(currentConfigPath, backupPath, true);
                statusLabel.Text = "已备份：" + backupPath;
                ShowToast("备份完成");
                MessageBox.Show(this, "已备份：" + backupPath, "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                ShowFileError("无法备份配置文件", exception);
            }
        }

        private void OpenConfigFolder()
        {
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(currentConfigPath));
                if (string.IsNullOrEmpty(directory)) throw new InvalidOperationException("配置文件路径无效。");
                // The directory is created so Explorer has something to open even before the first
                // save.
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                System.Diagnostics.Process.Start("explorer.exe", directory);
            }
            catch (Exception exception)
            {
                ShowFileError("无法打开配置目录", exception);
            }
        }

        private void ChangeConfigPath()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 PalWorldSettings.ini";
                dialog.Filter = "PalWorldSettings.ini|PalWorldSettings.ini|INI 文件|*.ini|所有文件|*.*";
                dialog.FileName = Path.GetFileName(currentConfigPath);
                // Turned off so the user can pick a location where the file does not exist yet;
                // saving will create it there.
                dialog.CheckFileExists = false;
                string directory = Path.GetDirectoryName(currentConfigPath);
                // A relative or rootless path can give an empty directory, which Directory.Exists
                // rejects, so the dialog then opens at its own default location.
                if (Directory.Exists(directory)) dialog.InitialDirectory = directory;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The new path is remembered first and then loaded, so a read failure still leaves
                // the chosen path in place.
                currentConfigPath = dialog.FileName;
                SaveCurrentConfigPath();
                ReloadConfig();
                ShowToast("配置路径已更新");
            }
        }

        private void RestoreDefaultPath()
        {
            currentConfigPath = DefaultConfigPath.Value;
            SaveCurrentConfigPath();
            ReloadConfig();
            ShowToast("已恢复默认路径");
        }

        /// <summary>
        /// A failure here is only reported; the path stays in use for this session but will not be
        /// recalled next start.
        /// </summary>
        private void SaveCurrentConfigPath()
        {
            try
            {
                AppSettings.Save(new AppSettings { ConfigPath = currentConfigPath });
            }
            catch (Exception exception)
            {
                ShowFileError("无法记住配置文件路径", exception);
            }
        }

        private void ShowFileError(string action, Exception exception)
        {
            // Access-denied errors get a permission hint in place of the exception text; all other
            // errors show their own message.
            string reason = exception is UnauthorizedAccessException ? "请检查文件权限，或尝试以管理员身份运行。" : exception.Message;
            statusLabel.Text = action + "。";
            MessageBox.Show(this, action + "。\r\n\r\n" + reason, "PalWorldSettings", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Stopping the timer before restarting it gives each new message a full 2600 ms, even when
        /// an earlier toast is still visible.
        /// </summary>
        private void ShowToast(string message)
        {
            toastTimer.Stop();
            toastLabel.Text = message;
            PositionToast();
            toastLabel.Visible = true;
            toastLabel.BringToFront();
            toastTimer.Start();
        }

        /// <summary>
        /// Places the toast 18 pixels in from the bottom-right corner, but never closer than 12
        /// pixels to the top-left. For a 1284×761 client area this gives Left 1284-280-18 = 986 and
        /// Top 761-34-18 = 709; for a client width of 200 the sum is negative, so Left becomes 12.
        /// </summary>
        private void PositionToast()
        {
            toastLabel.Left = Math.Max(12, ClientSize.Width - toastLabel.Width - 18);
            toastLabel.Top = Math.Max(12, ClientSize.Height - toastLabel.Height - 18);
        }

        /// <summary>
        /// The name is passed as the full manifest resource name, with no namespace prefix added. A
        /// missing resource throws instead of returning empty text.
        /// </summary>
        private static string ReadResource(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("缺少嵌入资源：" + name);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Downloads on a thread-pool thread, then hands the image to the UI thread. The picture
        /// can be disposed at any point, for example when RenderAds clears the ad bar, so disposal
        /// is checked both before and after marshaling.
        /// </summary>
        private static void LoadRemoteImageAsync(PictureBox picture, string url)
        {
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                Image image = null;
                try
                {
                    image = RemoteChannelConfig.DownloadImage(url);
                    // BeginInvoke needs a window handle, so a picture with no handle yet is
                    // skipped as well and the image discarded.
                    if (image == null || picture.IsDisposed || !picture.IsHandleCreated)
                    {
                        if (image != null) image.Dispose();
                        return;
                    }
                    picture.BeginInvoke(new Action(delegate
                    {
                        if (picture.IsDisposed) { image.Dispose(); return; }
                        picture.Image = image;
                        // The image is tied to the picture's lifetime, so rebuilding the ad bar
                        // releases downloaded images too.
                        picture.Disposed += delegate { image.Dispose(); };
                    }));
                }
                catch
                {
                    // Any download or marshaling failure is silently dropped, leaving the box
                    // without its picture.
                    if (image != null) image.Dispose();
                }
            });
        }

        /// <summary>
        /// Extracts entries with a regular expression instead of a JSON parser. It only matches
        /// objects that have exactly the string fields key, label and help, in that order; any
        /// other shape is skipped. A later entry with the same key replaces an earlier one.
        /// </summary>
        private static Dictionary<string, FieldMeta> ReadMetadataJson(string json)
        {
            Dictionary<string, FieldMeta> result = new Dictionary<string, FieldMeta>(StringComparer.OrdinalIgnoreCase);
            Regex item = new Regex("\\{\\s*\"key\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"label\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"help\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*\\}", RegexOptions.Singleline);
            foreach (Match match in item.Matches(json))
            {
                // Only the label and help are unescaped; the key is stored exactly as it appears
                // between the quotes.
                result[match.Groups[1].Value] = new FieldMeta { Label = DecodeJsString(match.Groups[2].Value), Help = DecodeJsString(match.Groups[3].Value) };
            }
            return result;
        }

        /// <summary>
        /// Undoes just three escapes: backslash-n, an escaped quote and a double backslash. Any
        /// other escape sequence stays as written.
        /// </summary>
        private static string DecodeJsString(string value)
        {
            return value.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}
