/*
 * Self-checks run against the live main window, each reporting pass or fail with a message through
 * the supplied check callback. ShownTexts walks a control tree with the supplied enumerator and
 * gathers every visible wording. PlainWordingChecks and LanguageChecks build on it: they drive
 * pages and probe preview states, collect texts in one language and then in English, and compare
 * or filter them. Both save report and homeRun first and restore them in finally blocks, so the
 * window ends in Chinese on feature page 0. FeedbackChecks exercises the feedback JSON, the HTTPS
 * rule, sending to a local mock server and the feedback dialog, with its sending and link opening
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BmcKit {
    public partial class MainForm : Form {
        // Every text visible under root plus every item and column header of its tables.
        List<string> ShownTexts(Control root, Func<Control, IEnumerable<Control>> all) {
            // The root's own text comes first. Which descendants are visited depends only on the
            // `all` enumerator. Texts are appended in visiting order and never deduplicated, so
            // two calls on the same window state give equal lists, which SequenceEqual in
            // LanguageChecks depends on.
            List<string> found = new List<string> { root.Text };
            foreach (Control c in all(root)) {
                // The set-up pages keep their lists hidden under a dropdown, so the choice lists
                // are walked too.
                FilterCombo chooser = c as FilterCombo;
                // A visible FilterCombo gives its choice items here, before the next line can skip
                // the control. When it is a ComboBox, its own Text and tooltip are never added, so
                // only the items count.
                if (chooser != null && chooser.Visible) found.AddRange(chooser.Items.Cast<object>().Select(delegate (object x) { return x.ToString(); }));
                // Hidden controls and every ComboBox stop here, so their text, tooltip, segments
                // and grid contents are all left out.
                if (!c.Visible || c is ComboBox) continue;
                TextBoxBase text = c as TextBoxBase;
                // Editable text boxes are skipped. Read-only ones count as wording, except `log`,
                // which is skipped even though it is read-only.
                if (text != null && (!text.ReadOnly || text == log)) continue;
                found.Add(c.Text);
                // An empty tooltip is added too; it is removed by the filter at the end.
                found.Add(tips.GetToolTip(c));
                Segmented segmented = c as Segmented;
                // Items go through the control's Label function, so the added texts are the shown
                // labels and not the raw items.
                if (segmented != null) found.AddRange(segmented.Items.Select(segmented.Label));
                DataGridView table = c as DataGridView;
                // Each cell adds its value as text and its tooltip. Convert.ToString turns a null
                // value into an empty string, which the final filter drops.
                if (table != null)
                    foreach (DataGridViewRow row in table.Rows)
                        foreach (DataGridViewCell cell in row.Cells) { found.Add(Convert.ToString(cell.Value)); found.Add(cell.ToolTipText); }
                // Column headers come after all rows of the same table.
                if (table != null) found.AddRange(table.Columns.Cast<DataGridViewColumn>().Select(delegate (DataGridViewColumn x) { return x.HeaderText; }));
            }
            // The address and language menus are not children of root, so their item texts are
            // added on every call, whatever root is.
            foreach (ContextMenuStrip menu in new ContextMenuStrip[] { addressMenu, languageMenu })
                foreach (ToolStripItem item in menu.Items) found.Add(item.Text);
            // Null and empty strings are removed; duplicates stay.
            return found.Where(delegate (string t) { return !string.IsNullOrEmpty(t); }).ToList();
        }

        /// <summary>
        /// Passes only when no collected probe text matches the technical pattern, in both
        /// languages. The first pass reads whatever language is active and reports it as Chinese;
        /// the finally block always switches back to Chinese.
        /// </summary>
        void PlainWordingChecks(Action<bool, string> check, Func<Control, IEnumerable<Control>> all) {
            // Words that name a technique instead of telling the outcome.
            Regex technical = new Regex("ARP|报文|OUI|IEEE|PktMon|抓包|组播|LLDP|CDP|STP|OFFER|ACK|[Pp]ackets?|[Mm]ulticast");
            // The preview states can leave the report and home run changed, so both are saved here
            // and put back in the finally block.
            Report savedReport = report;
            HomeRun savedRun = homeRun;
            // ToList runs inside the using, so the texts are copied before the dialog is disposed.
            Func<Form, IEnumerable<string>> dialogTexts = delegate (Form dialog) {
                using (dialog) return all(dialog).Select(delegate (Control c) { return c.Text; }).ToList();
            };
            // The texts shown in each state that name a technique, read while the UI language is current.
            Func<List<string>> technicalTexts = delegate () {
                List<string> seen = new List<string>();
                // Includes "idle", which LanguageChecks leaves out.
                foreach (string state in new[] { "idle", "running", "found", "notfound", "switch", "router", "dhcp" }) {
                    LoadProbePreview(state);
                    // Pending layout and text updates for the new state are processed before the
                    // page is read.
                    Application.DoEvents();
                    // Only visible controls are read, and grids are left out, so result rows are
                    // not tested.
                    foreach (Control c in all(listenPage).Where(delegate (Control x) { return x.Visible && !(x is DataGridView); })) {
                        seen.Add(c.Text);
                        seen.Add(tips.GetToolTip(c));
                    }
                    // The status bar text is read once for each state.
                    seen.Add(status.Text);
                }
                foreach (string key in new[] { "dhcp", "defaults", "after" })
                    seen.AddRange(AskPreviewText(key).Select(delegate (Txt x) { return (string)x; }));
                // Both PlugDialog variants are built, read and disposed.
                seen.AddRange(dialogTexts(new PlugDialog(true)).Concat(dialogTexts(new PlugDialog(false))));
                // The address dialog is built for the selected adapter with a sample finding that
                // has an empty mask and VLAN 100, so its own wording is read.
                seen.AddRange(dialogTexts(new AddressDialog((AdapterInfo)adapters.SelectedItem, false, new Finding { Ip = "172.23.8.66", Mask = "", Vlan = "100" }, null)));
                // Four assessments: none seen, a switch seen, a router seen, and one peer MAC;
                // each can produce a different text.
                foreach (LinkAssessment assessment in new[] { new LinkAssessment(), new LinkAssessment { SwitchSeen = true }, new LinkAssessment { RouterSeen = true }, new LinkAssessment { PeerMacs = 1 } })
                    seen.Add(assessment.Text);
                // Only texts matching the pattern are kept, and each once, so a wording shown in
                // several states is reported once.
                return seen.Where(delegate (string t) { return !string.IsNullOrEmpty(t) && technical.IsMatch(t); }).Distinct().ToList();
            };
            try {
                // This first pass reads the language that is active on entry.
                List<string> chinese = technicalTexts();
                ChooseLanguage(LanguageMode.English);
                List<string> english = technicalTexts();
                // Both lists must be empty. On failure, up to six offending texts are appended,
                // the first-pass ones first.
                check(chinese.Count == 0 && english.Count == 0,
                    "GUI probe texts describe outcomes without naming ARP, packets or other techniques, in Chinese and English"
                    + (chinese.Count + english.Count > 0 ? ": " + string.Join(" | ", chinese.Concat(english).Take(6)) : ""));
            } finally {
                // Runs even when a preview or dialog throws: Chinese again, saved report and run
                // restored, preview, direct plan and probing cleared, report redrawn, first page
                // shown.
                ChooseLanguage(LanguageMode.Chinese);
                report = savedReport;
                homeRun = savedRun;
                previewRunning = false;
                directPlan = null;
                probing = false;
                ShowReport();
                SelectFeaturePage(0);
            }
        }

        /// <summary>
        /// Checks the language menu, switches the open window to English and back, and requires
        /// every page and preview to change fully and return exactly. It then tests the
        /// follow-Windows rule and saving the language choice in a temporary settings file.
        /// </summary>
        void LanguageChecks(Action<bool, string> check, Func<Control, IEnumerable<Control>> all) {
            // One character from the CJK Unified Ideographs block anywhere marks a text as still
            // Chinese.
            System.Text.RegularExpressions.Regex han = new Regex("[一-鿿]");
            Action open = delegate() {
                SelectFeaturePage(0);
                grid.ClearSelection();
                // Selecting the first result row gives the detail pages content before they are
                // visited.
                if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;
                SelectionChanged();
                SelectFeaturePage(2); SelectFeaturePage(1);
            };
            Report savedReport = report;
            HomeRun savedRun = homeRun;
            // Shared by each pass and the finally block, so every collection starts from the same
            // saved report and idle state.
            Action reset = delegate() {
                report = savedReport;
                homeRun = savedRun;
                previewRunning = false;
                directPlan = null;
                probing = false;
                ShowReport();
            };
            // Every text shown in the window while the current language is active: every page, the
            // probe panels and the confirmation wordings.
            Func<List<string>> windowTexts = delegate() {
                // Without this reset, state left by the previous pass's previews would change the
                // texts and make the Chinese before and after lists differ.
                reset();
                List<string> found = new List<string>();
                // Each page reads the whole window, so the sidebar and menus are counted three
                // times. The counts stay stable because the order is fixed.
                foreach (int feature in new int[] { 0, 2, 1 }) { SelectFeaturePage(feature); Application.DoEvents(); found.AddRange(ShownTexts(this, all)); }
                // The probe panels in every state.
                foreach (string state in new[] { "running", "found", "notfound", "switch", "router", "dhcp" }) {
                    LoadProbePreview(state);
                    Application.DoEvents();
                    found.AddRange(ShownTexts(listenPage, all));
                }
                foreach (string key in new[] { "dhcp", "defaults", "after" })
                    found.AddRange(AskPreviewText(key).Select(delegate (Txt x) { return (string)x; }));
                return found;
            };
            // Runs before any switch, while the window is in Chinese: three menu entries, the
            // first tagged as following Windows, and the language button showing its text as its
            // tooltip.
            check(languageMenu.Items.Count == 3 && (LanguageMode)languageMenu.Items[0].Tag == LanguageMode.System
                && languageMenu.Items[1].Text == "English" && languageMenu.Items[2].Text == "简体中文"
                && languageButton.Text.StartsWith("语言：") && tips.GetToolTip(languageButton) == languageButton.Text,
                "GUI sidebar offers the language choice: follow Windows, English or 简体中文");

            // The Chinese baseline is taken after open(), so a grid row is selected in both
            // passes.
            ChooseLanguage(LanguageMode.Chinese);
            open();
            List<string> chinese = windowTexts();
            try {
                // Cleared just before the English switch, so the check after this pass counts only
                // misses from English lookups.
                L.ClearDataMisses();
                ChooseLanguage(LanguageMode.English);
                List<string> english = windowTexts();
                // Only the Chinese native name may keep Han characters, since the language menu
                // shows it in every language. The English check below includes this list and
                // appends up to six offenders.
                List<string> wrong = english.Where(delegate(string t) { return han.IsMatch(t) && t != L.NativeName(LanguageMode.Chinese); }).Distinct().ToList();
                // One statement with every check that can hide behind it, so a wording that is still
                // in Chinese shows which control it is and not only that some English text is wrong.
                check(L.Current == LanguageMode.English && help.Text == "User guide"
                    && navigation[0].Text == "Find IP address" && navigation[2].Text == "Default IPs"
                    && export.Text == "Export CSV" && start.Text == "Start IP probe" && grid.Columns[3].HeaderText == "Confidence"
                    && brandHeader.Text == "BMC Kit" && siteButton.Text == "Visit website"
                    && tips.GetToolTip(siteButton) == "Open kitsite.example in the browser"
                    && Brand.Site == "kitsite.example" && Brand.Url == "https://kitsite.example/?utm_source=bmckit&utm_medium=app"
                    && Updates.Endpoint == "https://kitsite.example/bmckit/latest.json"
                    && Feedback.Endpoint == "https://kitsite.example/api/feedback"
                    && Text == "BMC Kit 1.6.0  ·  by TorbeLix"
                    && wrong.Count == 0, "GUI switches the open window to English at once, with kitsite.example endpoints and no Chinese left on any page"
                    + (wrong.Count > 0 ? ": " + string.Join(" | ", wrong.Take(6)) : ""));
                // Each DataMisses entry is a data wording that had no English text during the
                // English pass.
                check(L.DataMisses.Count == 0, "GUI shows every analysis finding in English" + (L.DataMisses.Count > 0 ? ": " + string.Join(" | ", L.DataMisses.Take(6)) : ""));
                // Every sidebar name must fit its button in English, or it is cut off with "...".
                List<string> overflowing = navigation.Concat(new Button[] { folder, help })
                    .Where(delegate (Button n) { return TextRenderer.MeasureText(n.Text, n.Font).Width > n.Width - Theme.S(48); })
                    .Select(delegate (Button n) { return n.Text; }).ToList();
                // A name fails when its measured width exceeds the button width less Theme.S(48).
                // For example, if Theme.S(48) returns 48, a 200-wide button allows text up to 152
                // wide.
                check(overflowing.Count == 0, "GUI sidebar names fit in English" + (overflowing.Count > 0 ? ": " + string.Join(" | ", overflowing) : ""));
                // The user guide follows the language too.
                using (QuickGuideDialog guide = new QuickGuideDialog()) {
                    // The guide must be shown and events pumped before its content and links are
                    // read.
                    guide.Show();
                    Application.DoEvents();
                    // Seven sections and the brand link are required. After the four listed names
                    // are removed, no Han character may remain.
                    check(guide.Content.Text.StartsWith("BMC Kit 1.6.0 User guide")
                        && guide.SectionCount == 7
                        && guide.Text == "BMC Kit · User guide" && guide.BrandLink.Text == "© 2026 TorbeLix · kitsite.example"
                        && (string)guide.BrandLink.Links[0].LinkData == Brand.Url
                        && guide.Content.Text.Contains("© 2026 TorbeLix · https://kitsite.example")
                        && !han.IsMatch(new[] { "使用说明.txt", "简体中文", "网易", "超聚变" }.Aggregate(guide.Content.Text, delegate (string s, string name) { return s.Replace(name, ""); })),
                        "GUI help opens in English with its seven chapters and kitsite.example link");
                }
                // Every default profile needs exactly five English fields, with no Han character
                // in any of them.
                check(DefaultProfiles.All.All(delegate (DefaultProfile p) { return p.English != null && !han.IsMatch(string.Join(" ", p.English)) && p.English.Length == 5; }),
                    "GUI reference table has every entry in English");

                ChooseLanguage(LanguageMode.Chinese);
                List<string> back = windowTexts();
                // The Chinese texts after the round trip must match the baseline in order and
                // count. On failure the message lists texts found on only one side, both counts,
                // and the first index whose text differs, as baseline → now.
                check(L.Current == LanguageMode.Chinese && back.SequenceEqual(chinese) && help.Font.Name == "Microsoft YaHei UI"
                    && help.Text == "使用说明" && brandHeader.Text == "管理口IP工具箱" && Brand.Site == "kitsite-cn.example"
                      && Updates.Endpoint == "https://kitsite-cn.example/bmckit/latest.json"
                      && Feedback.Endpoint == "https://kitsite-cn.example/api/feedback"
                    && Text == "BMC Kit 1.6.0  ·  管理口IP工具箱 by TorbeLix",
                    "GUI switching back to Chinese restores every text and kitsite-cn.example endpoints"
                    + (back.SequenceEqual(chinese) ? "" : ": " + string.Join(" | ", back.Except(chinese).Concat(chinese.Except(back)).Take(6))
                        + " (" + chinese.Count + " / " + back.Count + " texts; first difference: " + Enumerable.Range(0, Math.Min(back.Count, chinese.Count)).Where(delegate(int i){ return back[i] != chinese[i]; }).Select(delegate(int i){ return chinese[i] + " → " + back[i]; }).FirstOrDefault() + ")"));
                // Conflicts gathered across the whole run, up to 40 of them listed.
                check(L.Conflicts.Count == 0, "GUI every wording stands for one text in each language" + (L.Conflicts.Count > 0 ? ": " + string.Join(" | ", L.Conflicts.Take(40)) : ""));
            } finally {
                // Runs even if the English pass throws, so the window is never left in English.
                ChooseLanguage(LanguageMode.Chinese);
                reset();
                SelectFeaturePage(0);
            }

            // Follow Windows: the window opens in the language Windows itself uses.
            L.SystemNamesOverride = delegate () { return new[] { "en-US", "zh-Hans-CN", "zh-CN" }; };
            // The override replaces the Windows language names. Here Chinese must win even with
            // en-US listed first.
            bool followChinese = L.SystemLanguage() == LanguageMode.Chinese;
            L.SystemNamesOverride = delegate () { return new[] { "ja-JP" }; };
            // Japanese is not offered, so it must fall back to English.
            bool followOther = L.SystemLanguage() == LanguageMode.English;
            L.SystemNamesOverride = delegate () { return new[] { "de-DE", "de-DE", "de-DE" }; };
            // Repeated names of a language that is not offered still give English.
            bool followGerman = L.SystemLanguage() == LanguageMode.English;
            // Cleared so later reads use the real Windows names.
            L.SystemNamesOverride = null;
            check(followChinese && followOther && followGerman,
                "GUI follow-Windows language: Chinese from the display language, preferred language or regional format, otherwise English");

            // The same choice is kept for the next start of the program.
            string saved = Settings.Location;
            // A new file under the temp folder with a GUID name, so the real settings file is
            // never touched; the old path is restored in the finally block.
            Settings.Location = Path.Combine(Path.GetTempPath(), "BMCKit-settings-" + Guid.NewGuid().ToString("N") + ".txt");
            try {
                // The new path has no file yet, so loading must give the follow-Windows choice.
                bool wasFollowing = Settings.LoadLanguage() == LanguageMode.System;
                Settings.SaveLanguage(LanguageMode.English);
                bool keptEnglish = Settings.LoadLanguage() == LanguageMode.English;
                // A choice no longer offered, or a file that does not say, follows Windows; an earlier
                // build's Japanese choice is gone for good with Japanese itself.
                File.WriteAllText(Settings.Location, "Theme=Dark\r\nLanguage=Klingon\r\n");
                // An unrecognised Language value, with other keys present, loads as
                // follow-Windows.
                bool unknown = Settings.LoadLanguage() == LanguageMode.System;
                check(wasFollowing && keptEnglish && unknown,
                    "GUI language choice is kept for the next start; a missing or unknown value follows Windows");
                // A stored Japanese choice must also load as follow-Windows.
                File.WriteAllText(Settings.Location, "Theme=Dark\r\nLanguage=Japanese\r\n");
                bool removed = Settings.LoadLanguage() == LanguageMode.System;
                Settings.SaveLanguage(LanguageMode.Chinese);
                // Saving Chinese must rewrite the file so that "Japanese" no longer appears
                // anywhere in it (ordinal search).
                bool noJapanese = Settings.LoadLanguage() == LanguageMode.Chinese && File.ReadAllText(Settings.Location).IndexOf("Japanese", StringComparison.Ordinal) < 0;
                check(removed && noJapanese,
                    "GUI a saved Japanese choice from an earlier build follows Windows and is replaced by the next choice");
            } finally {
                // The temporary file is deleted even when a check throws.
                if (File.Exists(Settings.Location)) File.Delete(Settings.Location);
                Settings.Location = saved;
            }
        }

        // Checks the structured feedback against a local test server, so no call goes out to the
        // network.
        void FeedbackChecks(Action<bool, string> check) {
            // The message carries quotes, a backslash and a CRLF, so the JSON escaping of each can
            // be checked.
            FeedbackItem sample = Feedback.Create(false, "第一行 \"引号\" \\ 反斜杠\r\n第二行", "ops@example.com");
            string body = Feedback.Json(sample);
            // The body must begin with app, version and kind in this order, escape the message
            // characters, and carry the item's own ID.
            check(body.StartsWith("{\"app\":\"BMCKit\",\"version\":\"1.6.0\",\"kind\":\"problem\",")
                && body.Contains("\"message\":\"第一行 \\\"引号\\\" \\\\ 反斜杠\\r\\n第二行\"")
                && body.Contains("\"contact\":\"ops@example.com\"") && body.Contains("\"language\":\"zh\"")
                && body.Contains("\"id\":\"" + sample.Id + "\"")
                && sample.Windows.StartsWith("Windows"),
                "GUI feedback is sent as JSON with the version, Windows version and language");
            // Plain http is refused for both site hosts but accepted for loopback, which the mock
            // server below relies on.
            check(Feedback.Endpoint == "https://kitsite-cn.example/api/feedback"
                && !Feedback.Allowed(new Uri("http://kitsite-cn.example/api/feedback"))
                && !Feedback.Allowed(new Uri("http://kitsite.example/api/feedback"))
                && Feedback.Allowed(new Uri("http://127.0.0.1:8080/")),
                "GUI feedback leaves the computer only over HTTPS");
            // Saved so the real endpoint returns even if a send throws.
            string endpoint = Feedback.Endpoint;
            try {
                using (MockHttpServer feedback = new MockHttpServer()) {
                    // The endpoint points at the mock server's port on loopback, so nothing leaves
                    // the machine.
                    Feedback.Endpoint = "http://127.0.0.1:" + feedback.Port + "/api/feedback";
                    feedback.Reply = "HTTP/1.1 201 Created\r\nContent-Type: application/json\r\n\r\n{\"ok\":true,\"id\":\"FB-20261013-0001\"}";
                    FeedbackResult sent = Feedback.Send(sample, 5000);
                    // With no request recorded, an empty string makes the request checks fail
                    // instead of throwing.
                    string request = feedback.Requests.LastOrDefault() ?? "";
                    // The request must end with the same JSON built above, so the body is sent
                    // unchanged.
                    check(sent.Sent && sent.Reference == "FB-20261013-0001"
                        && request.StartsWith("POST /api/feedback HTTP/1.1") && request.Contains("Content-Type: application/json; charset=utf-8")
                        && request.Contains("User-Agent: BMCKit/1.6.0") && request.EndsWith(body),
                        "GUI feedback reaches the site in one POST and reads its reference");
                    // Too many messages in a short time is told plainly, with when to try again.
                    feedback.Reply = "HTTP/1.1 429 Too Many Requests\r\nRetry-After: 120\r\nContent-Type: application/json\r\n\r\n{\"ok\":false,\"error\":\"rate_limited\"}";
                    // Sent with a 429 reply and Retry-After of 120 seconds.
                    FeedbackResult limited = Feedback.Send(sample, 5000);
                    // A captive portal or a proxy answers with a web page of its own.
                    feedback.Reply = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n<html><title>Sign in to Wi-Fi</title></html>";
                    // A 200 reply whose body is HTML and not JSON.
                    FeedbackResult portal = Feedback.Send(sample, 5000);

                    feedback.Reply = "HTTP/1.1 400 Bad Request\r\nContent-Type: application/json\r\n\r\n{\"ok\":false,\"error\":\"message_required\",\"message\":\"内容不能为空\"}";
                    // A 400 reply carrying the server's own error message.
                    FeedbackResult rejected = Feedback.Send(sample, 5000);
                    // None may count as sent. The 120-second wait must come back as RetryAfter 120
                    // and as two minutes in the text. The portal reply must name a proxy, and the
                    // rejection must show the status and the server's message.
                    check(!limited.Sent && limited.RetryAfter == 120 && limited.Problem.Contains("2 分钟")
                        && !portal.Sent && portal.Problem.Contains("代理")
                        && !rejected.Sent && rejected.Problem.Contains("HTTP 400") && rejected.Problem.Contains("内容不能为空"),
                        "GUI feedback reports rate limits, intercepting proxies and rejected content without counting them as sent");
                }

                // The port is taken by binding to port 0 and stopping at once, so a free port has
                // no listener when the send runs.
                int dead;
                // Nothing listens on this port.
                System.Net.Sockets.TcpListener probeListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probeListener.Start();
                dead = ((System.Net.IPEndPoint)probeListener.LocalEndpoint).Port;
                probeListener.Stop();
                Feedback.Endpoint = "http://127.0.0.1:" + dead + "/api/feedback";
                FeedbackResult offline = Feedback.Send(sample, 5000);
                // A refused connection must give a no-connection message, not an exception.
                check(!offline.Sent && offline.Problem.Contains("无法连接"), "GUI feedback without a connection says so instead of failing silently");
            } finally {
                // The real endpoint returns even if a check throws.
                Feedback.Endpoint = endpoint;
            }

            // The dialog: a mail link with everything in it and a copy button when sending fails,
            // and the ID kept for a retry so the site can drop a duplicate. Opening links and
            // sending are replaced.
            using (FeedbackDialog dialog = new FeedbackDialog()) {
                // Shown and pumped so the dialog's controls are created before use.
                dialog.Show();
                Application.DoEvents();
                List<string> opened = new List<string>();
                int posts = 0;
                // Built now and used only after the failure cases below.
                FeedbackResult accepted = new FeedbackResult { Reference = "FB-7", Sent = true, Problem = "收到。" };
                // Links are recorded, not opened; returning true reports success to the dialog.
                dialog.OpenOverride = delegate (string link) { opened.Add(link); return true; };
                // Every send fails as rate limited and echoes the item's ID, so the dialog's retry
                // handling can be checked.
                dialog.SendOverride = delegate(FeedbackItem item) { posts++; return new FeedbackResult { Reference = item.Id, Sent = false, RetryAfter = 30, Problem = "提交过于频繁。" }; };

                // Submit is found through reflection, public or not, and invoked; FeedbackPump
                // then waits until the dialog finishes sending.
                Action send = delegate() { typeof(FeedbackDialog).GetMethod("Submit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(dialog, null); new FeedbackPump { dialog = dialog }.WaitForSending(); };
                send();
                // With an empty message no post happens and the state panel stays hidden.
                check(posts == 0 && !dialog.StatePanel.Visible, "GUI feedback is not sent empty");

                dialog.MessageText.Text = "首页一直显示等待对端报文";
                // Index 1 must map to the "suggestion" kind, which the next check reads from Last.
                dialog.Kind.SelectedIndex = 1;
                send();
                // Kept to compare with the ID of the retry below.
                string firstId = dialog.Last.Id;
                check(posts == 1 && dialog.StatePanel.Visible && dialog.MailButton.Visible && dialog.CopyButton.Visible
                    && dialog.AddressBox.Text == "feedback@kitsite-cn.example" && dialog.AddressBox.ReadOnly && dialog.StateText.Text.Contains("没有提交成功")
                    && dialog.SubmitButton.Enabled && dialog.Last.Kind == "suggestion",
                    "GUI feedback offline offers e-mail, copying and the address");

                // Uses the open override, so only one mailto link is recorded.
                dialog.Mail();
                dialog.Copy();
                check(opened.Count == 1 && opened[0].StartsWith("mailto:feedback@kitsite-cn.example?subject=")
                    && opened[0].Contains(Uri.EscapeDataString("管理口IP工具箱 1.6.0")) && opened[0].Contains(Uri.EscapeDataString("首页一直显示等待对端报文"))
                    && dialog.CopiedText.Contains("首页一直显示等待对端报文") && dialog.CopiedText.Contains("管理口IP工具箱 1.6.0") && dialog.CopiedText.Contains(Feedback.WindowsVersion()),
                    "GUI feedback by e-mail fills in the address, subject, text, version and Windows version");

                // A failed send keeps the same ID, so when it arrives twice the site can drop the copy.
                send();
                // The second failed send must reuse the first ID, not create a new item.
                check(posts == 2 && dialog.Last.Id == firstId, "GUI feedback sent again after a failure keeps its ID, so the site can drop a duplicate");

                // Sends from now on succeed with reference FB-7.
                dialog.SendOverride = delegate { posts++; return accepted; };
                send();
                // After success the submit and mail buttons are hidden, the message becomes
                // read-only and the reference is shown.
                check(posts == 3 && !dialog.SubmitButton.Visible && dialog.CloseButton.Text == "关闭"
                    && dialog.StateText.Text.Contains("FB-7") && dialog.MessageText.ReadOnly && !dialog.MailButton.Visible,
                    "GUI feedback confirms a sent item with the site's reference");

                // A very long message is shortened for the e-mail link, but the whole text is kept for pasting.
                FeedbackItem longItem = Feedback.Create(false, new string('长', 4000), "");
                bool shortened;
                // The out flag reports whether the mailto link had to be cut.
                string mailLink = Feedback.MailLink(longItem, out shortened);
                // A 4000-character message must give a link of at most 1800 characters, while the
                // plain text still holds all 4000.
                check(shortened && mailLink.Length <= 1800 && Feedback.PlainText(longItem).Contains(new string('长', 4000)),
                    "GUI feedback shortens a long e-mail link and keeps the full text for pasting");
            }
        }
    }
}
