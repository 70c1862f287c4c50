/*
 * Parses command-line switches and either runs a one-shot command that writes a file (CSV
 * analysis, self-test text, adapter list, or PNG screenshots of dialogs) or opens the main window.
 * Main first strips the global switches --screen, --lang and --to-lang, keeping two of them in
 * static fields that SavePreview reads later. RunCommand dispatches on the first remaining
 * argument and returns false for anything it does not know, which sends control on to the window.
 * Each preview command builds a form with demo data and hands it to SavePreview, which shows it,
 * runs an optional callback and saves a bitmap of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BmcKit
{
    internal static class Program
    {
        /// <summary>
        /// Set once in Main from --screen; SavePreview ORs it into its own flag so every preview is
        /// captured from the screen.
        /// </summary>
        private static bool screenPreview;
        /// <summary>
        /// Null unless --to-lang was given; SavePreview passes the value to L.Use only after the
        /// form is shown and its callback has run.
        /// </summary>
        private static LanguageMode? languageAfterShown;

        private static LanguageMode LanguageArgument(string value)
        {
            // "en" gives English and "system" gives System; any other text, including a
            // misspelling, falls through to Chinese.
            return value == "en" ? LanguageMode.English : value == "system" ? LanguageMode.System : LanguageMode.Chinese;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // --screen is removed wherever it appears, so it never shifts the position of command
            // arguments.
            screenPreview = args.Contains("--screen");
            args = args.Where(a => a != "--screen").ToArray();
            // The switch and its value are both removed. For example "--lang en --preview a.png"
            // leaves "--preview a.png". A trailing --lang with no value is left in place and, as
            // an unknown first argument, leads to the main window.
            int language = Array.IndexOf(args, "--lang");
            if (language >= 0 && language + 1 < args.Length)
            {
                L.Use(LanguageArgument(args[language + 1]));
                args = args.Where((a, i) => i != language && i != language + 1).ToArray();
            }
            int toLanguage = Array.IndexOf(args, "--to-lang");
            if (toLanguage >= 0 && toLanguage + 1 < args.Length)
            {
                languageAfterShown = LanguageArgument(args[toLanguage + 1]);
                args = args.Where((a, i) => i != toLanguage && i != toLanguage + 1).ToArray();
            }
            try
            {
                // RunCommand returns false for an unknown first argument such as --resume-listen,
                // so those runs reach the window code below.
                if (args.Length > 0 && RunCommand(args)) return 0;
                // This runs after any --lang value was passed, so on the window path the saved
                // setting is the last value given to L.Use.
                L.Use(Settings.LoadLanguage());
                Settings.LoadEndpoints();
                using (var form = new MainForm(false))
                {
                    if (args.Length >= 3 && args[0] == "--resume-listen")
                    {
                        form.ResumeAdapter = args[1];
                        // A non-numeric seconds value throws here and is handled below like any
                        // other failure.
                        form.ResumeSeconds = int.Parse(args[2]);
                    }
                    Application.Run(form);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // With arguments there is no message box; the full exception text goes to a fixed
                // file in the temp folder. Only a run with no arguments shows ex.Message to the
                // user.
                if (args.Length > 0) System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BMCKit-error.txt"), ex.ToString(), System.Text.Encoding.UTF8);
                else MessageBox.Show(ex.Message, Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static bool RunCommand(string[] args)
        {
            switch (args[0])
            {
                case "--analyze":
                    if (args.Length < 3) throw new ArgumentException("--analyze input.pcapng output.csv [local-mac]");
                    var locals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The optional fourth argument is normalized before it goes into the
                    // case-insensitive set.
                    if (args.Length > 3) locals.Add(Decoder.NormalizeMac(args[3]));
                    var report = CaptureFile.Read(args[1], locals);
                    Report.WriteCsv(args[2], report.Entries.Values);
                    // The summary sits beside the CSV, e.g. out.csv gives out.csv.summary.txt.
                    System.IO.File.WriteAllText(args[2] + ".summary.txt", report.Summary(), System.Text.Encoding.UTF8);
                    return true;
                case "--selftest":
                    // Without a path the output goes to selftest.txt in the working directory; the
                    // five suites' results are concatenated in this order.
                    System.IO.File.WriteAllText(args.Length > 1 ? args[1] : "selftest.txt", SelfTest.Run() + DiscoveryTests.Run() + DirectLinkTests.Run() + KitTests.Run() + AdapterTests.Run(), System.Text.Encoding.UTF8);
                    return true;
                case "--adapter-report":
                    var header = new[] { "网卡名称\t驱动描述\t识别类型\t判断依据" };
                    // One tab-separated line per adapter follows the header row.
                    System.IO.File.WriteAllLines(args[1], header.Concat(Backend.Adapters().Select(a => a.Name + "\t" + a.Description + "\t" + a.DeviceType + "\t" + a.ClassificationReason)), System.Text.Encoding.UTF8);
                    return true;
                case "--network-selftest":
                    System.IO.File.WriteAllText(args[1], NetworkTests.Run(args[2]), System.Text.Encoding.UTF8);
                    return true;
                case "--snapshot-check":
                    var rows = new System.Collections.Generic.List<string>();
                    // Only adapters with a positive IPv4 index are read, and the manager is
                    // disposed after the loop; with none, an empty file is written.
                    using (var network = new NetworkManager())
                        foreach (var target in Backend.Adapters().Where(x => x.Ipv4Index > 0))
                        {
                            var live = network.Snapshot(target);
                            rows.Add("PASS: read-only snapshot: index=" + target.Ipv4Index + ", DHCP=" + live.Dhcp + ", address count=" + live.Addresses.Count);
                        }
                    System.IO.File.WriteAllText(args[1], string.Join("\r\n", rows), System.Text.Encoding.UTF8);
                    return true;
                case "--dialog-preview":
                    // args[1] selects the variant: "known" supplies a mask, "vlan" a VLAN value,
                    // and "dhcp" sets the dialog's boolean argument.
                    var finding = new Finding { Ip = "172.23.8.66", Mask = args[1] == "known" ? "255.255.255.0" : "", Vlan = args[1] == "vlan" ? "100/200" : "未见标签" };
                    SavePreview(new AddressDialog(DemoAdapter(), args[1] == "dhcp", finding), args[2]);
                    return true;
                case "--restore-preview":
                    SavePreview(new RestoreDialog(new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
                    {
                        new System.Collections.Generic.KeyValuePair<string, string>(L.T("以太网（演示网卡）", "Ethernet (demo adapter)"), L.F("新增临时 IP {0}", "temporary IP {0} added", "192.168.0.254"))
                    }), args[1]);
                    return true;
                case "--ask-preview": SavePreview(MainForm.AskPreview(args[1]), args[2]); return true;
                case "--admin-preview": SavePreview(new AdminDialog(L.T("开始探测 IP", "Start IP probe")), args[1]); return true;
                case "--plug-preview": SavePreview(new PlugDialog(args[1] == "replug"), args[2]); return true;
                // Unlike the other previews, the state comes first (args[1]) and the output path
                // second (args[2]).
                case "--feedback-preview": var feedback = new FeedbackDialog(); SavePreview(feedback, args[2], () => feedback.PreviewState(args[1])); return true;
                case "--clear-preview":
                    var backup = new NetworkBackup();
                    backup.Addresses.Add(new SavedAddress { Ip = "192.168.70.101", Mask = "255.255.255.0" });
                    backup.Addresses.Add(new SavedAddress { Ip = "10.9.8.7", Mask = "255.255.255.0" });
                    SavePreview(new ClearSubnetDialog(DemoAdapter(), new Finding { Ip = "192.168.70.100" }, backup), args[1]);
                    return true;
                case "--records-preview":
                    var records = new RecordWindow(args[1], new System.Collections.Generic.HashSet<string>(), null);
                    SavePreview(records, args[2], records.LoadPreview);
                    return true;
                case "--ui-selftest":
                    // The handler writes to the same temp file as Main and exits with code 1, so a
                    // UI-thread failure ends the self-test instead of letting it continue.
                    Application.ThreadException += (s, e) => { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BMCKit-error.txt"), e.Exception.ToString(), System.Text.Encoding.UTF8); Environment.Exit(1); };
                    using (var form = new MainForm(true))
                    {
                        form.Show();
                        // The event pumps between steps let the form finish showing and loading
                        // before the test text is read.
                        Application.DoEvents();
                        form.LoadPreview(args[1]);
                        Application.DoEvents();
                        System.IO.File.WriteAllText(args[2], form.UiSelfTest(), System.Text.Encoding.UTF8);
                    }
                    return true;
                case "--guide-preview":
                    var guidePreview = new QuickGuideDialog { TopMost = true, StartPosition = FormStartPosition.CenterScreen };
                    // The guide is always captured from the screen; a third argument picks the
                    // section index.
                    SavePreview(guidePreview, args[1], () => { if (args.Length > 2) guidePreview.ShowSection(int.Parse(args[2])); }, true);
                    return true;
                case "--probe-preview":
                    var probePreview = new MainForm(true);
                    // "compact" shrinks the window to its minimum size so the layout is captured
                    // at its smallest.
                    if (args.Length > 3 && args[3] == "compact") probePreview.Size = probePreview.MinimumSize;
                    SavePreview(probePreview, args[2], () => probePreview.LoadProbePreview(args[1]));
                    return true;
                case "--page-preview":
                    var pagePreview = new MainForm(true);
                    if (args.Length > 3 && args[3] == "compact") pagePreview.Size = pagePreview.MinimumSize;
                    SavePreview(pagePreview, args[2], () => pagePreview.SelectFeaturePage(int.Parse(args[1])));
                    return true;
                case "--preview":
                    var preview = new MainForm(true);
                    if (args.Length > 3 && args[3] == "compact") preview.Size = preview.MinimumSize;
                    // Here the image path is args[1] and the optional preview data args[2]; page 0
                    // is selected before any data loads.
                    SavePreview(preview, args[1], () => { preview.SelectFeaturePage(0); if (args.Length > 2) preview.LoadPreview(args[2]); });
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Fixed demo values keep preview images the same from run to run.
        /// </summary>
        private static AdapterInfo DemoAdapter()
        {
            return new AdapterInfo { Name = L.T("以太网（演示网卡）", "Ethernet (demo adapter)"), Mac = "02:00:00:00:00:01", Id = "{00000000-0000-0000-0000-000000000012}", Ipv4Index = 12 };
        }

        /// <summary>
        /// The form is disposed when the capture ends, so callers must not reuse it. The image is
        /// always saved as PNG, whatever the path's extension.
        /// </summary>
        private static void SavePreview(System.Windows.Forms.Form form, string path, System.Action afterShown = null, bool fromScreen = false)
        {
            fromScreen |= screenPreview;
            if (fromScreen)
            {
                form.TopMost = true;
                form.StartPosition = FormStartPosition.CenterScreen;
            }
            using (form)
            {
                // Showing the form and pumping events before the callback lets it finish layout.
                // The language switch comes after the callback, so the capture shows the new
                // language.
                form.Show();
                Application.DoEvents();
                if (afterShown != null) afterShown();
                Application.DoEvents();
                if (languageAfterShown.HasValue)
                {
                    L.Use(languageAfterShown.Value);
                    Application.DoEvents();
                }
                // The bitmap takes the form's outer size, including the window frame.
                using (var bitmap = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    if (fromScreen)
                    {
                        // About half a second (20 × 25 ms) of pumped events lets the topmost,
                        // centred window paint on screen before its pixels are copied.
                        for (int i = 0; i < 20; i++)
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(25);
                        }
                        using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.CopyFromScreen(form.Location, System.Drawing.Point.Empty, form.Size);
                    }
                    else form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
