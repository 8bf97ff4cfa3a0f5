// Stand-in for the CynoVik central backend, so that the shard control panel can be run and tested
// on this machine. It is not the real service: it keeps API keys and service listener keys in
// memory, serves a shard update channel from a folder and tells a caller its own address. The
// shard's subscription is a billing matter, so every key list answers "entitled": false (unpaid).
// Usage: node stubs/central/central-server.mjs <port> <shard token> [<channel folder>]
import http from "node:http";
import fs from "node:fs";
import path from "node:path";
import crypto from "node:crypto";

const [port, token, channel] = process.argv.slice(2);
if (!port || !token) {
  console.error("usage: node central-server.mjs <port> <shard token> [<channel folder>]");
  process.exit(2);
}

const DAY_MS = 24 * 60 * 60 * 1000;
const stores = { "owner-keys": [], "service-keys": [] };

function send(res, status, body, type = "application/json") {
  const data = type === "application/json" ? JSON.stringify(body) : body;
  res.writeHead(status, { "Content-Type": type });
  res.end(data);
}

function isExpired(key) {
  return Date.now() >= Date.parse(key.expiresAt);
}

function listing(kind) {
  return { entitled: false, keys: stores[kind].map((key) => ({ ...key, expired: isExpired(key) })) };
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on("data", (chunk) => chunks.push(chunk));
    req.on("end", () => {
      try {
        const text = Buffer.concat(chunks).toString("utf8");
        resolve(text.length === 0 ? {} : JSON.parse(text));
      } catch {
        reject(new Error("Request body is not valid JSON."));
      }
    });
  });
}

function createKey(kind, body) {
  const name = typeof body.name === "string" ? body.name.trim() : "";
  const scopes = Array.isArray(body.scopes) ? body.scopes.map(String) : [];
  if (name.length === 0) return [400, { error: "A key name is required." }];
  if (scopes.length === 0) return [400, { error: "Select at least one permission." }];
  const days = Number(body.expiresDays) > 0 ? Number(body.expiresDays) : 365;
  const created = new Date();
  const key = {
    id: crypto.randomUUID(),
    name,
    scopes,
    createdAt: created.toISOString(),
    expiresAt: new Date(created.getTime() + days * DAY_MS).toISOString(),
    lastUsedAt: null,
    revoked: false,
  };
  if (kind === "service-keys") key.ipAllow = Array.isArray(body.ipAllow) ? body.ipAllow.map(String) : [];
  stores[kind].push(key);
  const secret = (kind === "service-keys" ? "scsk_" : "") + crypto.randomBytes(32).toString("base64url");
  return [200, { ...listing(kind), key: secret }];
}

function changeKey(kind, action, body) {
  const index = stores[kind].findIndex((key) => key.id === body.keyId);
  if (index < 0) return [404, { error: "Key not found." }];
  const key = stores[kind][index];
  if (action === "revoke") {
    key.revoked = true;
  } else {
    if (!key.revoked && !isExpired(key)) return [409, { error: "Revoke the key before deleting it." }];
    stores[kind].splice(index, 1);
  }
  return [200, listing(kind)];
}

async function handleApi(req, res, url) {
  if (req.headers.authorization !== `Bearer ${token}`) return send(res, 401, { error: "Invalid shard token." });
  const match = /^\/api\/shards\/(owner-keys|service-keys)\/host(?:\/(revoke|delete))?$/.exec(url.pathname);
  if (!match) return send(res, 404, { error: "Not found." });
  const [, kind, action] = match;
  if (req.method === "GET" && !action) return send(res, 200, listing(kind));
  if (req.method !== "POST") return send(res, 405, { error: "Method not allowed." });
  let body;
  try {
    body = await readJson(req);
  } catch (error) {
    return send(res, 400, { error: error.message });
  }
  const [status, answer] = action ? changeKey(kind, action, body) : createKey(kind, body);
  send(res, status, answer);
}

function handleDownload(res, url) {
  const file = path.basename(decodeURIComponent(url.pathname.slice("/downloads/shards/".length)));
  if (!channel || file.length === 0) return send(res, 404, "Not found.", "text/plain");
  fs.readFile(path.join(channel, file), (error, data) => {
    if (error) return send(res, 404, "Not found.", "text/plain");
    send(res, 200, data, "application/octet-stream");
  });
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, "http://127.0.0.1");
  if (url.pathname.startsWith("/api/")) return handleApi(req, res, url);
  if (req.method === "GET" && url.pathname.startsWith("/downloads/shards/")) return handleDownload(res, url);
  if (req.method === "GET" && url.pathname === "/ip") return send(res, 200, req.socket.remoteAddress, "text/plain");
  send(res, 404, { error: "Not found." });
});

server.listen(Number(port), "127.0.0.1", () => {
  console.log(`Central backend stand-in listening on http://127.0.0.1:${port}` + (channel ? `, channel ${channel}` : ""));
});
