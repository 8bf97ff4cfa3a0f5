using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CynoVik.Shard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShardControl.Tests {
    /// <summary>
    /// The panel as the program's entry point creates it, shown on the test's thread, with its
    /// settings in a temporary XDG_DATA_HOME so that no test touches a user's ShardControl.ini.
    /// The update channel and the public-IP service point at the given central stand-in, or at a
    /// closed loopback port.
    /// </summary>
    internal sealed class ControlPanel : IDisposable {
        public readonly string DataHome = Ui.TempFolder();
        public readonly ShardControlForm Form;

        public ControlPanel(string ini = null, Central central = null) {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            string baseUrl = central == null ? "http://127.0.0.1:1" : central.Url;
            Environment.SetEnvironmentVariable("CYNOVIK_SHARD_DOWNLOADS_URL", baseUrl + "/downloads/shards");
            Environment.SetEnvironmentVariable("CYNOVIK_PUBLIC_IP_URL", baseUrl + "/ip");
            if (ini != null) {
                Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
                File.WriteAllText(IniPath, ini);
            }
            Form = new ShardControlForm();
            Form.Show();
            Ui.Pump(100);
        }

        public string IniPath { get { return Path.Combine(DataHome, "CynoVik", "ShardControl.ini"); } }

        public string UpdatesFolder { get { return Path.Combine(DataHome, "CynoVik", "Shard", "Updates"); } }

        public T Get<T>(string field) {
            return (T)typeof(ShardControlForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public string Text(string field) { return Get<Control>(field).Text; }

        public void Set(string field, string value) { Get<Control>(field).Text = value; }

        public void Call(string method) {
            typeof(ShardControlForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, null);
        }

        public void Click(string text, int tab = 0) {
            Ui.Find<Button>(Get<TabControl>("mainTabs").TabPages[tab], text).PerformClick();
        }

        /// <summary>Waits until the field's text is no longer what it was before the action.</summary>
        public string After(string field, Action action) {
            Set(field, "");
            action();
            Ui.WaitFor(() => Text(field).Length > 0 && !Text(field).EndsWith("..."), field);
            return Text(field);
        }

        public void Dispose() {
            if (!Form.IsDisposed) Form.Close();
            Ui.Pump(50);
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }
    }

    /// <summary>The central backend stand-in from stubs/central, on a free loopback port.</summary>
    internal sealed class Central : IDisposable {
        public const string Token = "shard-token";
        public readonly string Channel = Ui.TempFolder();
        public readonly string Url;
        private readonly Process process;

        public Central() {
            int port = Ui.FreePort();
            Url = "http://127.0.0.1:" + port;
            process = Ui.Node(Path.Combine(Ui.RepoRoot, "stubs", "central", "central-server.mjs") + " " + port + " " + Token + " " + Channel);
            Ui.WaitFor(() => Ui.Listening(port), "the central stand-in");
        }

        /// <summary>Publishes an installer in the channel, with its version and sha256sum line.</summary>
        public byte[] Publish(string version, string sha256Line = null) {
            byte[] installer = Guid.NewGuid().ToByteArray();
            string file = Path.Combine(Channel, "CynoVikWindowsShardSetup.exe");
            File.WriteAllBytes(file, installer);
            File.WriteAllText(file + ".version", version + "\n");
            if (sha256Line == null) {
                using (var sha = System.Security.Cryptography.SHA256.Create()) {
                    sha256Line = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant() + "  CynoVikWindowsShardSetup.exe";
                }
            }
            File.WriteAllText(file + ".sha256", sha256Line + "\n");
            return installer;
        }

        public string Ini(string extra = "") {
            return "CentralUrl=" + Url + "\nToken=" + Token + "\nProjectRoot=" + Path.Combine(Ui.RepoRoot, "stubs") + "\n" + extra;
        }

        public void Dispose() {
            try { process.Kill(); } catch { }
            Directory.Delete(Channel, true);
        }
    }

    internal static class Ui {
        public static readonly string RepoRoot = FindRepoRoot();

        static Ui() {
            // A fault in a handler then fails the test instead of opening Mono's error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        public static string TempFolder() {
            string path = Path.Combine(Path.GetTempPath(), "shard-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Pump(int ms) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static void WaitFor(Func<bool> condition, string what, int ms = 10000) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition()) {
                if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Find<T>(Control root, string text) where T : Control {
            foreach (Control child in root.Controls) {
                if (child is T && child.Text == text) return (T)child;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }

        public static string[] Row(ListView list, int index) {
            List<string> texts = new List<string>();
            foreach (ListViewItem.ListViewSubItem sub in list.Items[index].SubItems) texts.Add(sub.Text);
            return texts.ToArray();
        }

        public static List<Form> OpenForms() {
            List<Form> list = new List<Form>();
            foreach (Form form in Application.OpenForms) list.Add(form);
            return list;
        }

        /// <summary>
        /// Runs an action that opens modal dialogs and lets handle answer each one, from a timer
        /// that ticks inside the modal loop: nobody clicks in CI. A dialog still open after ten
        /// seconds is closed, so that the test fails instead of waiting.
        /// </summary>
        public static void WithDialogs(Action<Form> handle, Action action) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 }) {
                timer.Tick += delegate {
                    foreach (Form open in OpenForms()) {
                        if (!open.Modal || !open.Visible) continue;
                        if (DateTime.UtcNow > deadline) open.Close(); else handle(open);
                    }
                };
                timer.Start();
                action();
            }
        }

        /// <summary>
        /// Answers each message box with the given button and returns their texts. Mono draws a
        /// message box as its own form, MessageBoxForm, whose text is in msgbox_text.
        /// </summary>
        public static List<string> Answering(DialogResult answer, Action action) {
            List<string> texts = new List<string>();
            WithDialogs(delegate(Form box) {
                texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                box.DialogResult = answer;
            }, action);
            return texts;
        }

        public static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Listening(int port) {
            try {
                using (TcpClient client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; }
            } catch (SocketException) {
                return false;
            }
        }

        public static Process Node(string arguments) {
            return Process.Start(new ProcessStartInfo("node", arguments) { UseShellExecute = false });
        }

        private static string FindRepoRoot() {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir == null ? "" : dir.FullName;
        }
    }
}
