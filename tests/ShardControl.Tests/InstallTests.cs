/*
 * Checks that installing an update hands over to a PowerShell script and closes the form. A
 * recording pwsh script is placed on PATH behind stubs/bin. The recording script writes its
 * arguments one per line to a .part file and renames it, so a reader never sees a half-written
 * list. The constructor changes PATH for each test, and Dispose restores the saved value.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ShardControl.Tests {
    /// <summary>
    /// Job 10, and the auto-install paths of jobs 6 and 9: the handoff to powershell.exe from
    /// stubs/bin. A pwsh of the test's own, ahead on PATH, records what it was started with, so
    /// that no PowerShell is needed here.
    /// </summary>
    public class InstallTests : IDisposable {
        private readonly string path = Environment.GetEnvironmentVariable("PATH");
        private readonly string started = Path.Combine(Ui.TempFolder(), "pwsh-arguments");

        public InstallTests() {
            string fake = Ui.TempFolder();
            File.WriteAllText(Path.Combine(fake, "pwsh"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + started + ".part && mv " + started + ".part " + started + "\n");
            Process.Start("chmod", "+x " + Path.Combine(fake, "pwsh")).WaitForExit();
            // stubs/bin comes first, then the recording pwsh, then the saved PATH. The entries are
            // joined with ':', which is the Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Ui.RepoRoot, "stubs", "bin") + ":" + fake + ":" + path);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        private string HandoffScript(ControlPanel panel) {
            // The handoff counts as done only once the form has closed and the argument file
            // exists.
            Ui.WaitFor(() => panel.Form.IsDisposed && File.Exists(started), "the handoff");
            string[] arguments = File.ReadAllLines(started);
            // The first four arguments are fixed. The fifth is the script path, and its contents
            // are returned.
            Assert.Equal(new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File" }, arguments.Take(4));
            return File.ReadAllText(arguments[4]);
        }

        [Fact]
        public void InstallDownloadedUpdateHandsOverToPowerShellAndCloses() {
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel(central.Ini(), central)) {
                central.Publish("1.2.0");
                panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates"));
                string installer = Path.Combine(panel.UpdatesFolder, "CynoVikWindowsShardSetup-1.2.0.exe");
                Assert.StartsWith("Install shard update 1.2.0 now?", Assert.Single(Ui.Answering(DialogResult.OK, () => panel.Click("Install Downloaded Update"))));

                string script = HandoffScript(panel);
                // Carriage returns are removed so the process id line matches with either line
                // ending.
                Assert.Contains("$targetPid = " + Process.GetCurrentProcess().Id + "\n", script.Replace("\r", ""));
                Assert.Contains("$installer = '" + installer + "'", script);
                // The install path is the test's base directory without a trailing slash.
                Assert.Contains("$installPath = '" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "'", script);
            }
        }

        [Fact]
        public void AutoInstallHandsOverWhenShownOrWhenTheShardStops() {
            using (Central central = new Central()) {
                central.Publish("1.2.0");
                // With auto-install on and a newer update already published, showing the form is
                // enough to start the handoff.
                using (ControlPanel panel = new ControlPanel(central.Ini("AutoInstallUpdatesWhenOffline=true\n"), central)) {
                    Assert.Contains("CynoVikWindowsShardSetup-1.2.0.exe", HandoffScript(panel));
                }
                // The argument file is deleted so that the second wait sees only the new handoff.
                File.Delete(started);
                using (ControlPanel panel = new ControlPanel(central.Ini(), central)) {
                    panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates"));
                    panel.Get<CheckBox>("autoUpdateShardCheck").Checked = true;
                    // Stopping the shard with auto-install checked and a verified download in
                    // place starts the handoff.
                    panel.Click("Stop Shard");
                    Assert.Contains("CynoVikWindowsShardSetup-1.2.0.exe", HandoffScript(panel));
                }
            }
        }
    }
}
