/*
 * Drives the control form against a local central server process to check API keys, service keys,
 * input checks, public-IP detection and the update download. Each test opens the server and then a
 * panel in nested using blocks, so both are torn down even when an assertion fails. Tabs are
 * picked by index before clicking, because ControlPanel.Click looks for buttons on one tab page.
 * Status labels are read through After, which blanks the label first and then waits until it holds
 * a message that does not end in "...".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ShardControl.Tests {
    /// <summary>Jobs 3, 9, 11 and 12 against the central backend stand-in from stubs/central.</summary>
    public class CentralTests {
        [Fact]
        public void ApiKeysAreCreatedShownOnceListedRevokedAndDeleted() {
            // Nested using blocks dispose the inner one first, so the form closes while the server
            // is still answering.
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel(central.Ini(), central)) {
                panel.Get<TabControl>("mainTabs").SelectedIndex = 1;
                // The test waits for the status that the list load leaves, so that a late list
                // result cannot overwrite the create message read next.
                Ui.WaitFor(() => panel.Text("apiKeyStatusLabel").StartsWith("Subscription inactive"), "the key list");

                panel.Set("apiKeyNameBox", "status bot");
                panel.Set("apiKeyExpiryBox", "30");
                // Adds write:nets to the preselected scopes; the expected row lists the three read
                // scopes first and then write:nets, in that order.
                panel.Get<Dictionary<string, CheckBox>>("apiScopeChecks")["write:nets"].Checked = true;
                Assert.StartsWith("Key created.", panel.After("apiKeyStatusLabel", () => panel.Click("Create API Key", 1)));
                Panel secret = panel.Get<Panel>("apiKeySecretPanel");
                Button copy = Ui.Find<Button>(secret, "Copy Key");
                Assert.True(secret.Visible);
                // The copy button's bottom edge must lie between 1 and its parent's client height,
                // or the button would be cut off.
                Assert.InRange(copy.Bottom, 1, copy.Parent.ClientSize.Height);
                Assert.NotEmpty(panel.Text("apiKeySecretBox"));
                // A successful create clears the name box.
                Assert.Equal("", panel.Text("apiKeyNameBox"));
                ListView list = panel.Get<ListView>("apiKeyList");
                // Columns are name, scopes, state, created and expiry dates as UTC yyyy-MM-dd, and
                // last use. An expiry of 30 gives today plus 30 days, and a key that has not been
                // used shows "never".
                Assert.Equal(new[] { "status bot", "read:status, read:roster, read:assignments, write:nets", "active",
                    DateTime.UtcNow.ToString("yyyy-MM-dd"), DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd"), "never" }, Ui.Row(list, 0));

                list.Items[0].Selected = true;
                // Answering clicks Yes on the confirmation box that the click opens, and After
                // then waits for the final label text.
                Assert.Equal("Key revoked.", panel.After("apiKeyStatusLabel", () => Ui.Answering(DialogResult.Yes, () => panel.Click("Revoke Selected", 1))));
                Assert.Equal("revoked", Ui.Row(list, 0)[2]);

                list.Items[0].Selected = true;
                // The row is already revoked here, so Delete Revoked removes it and the list ends
                // empty.
                Assert.Equal("Key deleted from list.", panel.After("apiKeyStatusLabel", () => Ui.Answering(DialogResult.Yes, () => panel.Click("Delete Revoked", 1))));
                Assert.Empty(list.Items);
            }
        }

        [Fact]
        public void ServiceKeysAlwaysListenToVoiceAndListTheirIpAllowList() {
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel(central.Ini(), central)) {
                panel.Get<TabControl>("mainTabs").SelectedIndex = 2;
                Ui.WaitFor(() => panel.Text("serviceKeyStatusLabel").StartsWith("Subscription inactive"), "the key list");
                panel.Set("serviceKeyNameBox", "recorder");
                // The allow list mixes comma and semicolon separators and repeats one address. The
                // row is expected to show two addresses in input order, with the duplicate
                // dropped.
                panel.Set("serviceKeyIpAllowBox", "203.0.113.7, 198.51.100.2;203.0.113.7");
                var checks = panel.Get<Dictionary<string, CheckBox>>("serviceScopeChecks");
                // Unchecking listen:voice has no effect: the created key still lists it first.
                // read:roster stays off.
                checks["listen:voice"].Checked = false;
                checks["read:roster"].Checked = false;
                Assert.StartsWith("Service key created.", panel.After("serviceKeyStatusLabel", () => panel.Click("Create Service Key", 2)));
                // Service key secrets are expected to start with the scsk_ prefix.
                Assert.StartsWith("scsk_", panel.Text("serviceKeySecretBox"));
                ListView list = panel.Get<ListView>("serviceKeyList");
                // Only the first four columns are compared.
                Assert.Equal(new[] { "recorder", "listen:voice, read:status, read:assignments", "active", "203.0.113.7, 198.51.100.2" }, Ui.Row(list, 0).Take(4));

                list.Items[0].Selected = true;
                // An active key is refused with a message, and its row stays in the list.
                Assert.Equal("Revoke the key before deleting it.", panel.After("serviceKeyStatusLabel", () => Ui.Answering(DialogResult.Yes, () => panel.Click("Delete Revoked", 2))));
                Assert.Single(list.Items);
            }
        }

        [Fact]
        public void KeyRequestsNeedTokenNameAndPermissionAndShowTheServersRefusal() {
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel("CentralUrl=" + central.Url + "\n", central)) {
                panel.Get<TabControl>("mainTabs").SelectedIndex = 1;
                panel.Set("apiKeyNameBox", "bot");
                panel.Click("Create API Key", 1);
                Assert.Equal("Enter the shard token on the Shard Control tab first.", panel.Text("apiKeyStatusLabel"));

                panel.Set("tokenBox", "wrong-token");
                // A name made only of whitespace counts as empty. The token check passes because
                // the box is no longer empty, even though its value is wrong.
                panel.Set("apiKeyNameBox", " ");
                panel.Click("Create API Key", 1);
                Assert.Equal("Enter a key name.", panel.Text("apiKeyStatusLabel"));

                panel.Set("apiKeyNameBox", "bot");
                foreach (CheckBox check in panel.Get<Dictionary<string, CheckBox>>("apiScopeChecks").Values) check.Checked = false;
                panel.Click("Create API Key", 1);
                Assert.Equal("Select at least one permission.", panel.Text("apiKeyStatusLabel"));

                // Refresh reaches the server, and the server's refusal of the wrong token is shown
                // as the server words it.
                Assert.Equal("Invalid shard token.", panel.After("apiKeyStatusLabel", () => panel.Click("Refresh", 1)));
            }
        }

        [Fact]
        public void DetectPublicIpFillsTheAddressOrShowsTheFailure() {
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel("Port=9000\n", central)) {
                // The address comes from the server's IP endpoint and is combined with the
                // configured port 9000.
                panel.Click("Detect Public IP");
                Assert.Equal("http://127.0.0.1:9000", panel.Text("publicUrlBox"));

                // Pointing the IP lookup at a path the server is expected not to serve makes
                // detection fail. The failure shows as exactly one message box, which is answered
                // with OK.
                Environment.SetEnvironmentVariable("CYNOVIK_PUBLIC_IP_URL", central.Url + "/missing");
                string[] shown = Ui.Answering(DialogResult.OK, () => panel.Click("Detect Public IP")).ToArray();
                Assert.StartsWith("Could not determine public IP: ", Assert.Single(shown));
            }
        }

        [Fact]
        public void CheckUpdatesSavesOnlyAVerifiedNewerInstaller() {
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel(central.Ini(), central)) {
                // Publish writes random installer bytes with a matching SHA-256 line and returns
                // the bytes, so the saved file can be compared byte for byte.
                byte[] installer = central.Publish("1.2.0");
                Assert.Equal("Update 1.2.0 downloaded and verified. Click Install Downloaded Update when ready.", panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates")));
                // The saved installer's file name carries the version number.
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(panel.UpdatesFolder, "CynoVikWindowsShardSetup-1.2.0.exe")));
                Assert.True(panel.Get<Button>("installUpdateButton").Enabled);
            }
        }

        [Fact]
        public void CheckUpdatesReportsUpToDateEmptyVersionMissingHashAndMismatch() {
            using (Central central = new Central())
            using (ControlPanel panel = new ControlPanel(central.Ini(), central)) {
                // Publishing the same version the shard already runs means no download takes
                // place.
                central.Publish("1.0.0");
                Assert.Equal("Shard is up to date (1.0.0).", panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates")));

                central.Publish(" ");
                Assert.Equal("Update check failed: The shard update channel returned an empty version.", panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates")));

                // A hash field that is not a valid SHA-256 value is rejected before anything is
                // downloaded or trusted.
                central.Publish("1.10.0", "not-a-hash  CynoVikWindowsShardSetup.exe");
                Assert.Equal("Update check failed: The shard update channel did not publish a valid SHA-256.", panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates")));

                // A well-formed hash that cannot match the random bytes: the download must be
                // discarded, so the updates folder is absent or empty and Install stays disabled.
                central.Publish("1.10.0", new string('0', 64));
                Assert.Equal("Update check failed: Downloaded installer hash did not match the published SHA-256.", panel.After("shardUpdateStatusLabel", () => panel.Click("Check Updates")));
                Assert.False(Directory.Exists(panel.UpdatesFolder) && Directory.GetFiles(panel.UpdatesFolder).Length > 0);
                Assert.False(panel.Get<Button>("installUpdateButton").Enabled);
            }
        }
    }
}
