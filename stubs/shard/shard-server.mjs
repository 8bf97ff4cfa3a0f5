// Stand-in for the CynoVik shard runtime, which the shard control panel starts with Node.js. The
// real runtime is a game's voice server and is not rebuilt here: this one takes the settings the
// panel hands over in CYNOVIK_* variables, says what it was given, and answers the panel's
// telemetry (GET /debug) for the operators that join through POST /clients.
import http from "node:http";
import { SHARD_VERSION } from "./shard-version.mjs";

const env = process.env;
const port = Number(env.CYNOVIK_SHARD_PORT);
const token = env.CYNOVIK_SHARD_TOKEN || "";
const userFields = ["name", "control", "voice", "udpVoice", "assignedNetIds", "audioIn", "audioOut", "udpAudioIn", "udpAudioOut", "audioDropped"];
const users = [];

console.log(`Shard stand-in v${SHARD_VERSION}: port ${port}, public address ${env.CYNOVIK_SHARD_PUBLIC_URL}, ` +
  `UDP voice ${env.CYNOVIK_SHARD_UDP_VOICE_URL} (bind ${env.CYNOVIK_SHARD_UDP_BIND}), archive ${env.CYNOVIK_SHARD_ARCHIVE_DRIVER}`);

function snapshot() {
  const udpUsers = users.filter((user) => user.udpVoice);
  const total = (field) => udpUsers.reduce((sum, user) => sum + (Number(user[field]) || 0), 0);
  return {
    guildName: env.CYNOVIK_SHARD_NAME || "",
    guildId: "",
    clients: users.length,
    udpVoice: { audioIn: total("udpAudioIn"), audioOut: total("udpAudioOut"), audioDropped: total("audioDropped") },
    users,
  };
}

function send(res, status, body) {
  res.writeHead(status, { "Content-Type": "application/json" });
  res.end(JSON.stringify(body));
}

const server = http.createServer((req, res) => {
  if (token.length === 0 || req.headers.authorization !== `Bearer ${token}`) return send(res, 401, { error: "Invalid shard token." });
  if (req.method === "GET" && req.url === "/debug") return send(res, 200, snapshot());
  if (req.method !== "POST" || req.url !== "/clients") return send(res, 404, { error: "Not found." });
  const chunks = [];
  req.on("data", (chunk) => chunks.push(chunk));
  req.on("end", () => {
    let body;
    try {
      body = JSON.parse(Buffer.concat(chunks).toString("utf8"));
    } catch {
      return send(res, 400, { error: "Request body is not valid JSON." });
    }
    const user = {};
    for (const field of userFields) if (field in body) user[field] = body[field];
    users.push(user);
    console.log(`Operator joined: ${user.name}`);
    send(res, 201, snapshot());
  });
});

server.on("error", (error) => {
  console.error(`Shard stand-in could not listen on 127.0.0.1:${port}: ${error.message}`);
  process.exit(1);
});
server.listen(port, "127.0.0.1", () => console.log(`Shard stand-in listening on http://127.0.0.1:${port}`));
