/*
 * Runs the shard runtime from stubs through the form and checks start and stop, refusal messages,
 * the live operator list, and matching the public address to the port. Runtime writes settings
 * with the token, the public address, the port and stubs as project root. Join posts a JSON
 * operator to the runtime's /clients endpoint with the same bearer token, which is how operators
 * reach the form's list. Tests that start the runtime wait until its port accepts connections
 * before they join operators or assert.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ShardControl.Tests {
    /// <summary>Jobs 5, 6 and 7 with the shard runtime stand-in from stubs/shard.</summary>
    public class ShardRuntimeTests {
        /// <summary>
        /// The settings and Join share this token. A wrong token in the form stops its telemetry
        /// requests from succeeding.
        /// </summary>
        private const string Token = "shard-token";

        private static ControlPanel Runtime(int port, string publicUrl) {
            return new ControlPanel("Token=" + Token + "\nPublicUrl=" + publicUrl + "\nPort=" + port + "\nProjectRoot=" + Path.Combine(Ui.RepoRoot, "stubs") + "\n");
        }

        private static void Join(int port, string user) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/clients");
            request.Method = "POST";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Token;
            byte[] body = Encoding.UTF8.GetBytes(user);
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            // Closing the response frees the connection. An error status throws here and fails the
            // test.
            request.GetResponse().Close();
        }

        [Fact]
        public void StartShardRunsTheRuntimeWithItsSettingsAndStopShardEndsIt() {
            int port = Ui.FreePort();
            // The port setting is 1, while the public address carries the free port. Starting is
            // expected to take the port from the address.
            using (ControlPanel panel = Runtime(1, "http://127.0.0.1:" + port)) {
                panel.Click("Start Shard");
                Assert.Equal("ONLINE", panel.Text("statusLabel"));
                Assert.Equal(port.ToString(), panel.Text("portBox"));
                // The expected start line reuses the public address for UDP voice, binds all
                // interfaces on the same port and names a sqlite archive.
                string started = "Shard stand-in v1.0.0: port " + port + ", public address http://127.0.0.1:" + port +
                    ", UDP voice http://127.0.0.1:" + port + " (bind 0.0.0.0:" + port + "), archive sqlite";
                Ui.WaitFor(() => panel.Text("logBox").Contains(started), "the runtime's start line");
                Ui.WaitFor(() => Ui.Listening(port), "the runtime to listen");

                panel.Click("Stop Shard");
                Assert.Equal("OFFLINE", panel.Text("statusLabel"));
                // This is checked at once with no wait, so Stop Shard must have ended the process
                // by the time it returns.
                Assert.False(Ui.Listening(port));
            }
        }

        [Fact]
        public void StartShardRefusesWithoutRuntimeOrTokenAndLogsTheRuntimesExitCode() {
            // An empty temporary folder serves as project root, and no token is set.
            using (ControlPanel panel = new ControlPanel("PublicUrl=http://127.0.0.1:8787\nProjectRoot=" + Ui.TempFolder() + "\n")) {
                // The runtime lookup fails first. Then, with stubs as root, the token and address
                // check fails.
                Assert.Equal(new[] { "Could not find an installed shard runtime or shard\\shard-server.mjs under the selected runtime folder." },
                    Ui.Answering(DialogResult.OK, () => panel.Click("Start Shard")));
                panel.Set("rootBox", Path.Combine(Ui.RepoRoot, "stubs"));
                Assert.Equal(new[] { "Shard token and public address are required." }, Ui.Answering(DialogResult.OK, () => panel.Click("Start Shard")));
                panel.Set("tokenBox", "token");
                // A node path inside an empty folder makes the process start itself fail.
                panel.Set("nodePathBox", Path.Combine(Ui.TempFolder(), "node"));
                // Each of the two clicks gives exactly one message box, and afterwards the status
                // still reads OFFLINE.
                for (int click = 0; click < 2; click++) {
                    Assert.StartsWith("Could not start the shard runtime: ", Assert.Single(Ui.Answering(DialogResult.OK, () => panel.Click("Start Shard"))));
                }
                Assert.Equal("OFFLINE", panel.Text("statusLabel"));
            }

            // Holding this port open keeps the runtime from binding. The runtime is expected to
            // exit with code 1, logged both in decimal and as eight hex digits.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            try {
                using (ControlPanel panel = Runtime(port, "http://127.0.0.1:" + port)) {
                    panel.Click("Start Shard");
                    Ui.WaitFor(() => panel.Text("logBox").Contains("Shard process exited. Code=1 (0x00000001)"), "the runtime's exit");
                    Assert.Equal("OFFLINE", panel.Text("statusLabel"));
                }
            } finally {
                taken.Stop();
            }
        }

        [Fact]
        public void LiveOperatorsListsEachOperatorWithTheirVoiceAndAudio() {
            int port = Ui.FreePort();
            using (ControlPanel panel = Runtime(port, "http://127.0.0.1:" + port)) {
                panel.Click("Start Shard");
                Ui.WaitFor(() => Ui.Listening(port), "the runtime to listen");
                // Ann uses UDP voice, so her row shows udp with her UDP counters. Bob has no UDP
                // voice and shows ws with his plain audio counters, 7 and 8.
                Join(port, "{\"name\":\"Ann\",\"control\":true,\"udpVoice\":true,\"assignedNetIds\":[\"ops\",\"air\"],\"audioIn\":1,\"audioOut\":2,\"udpAudioIn\":50,\"udpAudioOut\":60,\"audioDropped\":3}");
                Join(port, "{\"name\":\"Bob\",\"voice\":true,\"audioIn\":7,\"audioOut\":8,\"udpAudioIn\":90,\"udpAudioOut\":91,\"audioDropped\":4}");

                // The UDP in/out/drop totals equal Ann's numbers alone, so Bob's counters,
                // including his 4 dropped, do not enter them.
                Ui.WaitFor(() => panel.Text("summaryLabel").Contains("sockets: 2"), "the operators");
                Assert.Equal("Serving CynoVik Dedicated Shard | sockets: 2 | UDP in/out/drop: 50/60/3", panel.Text("summaryLabel"));
                ListView list = panel.Get<ListView>("userList");
                Assert.Equal(2, list.Items.Count);
                // The columns are name, control as yes or no, transport, assigned nets joined by
                // ", ", then in, out and dropped.
                Assert.Equal(new[] { "Ann", "yes", "udp", "ops, air", "50", "60", "3" }, Ui.Row(list, 0));
                Assert.Equal(new[] { "Bob", "no", "ws", "", "7", "8", "4" }, Ui.Row(list, 1));
            }
        }

        [Fact]
        public void LiveOperatorsWaitsWhileTheRuntimeDoesNotAnswerAndSaysOfflineWithoutIt() {
            int port = Ui.FreePort();
            using (ControlPanel panel = Runtime(port, "http://127.0.0.1:" + port)) {
                panel.Click("Start Shard");
                Ui.WaitFor(() => Ui.Listening(port), "the runtime to listen");
                Join(port, "{\"name\":\"Ann\"}");
                Ui.WaitFor(() => panel.Get<ListView>("userList").Items.Count == 1, "the operator");

                // After the token change, the summary reports that it is waiting, while the last
                // operator list stays on screen.
                panel.Set("tokenBox", "wrong-token");
                Ui.WaitFor(() => panel.Text("summaryLabel").StartsWith("Waiting for local shard telemetry: "), "the waiting summary");
                Assert.Single(panel.Get<ListView>("userList").Items);

                // Once the shard has stopped, the summary reports it offline and the list is
                // emptied.
                panel.Click("Stop Shard");
                Ui.WaitFor(() => panel.Text("summaryLabel") == "Shard process is offline.", "the offline summary");
                Assert.Empty(panel.Get<ListView>("userList").Items);
            }
        }

        [Fact]
        public void PublicAddressAndPortAreMatchedBeforeStart() {
            using (ControlPanel panel = new ControlPanel("Port=9000\n")) {
                panel.Set("publicUrlBox", "203.0.113.5");
                // Call invokes the private method directly, without starting the shard.
                panel.Call("NormalizePublicUrlInput");
                Assert.Equal("http://203.0.113.5:9000", panel.Text("publicUrlBox"));

                // A host name without a scheme is left as typed, and the port is unchanged.
                panel.Set("publicUrlBox", "shard.example.org");
                panel.Call("NormalizePublicUrlInput");
                Assert.Equal("shard.example.org", panel.Text("publicUrlBox"));
                Assert.Equal("9000", panel.Text("portBox"));

                // A full URL with port 7000 moves the port setting to 7000 and logs the change.
                panel.Set("publicUrlBox", "http://198.51.100.4:7000");
                panel.Call("NormalizePublicUrlInput");
                Assert.Equal("7000", panel.Text("portBox"));
                Assert.Contains("Port matched to public address: 7000", panel.Text("logBox"));
            }
        }
    }
}
