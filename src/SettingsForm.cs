/*
 * Builds the settings dialog. Most controls write to the Settings store the moment they change, so
 * there is no save step, and the Done button only closes the dialog. The logon-start checkbox
 * calls the platform autostart setter instead of Settings. The layout is a one-column table that
 * grows to fit its content. Helper methods scale pixel sizes by the program's scale factor and
 * create styled headings, checkboxes and drop-downs. Some rows and texts depend on Platform.Linux.
 * On Windows, if OpenVPN is not found, an install button runs the installer on a background
 * thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OvpnKlient
{
    /// <summary>Settings dialog with diagnostics.</summary>
    class SettingsForm : Form
    {
        /// <summary>
        /// ovpnVersion is only shown in the information label, and "?" is shown when it is null.
        /// </summary>
        public SettingsForm(string ovpnVersion)
        {
            Text = Lang.T("Sazlamalar", "Настройки");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            BackColor = Theme.Card; ForeColor = Theme.Text;
            Font = Theme.F(10);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(S(18));

            var flow = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill, BackColor = Theme.Card
            };
            flow.Controls.Add(new Label { Text = Lang.T("Sazlamalar", "Настройки"),
                AutoSize = true, Font = Theme.F(15, FontStyle.Bold), ForeColor = Theme.Text,
                Margin = new Padding(0,0,0,S(4)) });

            // ---- Dil / Язык
            flow.Controls.Add(Head(Lang.T("Dil", "Язык")));
            var lang = Combo(S(300));
            lang.Items.AddRange(new object[] { "Türkmençe", "Русский", Lang.T("Awtomatik (ulgam)", "Автоматически (система)") });
            string lv = Settings.Get("lang", "auto");
            // Maps the stored language code to a list index. "tm" gives 0 and "ru" gives 1. Any
            // other value, including "auto" or an unknown string, selects the third item.
            lang.SelectedIndex = lv == "tm" ? 0 : lv == "ru" ? 1 : 2;
            // Writes the inverse mapping back on every change, so index 2 is stored as "auto".
            lang.SelectedIndexChanged += (s, e) => Settings.Set("lang", lang.SelectedIndex == 0 ? "tm" : lang.SelectedIndex == 1 ? "ru" : "auto");
            flow.Controls.Add(lang);

            // ---- Görnüş
            flow.Controls.Add(Head(Lang.T("Görnüş", "Оформление")));
            var theme = Combo(S(300));
            theme.Items.AddRange(new object[] { Lang.T("Awtomatik (Windows)", "Автоматически (Windows)"), Lang.T("Ýagty", "Светлая"), Lang.T("Garaňky", "Тёмная") });
            // The key order must match the order of the items added above. Both the initial
            // selection and the change handler use the list index to pick a key.
            string[] tkeys = { "auto", "light", "dark" };
            // An unknown stored theme makes IndexOf return -1, which Math.Max lifts to 0. The box
            // then shows the automatic item without rewriting the setting.
            theme.SelectedIndex = Math.Max(0, Array.IndexOf(tkeys, Settings.Get("theme", "auto")));
            var themeNote = new Label { AutoSize = true, ForeColor = Theme.Sub, Font = Theme.F(8.75f), Visible = false,
                Margin = new Padding(S(2), S(4), 0, 0), Text = Lang.T("Programmany täzeden açanyňyzda işleýär.", "Применится после перезапуска программы.") };
            // Besides saving the key, this reveals the hidden note, because a theme change only
            // takes effect after a restart.
            theme.SelectedIndexChanged += (s, e) => { Settings.Set("theme", tkeys[theme.SelectedIndex]); themeNote.Visible = true; };
            flow.Controls.Add(theme);
            flow.Controls.Add(themeNote);

            // ---- Başlamak / Запуск
            flow.Controls.Add(Head(Lang.T("Başlamak", "Запуск")));
            // The initial checked state comes from the system (the scheduled task, or the Linux
            // autostart check) rather than from Settings. It therefore reflects the real state
            // even if that was changed outside the program.
            var auto = Check(Platform.Linux ? Lang.T("Ulgama girende programmany işlet", "Запускать при входе в систему")
                                            : Lang.T("Windows açylanda programmany işlet (traýda)", "Запускать вместе с Windows (в трее)"),
                             Platform.Linux ? Platform.LinuxAutostartOn() : Autostart.IsOn());
            // Each toggle applies at once. A non-null return is error text and is shown in an
            // error-styled dialog. The checkbox keeps its new state either way.
            auto.CheckedChanged += (s, e) => {
                string err = Platform.Linux ? Platform.LinuxAutostartSet(auto.Checked) : Autostart.Set(auto.Checked);
                if (err != null) Dlg.Info(this, err, true);
            };
            flow.Controls.Add(auto);
            flow.Controls.Add(Bind(Check(Lang.T("Programma açylanda soňky profile awtomatik birik", "Автоподключение к последнему профилю при запуске"), false), "autoconnect", false));
            // Closing to the tray defaults to on for Windows and off for Linux.
            flow.Controls.Add(Bind(Check(Lang.T("Ýapylanda traýa gizle (birikme dowam edýär)", "При закрытии сворачивать в трей (VPN работает)"), !Platform.Linux), "tray_close", !Platform.Linux));

            // ---- Birikme / Подключение
            flow.Controls.Add(Head(Lang.T("Birikme", "Подключение")));
            // The DNS option is added only on Windows. On Linux its stored value is left as it is.
            if (!Platform.Linux) flow.Controls.Add(Bind(Check(Lang.T("DNS syzmasynyň öňüni al (block-outside-dns)", "Защита от утечки DNS (block-outside-dns)"), true), "block_dns", true));
            flow.Controls.Add(Bind(Check(Lang.T("Birikmezden öň sub linkden täzele", "Обновлять по ссылке перед подключением"), true), "refresh_on_connect", true));
            flow.Controls.Add(Bind(Check(Lang.T("Birikmezden öň başga VPN-i awtomatik öçür (OpenVPN, WireGuard, Windows VPN...)",
                                               "Перед подключением автоматически отключать другой VPN (OpenVPN, WireGuard, VPN Windows...)"), true),
                             "stop_other_vpn", true));
            flow.Controls.Add(Bind(Check(Lang.T("Birikende serweriň ýurdyny görkez (IP ipwho.is-e iberilýär)",
                                               "Показывать страну сервера (IP отправляется в ipwho.is)"), true),
                             "show_country", true));

            var drvRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, S(4), 0, 0), BackColor = Theme.Card };
            drvRow.Controls.Add(new Label { Text = Lang.T("Draýwer:", "Драйвер:"), AutoSize = true,
                ForeColor = Theme.Text2, Margin = new Padding(0, S(6), S(8), 0) });
            var drv = Combo(S(220));
            // Like the theme list, these keys are looked up by list index, so they must stay in
            // the same order as the display items.
            string[] keys = { "auto", "dco", "wintun", "tap" };
            drv.Items.AddRange(new object[] { Lang.T("Awtomatik (maslahat)", "Автоматически (рекомендуется)"), "ovpn-dco", "Wintun", "TAP-Windows6" });
            drv.SelectedIndex = Math.Max(0, Array.IndexOf(keys, Settings.Get("driver", "auto")));
            drv.SelectedIndexChanged += (s, e) => Settings.Set("driver", keys[drv.SelectedIndex]);
            drvRow.Controls.Add(drv);
            // The driver row is built on every platform but is only added to the layout on
            // Windows.
            if (!Platform.Linux) flow.Controls.Add(drvRow);

            // ---- Maglumat / Информация
            flow.Controls.Add(Head(Lang.T("Maglumat", "Информация")));
            // A null path means OpenVPN was not found. That selects the red warning text and, on
            // Windows, adds the install button further down.
            string ovpn = Engine.OpenVpnExe();
            // The maximum width makes long paths wrap instead of widening the auto-sized dialog. A
            // height of zero leaves the height unlimited.
            flow.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(S(440), 0),
                ForeColor = ovpn == null ? Theme.Red : Theme.Sub,
                Text = (ovpn == null
                          ? (Platform.Linux
                                 ? Lang.T("OpenVPN tapylmady. Terminalda: sudo apt install openvpn", "OpenVPN не найден. В терминале: sudo apt install openvpn")
                                 : Lang.T("OpenVPN tapylmady. OVPN Client gurnaýjysyny täzeden işlediň.", "OpenVPN не найден. Запустите установщик OVPN Client заново."))
                          : "OVPN Client " + Sub.AppVer + (Platform.Linux ? " (Linux)" : " (Windows)") + "\nOpenVPN " + (ovpnVersion ?? "?") + "\n" + ovpn)
            });

            // ---- Bottom buttons
            var btns = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, S(16), 0, 0), Dock = DockStyle.Fill, BackColor = Theme.Card };
            var diag = new FlatBtn(Lang.T("Diagnostika", "Диагностика"), false); diag.Click += (s, e) => Diag.Show(this);
            var folder = new FlatBtn(Lang.T("Maglumat bukjasy", "Папка данных"), false);
            folder.Click += (s, e) => Platform.OpenFolder(Paths.Data);
            var ok = new FlatBtn(Lang.T("Taýýar", "Готово"), true) { DialogResult = DialogResult.OK };
            btns.Controls.Add(ok); btns.Controls.Add(folder);
            btns.Controls.Add(diag);
            if (ovpn == null && !Platform.Linux)
            {
                var bInst = new FlatBtn(Lang.T("OpenVPN gurna", "Установить OpenVPN"), true);
                // The installer runs on a background thread so the dialog stays responsive. Its
                // result is passed back to the UI thread with BeginInvoke.
                bInst.Click += (s, e) => {
                    bInst.Enabled = false; bInst.Text = Lang.T("Gurulýar...", "Установка...");
                    new System.Threading.Thread(() => {
                        // Progress lines are discarded. A null result means the install succeeded.
                        string err = Diag.InstallOpenVpn(l => { });
                        // BeginInvoke throws if the form's handle no longer exists, for example
                        // when the dialog was closed during the install. In that case the empty
                        // catch drops the result.
                        try { BeginInvoke(new Action(() => {
                            // On success the button shows a check mark and stays disabled. On
                            // failure it returns to its original text and is enabled again so the
                            // user can retry.
                            bInst.Text = err == null ? "✓" : Lang.T("OpenVPN gurna", "Установить OpenVPN");
                            bInst.Enabled = (err != null);
                            Dlg.Info(this, err ?? Lang.T("OpenVPN gurnaldy. Programmany täzeden açyň.", "OpenVPN установлен. Перезапустите программу."), err != null);
                        })); } catch { }
                    }) { IsBackground = true }.Start();
                };
                btns.Controls.Add(bInst);
            }
            flow.Controls.Add(btns);

            // Done acts as both the accept and the cancel button, so Enter and Escape both close
            // the dialog with OK. Because settings are saved as they change, both paths have the
            // same effect.
            AcceptButton = ok; CancelButton = ok;
            Controls.Add(flow);
        }

        /// <summary>
        /// Scales a design-size pixel value by Program.S and rounds it. For example, 18 at a scale
        /// of 1.5 gives 27.
        /// </summary>
        static int S(int v) { return (int)Math.Round(v * Program.S); }
        Label Head(string t)
        {
            // Headings are upper-cased with invariant-culture rules, so the result does not depend
            // on the current culture.
            return new Label { Text = t.ToUpperInvariant(), AutoSize = true, Font = Theme.F(8.5f, FontStyle.Bold), ForeColor = Theme.Sub, Margin = new Padding(0, S(16), 0, S(6)) };
        }
        CheckBox Check(string t, bool v)
        {
            return new CheckBox { Text = t, AutoSize = true, Checked = v, ForeColor = Theme.Text, Margin = new Padding(S(2), S(3), 0, S(3)) };
        }
        static ComboBox Combo(int w)
        {
            // DropDownList allows choosing an item but not typing text. SelectedIndex therefore
            // stays on a listed item, which the key-array lookups above rely on.
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = w, Font = Theme.F(10),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Dark ? Theme.Card2 : Theme.Card, ForeColor = Theme.Text };
        }
        /// <summary>
        /// Loads the stored value before attaching the handler, so this initial assignment does not
        /// write back to Settings. It also overrides the checked value given to Check, which makes
        /// def the effective default.
        /// </summary>
        CheckBox Bind(CheckBox c, string key, bool def)
        {
            c.Checked = Settings.GetBool(key, def);
            c.CheckedChanged += (s, e) => Settings.Set(key, c.Checked);
            return c;
        }
    }
}
