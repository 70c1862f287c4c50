/*
 * Drives the default-address page of MainForm with the probe replaced by a scripted delegate. The
 * first test runs every target and checks that each outcome lands in every grid row whose profile
 * lists that address. The second closes the form mid-probe and checks that closing waits for the
 * cancellation and the network release. Both run on a UI context and pump messages until the
 * form's probing flags settle.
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
    // The Default IPs page's probe button through DefaultProfileProbe and ProbeDefaultTarget, and
    // the close handler through a running probe to ReleaseInterfaces.
    public class DefaultAddressProbeTests
    {
        static MainForm ReferencePage()
        {
            var form = new MainForm(true);
            form.Show();
            // The form is shown and its messages pumped before the page is selected, so the page's
            // controls exist when they are used. Identification is stubbed to return nothing, so
            // only the probe override does any work.
            Application.DoEvents();
            form.SelectFeaturePage(2);
            form.AdminOverride = () => true;
            form.IdentifyOverride = (a, ip, token) => new List<string>();
            form.directLink.Checked = true;
            return form;
        }

        [Fact]
        public void ProbeAllWritesEachTargetsOutcomeIntoItsReferenceRows()
        {
            OnUiContext(() =>
            {
                List<ProbeTarget> targets = DefaultProfiles.Targets(DefaultProfiles.All);
                string answering = targets[0].Ip, failing = targets.First(t => t.Ip != answering).Ip;
                var probed = new List<string>();
                using (MainForm form = ReferencePage())
                {
                    form.DefaultProbeOverride = (a, target, token) =>
                    {
                        // Probes may run concurrently, so the list is locked. Each entry is
                        // address/mask, which lets the distinct count catch a target that was
                        // probed twice.
                        lock (probed) probed.Add(target.Ip + "/" + target.Mask);
                        if (target.Ip == failing) throw new IOException("cable fault");
                        return target.Ip == answering ? "02:00:00:00:00:09" : "";
                    };
                    form.scanAll.PerformClick();
                    // Waiting for both the probing flag and the cancellation source to clear makes
                    // sure the run has fully wound down before the grid is read.
                    Pump(() => !form.probing && form.defaultProbeCancel == null);

                    Assert.Equal(targets.Count, probed.Distinct().Count());
                    Assert.Equal(targets.Count, probed.Count);
                    // Only the answering address counts as a response. The thrown IOException and
                    // the empty replies do not.
                    Assert.Equal(1, form.probeResponded);
                    Finding found = form.report.Entries.Values.Single(f => f.Mac == "02:00:00:00:00:09");
                    Assert.Equal(answering, found.Ip);
                    Assert.Contains(found.Evidence, e => e.StartsWith("默认候选地址"));
                    // Every row of a profile that lists the address carries its outcome, and no row
                    // is left with the waiting marker.
                    Func<string, IEnumerable<string>> cells = ip => form.defaultsGrid.Rows.Cast<DataGridViewRow>()
                        .Where(r => ((DefaultProfile)r.Tag).Addresses.Contains(ip)).Select(r => Convert.ToString(r.Cells[4].Value));
                    Assert.NotEmpty(cells(answering));
                    Assert.All(cells(answering), c => Assert.Contains("02:00:00:00:00:09", c));
                    Assert.All(cells(failing), c => Assert.Contains("cable fault", c));
                    string waiting = L.T("等待探测", "Queued");
                    // The waiting marker is compared in the current language, because the grid
                    // shows it that way.
                    Assert.DoesNotContain(form.defaultsGrid.Rows.Cast<DataGridViewRow>(), r => Convert.ToString(r.Cells[4].Value) == waiting);
                }
            });
        }

        [Fact]
        public void ClosingDuringAProbeCancelsItThenReleasesTheNetworkAndCloses()
        {
            OnUiContext(() =>
            {
                bool cancelledInFlight = false;
                int calls = 0;
                MainForm form = ReferencePage();
                try
                {
                    // With a concurrency of one, exactly one probe is in flight when the close
                    // arrives, which the call count of 1 then proves.
                    form.ProbeConcurrency = 1;
                    form.RestorePromptOverride = modified => DialogResult.No;
                    form.DefaultProbeOverride = (a, target, token) =>
                    {
                        Interlocked.Increment(ref calls);
                        // The probe blocks on the cancellation handle for up to 10000 ms and
                        // records whether it was woken by cancellation rather than by timing out.
                        cancelledInFlight = token.WaitHandle.WaitOne(10000);
                        return "";
                    };
                    form.scanAll.PerformClick();
                    Pump(() => calls == 1);
                    form.Close();
                    // The close is held while the probe is cancelled, then goes through once the
                    // network is released.
                    Assert.False(form.IsDisposed);
                    Pump(() => form.IsDisposed);
                    Assert.True(cancelledInFlight);
                    Assert.Equal(1, calls);
                    // Both flags must end up set, showing the close went through the deliberate
                    // network-release path.
                    Assert.True(form.allowClose && form.closingNetwork);
                }
                finally { if (!form.IsDisposed) form.Dispose(); }
            });
        }
    }
}
