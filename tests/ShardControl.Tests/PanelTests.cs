/*
 * Checks the control form's start-up, Save Configuration, Browse and the Event Log pop-out window
 * through ControlPanel. Runtime builds a temporary folder that holds only shard/shard-version.mjs,
 * which the form reads for its version label. The Browse test drives Mono's folder dialog from a
 * timer and reads each tree node's private realPath field by reflection. ClickPopout raises the
 * log box's protected OnClick, because a text box has no PerformClick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ShardControl.Tests {
    /// <summary>Jobs 1, 2, 4 and 8: start, Save Configuration, Browse and the Event Log pop-out.</summary>
    public class PanelTests {
        private static string Runtime(string version) {
            string runtime = Ui.TempFolder();
            Directory.CreateDirectory(Path.Combine(runtime, "shard"));
            // The file exports SHARD_VERSION as a quoted string, and the label is expected to show
            // "Shard v" plus that value: 2.3.4 gives "Shard v2.3.4".
            File.WriteAllText(Path.Combine(runtime, "shard", "shard-version.mjs"), "export const SHARD_VERSION = \"" + version + "\";\n");
            return runtime;
        }

        [Fact]
        public void StartOpensThreeTabsWithSavedSettingsAndVersion() {
            string runtime = Runtime("2.3.4");
            string ini = "CentralUrl=http://central.test\nToken=secret\nPublicUrl=http://203.0.113.5:9000\nPort=9000\nProjectRoot=" + runtime + "\nNodePath=/opt/node/bin/node\n";
            using (ControlPanel panel = new ControlPanel(ini)) {
                TabControl tabs = panel.Get<TabControl>("mainTabs");
                // The three tabs come in a fixed order and the first is selected at start. Other
                // tests select tabs by these indexes.
                Assert.Equal(new[] { "Shard Control", "Advanced API Integration", "Service Listener Keys" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(0, tabs.SelectedIndex);
                Assert.Equal("http://central.test", panel.Text("centralUrlBox"));
                Assert.Equal("secret", panel.Text("tokenBox"));
                Assert.Equal("http://203.0.113.5:9000", panel.Text("publicUrlBox"));
                Assert.Equal("9000", panel.Text("portBox"));
                Assert.Equal(runtime, panel.Text("rootBox"));
                Assert.Equal("/opt/node/bin/node", panel.Text("nodePathBox"));
                TextBox node = panel.Get<TextBox>("nodePathBox");
                // The node path box must end inside its parent's client area, with its bottom edge
                // between 1 and the parent's height.
                Assert.InRange(node.Bottom, 1, node.Parent.ClientSize.Height);
                Assert.Equal("Shard v2.3.4", panel.Text("shardVersionLabel"));
            }
        }

        [Fact]
        public void SaveConfigurationWritesEverySettingAndDropsTheCentralUdpHost() {
            // The file is read inside the using block, before Dispose deletes the data folder.
            string saved;
            using (ControlPanel panel = new ControlPanel()) {
                panel.Set("centralUrlBox", "http://central.test/");
                panel.Set("tokenBox", " secret ");
                panel.Set("publicUrlBox", "http://203.0.113.5:9000");
                panel.Set("udpVoiceUrlBox", "udp.central.example:9000");
                panel.Set("portBox", "9000");
                panel.Set("nodePathBox", "/opt/node/bin/node");
                panel.Set("rootBox", "/srv/shard");
                panel.Get<CheckBox>("autoUpdateShardCheck").Checked = true;
                panel.Click("Save Configuration");
                saved = File.ReadAllText(panel.IniPath);
            }
            // The expected file drops the central URL's trailing slash, trims the token and
            // replaces the typed central UDP host with the public address. The keys come in this
            // fixed order, one per line.
            Assert.Equal(new[] {
                "CentralUrl=http://central.test", "Token=secret", "PublicUrl=http://203.0.113.5:9000",
                "UdpVoiceUrl=http://203.0.113.5:9000", "Port=9000", "NodePath=/opt/node/bin/node",
                "ProjectRoot=/srv/shard", "AutoInstallUpdatesWhenOffline=true" }, saved.Trim().Split('\n').Select(l => l.Trim()));

            // Reloading with a UDP URL that again names the central host leaves the box empty,
            // while every other setting still loads.
            using (ControlPanel panel = new ControlPanel(saved.Replace("UdpVoiceUrl=http://203.0.113.5:9000", "UdpVoiceUrl=https://udp.central.example/"))) {
                Assert.Equal("", panel.Text("udpVoiceUrlBox"));
                Assert.Equal("secret", panel.Text("tokenBox"));
                Assert.Equal("/srv/shard", panel.Text("rootBox"));
                Assert.True(panel.Get<CheckBox>("autoUpdateShardCheck").Checked);
            }
        }

        [Fact]
        public void BrowseSetsTheRuntimeFolderAndItsVersion() {
            string runtime = Runtime("3.1.0");
            using (ControlPanel panel = new ControlPanel()) {
                Ui.WithDialogs(delegate(Form dialog) {
                    // Mono's folder tree loads a folder when it is expanded: open My Computer, then
                    // each folder on the way down to the runtime folder, select it and click OK.
                    TreeView tree = dialog.Controls.OfType<TreeView>().First();
                    TreeNode node;
                    // Each pass expands the unexpanded ancestor with the longest path, so one more
                    // level loads per pass. If no ancestor is left to expand, First throws, and
                    // the test fails instead of looping forever.
                    while ((node = Flatten(tree.Nodes).FirstOrDefault(n => RealPath(n) == runtime)) == null) {
                        Flatten(tree.Nodes).Where(n => !n.IsExpanded && (RealPath(n) == "MyComputer://" || (RealPath(n).Length > 0 && runtime.StartsWith(RealPath(n).TrimEnd('/') + "/"))))
                            .OrderByDescending(n => RealPath(n).Length).First().Expand();
                    }
                    tree.SelectedNode = node;
                    Ui.Find<Button>(dialog, "OK").PerformClick();
                }, () => panel.Click("Browse"));
                Assert.Equal(runtime, panel.Text("rootBox"));
                Assert.Equal("Shard v3.1.0", panel.Text("shardVersionLabel"));
            }
        }

        private static string RealPath(TreeNode node) {
            // Only Mono's folder nodes carry realPath. Any other node gives an empty string, which
            // neither filter above matches.
            FieldInfo field = node.GetType().GetField("realPath", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? "" : (string)field.GetValue(node);
        }

        /// <summary>
        /// Walks the tree depth first, yielding each parent before its children.
        /// </summary>
        private static IEnumerable<TreeNode> Flatten(TreeNodeCollection nodes) {
            foreach (TreeNode node in nodes) {
                yield return node;
                foreach (TreeNode child in Flatten(node.Nodes)) yield return child;
            }
        }

        private static void ClickPopout(ControlPanel panel) {
            TextBox popout = Ui.Find<TextBox>(panel.Form, "Popout");
            // OnClick is protected on Control, so it is invoked by reflection to raise Click as a
            // user's click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(popout, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void PopoutShowsTheLogSoFarThenEachNewLineInOneWindow() {
            using (ControlPanel panel = new ControlPanel()) {
                panel.Click("Save Configuration");
                ClickPopout(panel);
                // Single fails if more than one log window is open.
                Form window = Ui.OpenForms().Single(f => f.Text == "MivaTor Event Log");
                RichTextBox box = window.Controls.OfType<RichTextBox>().Single();
                Assert.Contains("Settings saved.", box.Text);

                panel.Click("Save Configuration");
                // Each save appends one "Settings saved." line to the open window, so there are
                // now two.
                Assert.Equal(2, box.Text.Split('\n').Count(l => l.EndsWith("Settings saved.")));

                ClickPopout(panel);
                // A second click reuses the window that is already open.
                Assert.Same(window, Ui.OpenForms().Single(f => f.Text == "MivaTor Event Log"));
            }
        }
    }
}
