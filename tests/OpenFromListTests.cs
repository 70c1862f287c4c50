using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    // Opening a found address from the address list: the double-click joins OpenWeb(f, false).
    public class OpenFromListTests
    {
        [Fact]
        public void DoubleClickingAFoundRowOpensItsOwnHttpsAddressInThePreviewWindow()
        {
            SynchronizationContext old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new MainForm(true))
                {
                    form.Show();
                    Application.DoEvents();
                    form.LoadPreview(Data("demo.pcapng"));
                    Application.DoEvents();
                    var launched = new List<string>();
                    form.PortProbeOverride = (a, ip) => new HashSet<int> { 443, 80 };
                    form.ReachOverride = ip => true;
                    form.BlockerOverride = (peer, port) => "";
                    form.LaunchOverride = (file, arguments) => launched.Add(file + " " + arguments);
                    int row = form.grid.Rows.Cast<DataGridViewRow>().First(r => ((Finding)r.Tag).Ip == "172.23.8.66").Index;
                    typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form.grid, new object[] { new DataGridViewCellEventArgs(0, row) });
                    DateTime until = DateTime.Now.AddSeconds(20);
                    while (launched.Count == 0 && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(5); }
                    Assert.Equal(new[] { "https://172.23.8.66/ " }, launched);
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }
    }
}
