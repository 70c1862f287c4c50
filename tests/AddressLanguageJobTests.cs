/*
 * Drives a real MainForm and QuickGuideDialog through their buttons and menu items, then checks
 * the log, the clipboard, the launched commands and the saved settings. Each test sets the static
 * language and, where needed, Settings.Location. Dispose puts both back and removes the per-test
 * temporary folder, so no test carries state into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    // The row actions, the language choice, the guide and --resume-listen, run from the main
    // window's own buttons and menu items. Every outside effect (browser, terminal, adapter
    // addresses, pktmon) goes through the form's override points.
    public class AddressLanguageJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "BMCKit-address-language-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured at construction because tests point the static Settings.Location elsewhere;
        /// Dispose restores it.
        /// </summary>
        private readonly string settings = Settings.Location;

        public AddressLanguageJobTests() { Directory.CreateDirectory(temp); }

        public void Dispose()
        {
            Settings.Location = settings; L.Use(LanguageMode.Chinese);
            // An IOException on delete is ignored, so a file still held open does not fail a test
            // that has already passed.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        [Fact]
        public void RowActionsCopyOpenAddAndClearThroughTheSelectionBar()
        {
            L.Use(LanguageMode.English);
            OnUiContext(() =>
            {
                using (var form = new MainForm(true))
                {
                    form.Show();
                    form.LoadPreview(Data("demo.pcapng"));
                    // The row is found through the Finding in its Tag, so the test does not depend
                    // on row order.
                    DataGridViewRow row = form.grid.Rows.Cast<DataGridViewRow>().First(r => ((Finding)r.Tag).Ip == "172.23.8.66");
                    form.grid.ClearSelection(); row.Selected = true;
                    Application.DoEvents();

                    // The laptop side: one adapter whose address list the network manager reads and changes.
                    var addresses = new List<SavedAddress>();
                    form.network.BackupDirectory = temp;
                    // The snapshot copies each address, so a saved backup stays unchanged when the
                    // simulated list changes.
                    form.network.SnapshotOverride = a => new NetworkBackup { AdapterId = a.Id, AdapterMac = a.Mac, AdapterName = a.Name, Index = a.Ipv4Index, Addresses = addresses.Select(x => new SavedAddress { Ip = x.Ip, Mask = x.Mask }).ToList() };
                    // add true appends the address; add false removes every entry with that IP.
                    form.network.AddressOverride = (a, ip, mask, add) => { if (add) addresses.Add(new SavedAddress { Ip = ip, Mask = mask }); else addresses.RemoveAll(x => x.Ip == ip); };
                    form.network.WaitOverride = (a, ip) => { };
                    var launched = new List<string>();
                    string prompted = null;
                    form.AdminOverride = () => true;
                    form.ReachOverride = ip => addresses.Any(x => IPv4Tools.Same(x.Ip, ip, x.Mask));
                    // Every probe reports ports 80, 22 and 23, whatever the address.
                    form.PortProbeOverride = (a, ip) => new HashSet<int> { 80, 22, 23 };
                    form.BlockerOverride = (peer, port) => "";
                    form.LaunchOverride = (file, arguments) => launched.Add((file + " " + arguments).Trim());
                    form.ToolsOverride = () => new[] { "", "C:\\Windows\\System32\\OpenSSH\\ssh.exe", "C:\\Windows\\System32\\telnet.exe", "C:\\Windows\\System32\\cmd.exe" };
                    form.LoginOverride = ip => "admin";
                    // Records the local address and mask that the dialog proposes, and accepts
                    // them without showing the dialog.
                    form.AddressPromptOverride = dialog => { prompted = dialog.LocalIp + "/" + dialog.Mask; return DialogResult.OK; };

                    form.selCopy.PerformClick();
                    Assert.Contains("Copied: 172.23.8.66", form.log.Text);
                    Assert.Equal("172.23.8.66", Clipboard.GetText());

                    // Open web on an address outside the adapter's subnets: the same-subnet IP is
                    // offered, added, and then the page opens over the one port that answers.
                    form.selOpen.PerformClick();
                    // The first launch is the web page, and it comes only after the address has
                    // been added.
                    Pump(() => launched.Count == 1);
                    string local = addresses.Single().Ip;
                    Assert.Equal(local + "/255.255.255.0", prompted);
                    Assert.StartsWith("172.23.8.", local);
                    Assert.Equal("http://172.23.8.66/", launched[0]);
                    Assert.Contains("Temporary address added to the adapter: " + local, form.log.Text);

                    form.selSsh.PerformClick();
                    Pump(() => launched.Count == 2);
                    form.selTelnet.PerformClick();
                    Pump(() => launched.Count == 3);
                    // The SSH command carries the login name that LoginOverride returned, and
                    // telnet gets the explicit port 23.
                    Assert.EndsWith("-l admin 172.23.8.66 || pause\"", launched[1]);
                    Assert.EndsWith("telnet.exe\" 172.23.8.66 23 & pause\"", launched[2]);

                    // Clear subnet asks in its own dialog, which lists the address for review.
                    var confirm = new System.Windows.Forms.Timer { Interval = 50 };
                    confirm.Tick += (s, e) =>
                    {
                        var dialog = Application.OpenForms.OfType<ClearSubnetDialog>().FirstOrDefault();
                        if (dialog == null) return;
                        confirm.Stop();
                        // Reviewed must list exactly the temporary address added earlier.
                        Assert.Equal(new[] { local }, dialog.Reviewed);
                        dialog.Controls.OfType<CheckBox>().Single().Checked = true;
                        dialog.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                    };
                    confirm.Start();
                    form.selClear.PerformClick();
                    Pump(() => form.log.Text.Contains("Cleared 1 laptop IP(s)"));
                    confirm.Dispose();
                    // Clearing removed the temporary address through AddressOverride, leaving the
                    // adapter as it began.
                    Assert.Empty(addresses);
                }
            });
        }

        [Fact]
        public void LanguageChoiceIsSavedAndUsedAtTheNextStart()
        {
            // Settings go to a file in the temp folder holding one unrelated line, which the
            // language save must keep.
            Settings.Location = Path.Combine(temp, "Settings.txt");
            File.WriteAllText(Settings.Location, "UpdateEndpoint=http://127.0.0.1:1/x\r\n");
            L.Use(LanguageMode.Chinese);
            using (var form = new MainForm(false))
            {
                form.languageMenu.Items.Cast<ToolStripItem>().Single(i => (LanguageMode)i.Tag == LanguageMode.English).PerformClick();
                // The click applies at once: the current language and the Start button's text
                // change together.
                Assert.Equal(LanguageMode.English, L.Current);
                Assert.Equal("Start IP probe", form.start.Text);
            }
            // The other lines stay; the next start (Program.Main) reads the choice back.
            Assert.Contains("UpdateEndpoint=http://127.0.0.1:1/x", File.ReadAllText(Settings.Location));
            // Switching back to Chinese first proves that the English which follows is read from
            // the file.
            L.Use(LanguageMode.Chinese);
            L.Use(Settings.LoadLanguage());
            using (var next = new MainForm(false)) Assert.Equal("Start IP probe", next.start.Text);

            // A choice that cannot be saved still applies now, and the log says so.
            Settings.Location = temp;
            using (var form = new MainForm(false))
            {
                form.languageMenu.Items.Cast<ToolStripItem>().Single(i => (LanguageMode)i.Tag == LanguageMode.Chinese).PerformClick();
                Assert.Equal(LanguageMode.Chinese, L.Current);
                Assert.Contains("语言设置未能保存", form.log.Text);
            }
        }

        [Fact]
        public void GuideFindsCopiesAndJumpsToASection()
        {
            L.Use(LanguageMode.English);
            using (var guide = new QuickGuideDialog())
            {
                guide.Show();
                Application.DoEvents();
                // Section 4 is the fifth section, whose heading starts with "V. "; the selection
                // start marks where the jump landed.
                guide.ShowSection(4);
                Assert.Equal(4, guide.SelectedSection);
                Assert.StartsWith("V. ", guide.Content.Text.Substring(guide.Content.SelectionStart));
                // A hit selects the text and reports its position among all hits; a miss reports
                // Not found.
                Assert.True(guide.FindNext("DHCP"));
                Assert.StartsWith("1 of ", guide.FindStatus);
                Assert.Equal("DHCP", guide.Content.SelectedText);
                Assert.False(guide.FindNext("no such words"));
                Assert.Equal("Not found", guide.FindStatus);
                FlatButton copy = Descendants(guide).OfType<FlatButton>().Single(b => b.Text == "Copy all");
                copy.PerformClick();
                Assert.Equal("Whole guide copied", guide.FindStatus);
                // Copy all puts the whole guide on the clipboard, beginning with its title line.
                Assert.StartsWith("BMC Kit 1.6.0 User guide", Clipboard.GetText());
            }
        }

        [Fact]
        public void ResumeListenSelectsTheAdapterAndStartsTheProbe()
        {
            L.Use(LanguageMode.English);
            // Takes the last adapter the backend reports on this machine, so the test needs at
            // least one adapter present.
            AdapterInfo target = Backend.Adapters().Last();
            OnUiContext(() =>
            {
                var commands = new List<string>();
                // ResumeAdapter and ResumeSeconds carry the --resume-listen request into the form,
                // which acts on it once shown.
                var form = new MainForm(false) { ResumeAdapter = target.Id, ResumeSeconds = 5 };
                try
                {
                    form.network.BackupDirectory = Path.Combine(temp, "NetworkBackup");
                    form.captureDirectory = Path.Combine(temp, "Captures");
                    form.AdminOverride = () => true;
                    form.RestorePromptOverride = modified => DialogResult.No;
                    // Every backend command is recorded and succeeds with empty output; the lock
                    // guards the list against commands run from other threads.
                    form.backend.RunOverride = command => { lock (commands) commands.Add(command); return new CommandResult { Code = 0, Output = "" }; };
                    form.Show();
                    // Stop is enabled once the capture start has come back; a click before that is ignored.
                    Pump(() => form.backend.OwnsCapture && form.stop.Enabled);
                    Assert.Equal(target.Id, ((AdapterInfo)form.adapters.SelectedItem).Id);
                    // The seconds box reads 10 here, although 5 was passed in.
                    Assert.Equal(10, form.seconds.Value);
                    // The request is consumed: ResumeAdapter reads empty afterwards.
                    Assert.Equal("", form.ResumeAdapter);
                    Assert.Equal(0, form.SelectedFeaturePage);
                    // The capture start command must name the test's own capture folder.
                    Assert.Contains(commands, c => c.StartsWith("start --capture ") && c.Contains(form.captureDirectory));
                    // Stop must release the capture and re-enable Start before the form is closed.
                    // The test then waits for disposal, and finally disposes the form itself if it
                    // is still open.
                    form.stop.PerformClick();
                    Pump(() => !form.backend.OwnsCapture && form.start.Enabled);
                    form.Close();
                    Pump(() => form.IsDisposed);
                }
                finally { if (!form.IsDisposed) form.Dispose(); }
            });
        }
    }
}
