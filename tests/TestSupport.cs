using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one X display, the WinForms message loop and the machine's interfaces.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BmcKit.Tests
{
    // What several test classes share: the repository's files, shell commands for a test's own
    // network namespace, and the WinForms message loop.
    static class TestSupport
    {
        // The repository root holds BMCKit.csproj; the tests find their data, the stand-ins and the
        // simulated device from there.
        public static string Root()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BMCKit.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static string Data(string name) { return Path.Combine(Root(), "tests", "data", name); }

        // Runs a shell command and returns its output; a non-zero exit fails the test.
        public static string Sh(string command)
        {
            using (var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(command + ": " + output);
                return output.Trim();
            }
        }

        // Pumps the message loop until done; the test fails when it takes longer than the seconds
        // given. detail, if given, says what the program was doing.
        public static void Pump(Func<bool> done, int seconds = 30, Func<string> detail = null)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(5); }
            Assert.True(done(), "timed out" + (detail == null ? "" : "; " + detail()));
        }

        // A control and everything inside it, for finding a dialog's own controls.
        public static IEnumerable<Control> Descendants(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
        }

        // Awaits inside the form must come back to this thread, as they do on the program's UI
        // thread.
        public static void OnUiContext(Action run)
        {
            SynchronizationContext old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { run(); }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }
    }

    // Mono opens the X display once per process, and a failure there stays for every window the
    // process makes. Now and then (about one run in twelve here) libxcb's connection setup to
    // Xvfb fails, so the display is opened before any test runs, and a failed setup is tried
    // again.
    static class DisplayConnection
    {
        [ModuleInitializer]
        internal static void Open()
        {
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            if (x11 == null || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try { x11.GetMethod("GetInstance").Invoke(null, null); return; }
                catch (System.Reflection.TargetInvocationException) { Thread.Sleep(300); }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler needs only its name.
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
