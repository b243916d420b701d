// Stand-in for the maker's update server (downloads.example and updates.example), for runs on this machine.
// HTTPS for both names, with a certificate for them that Debian's openssl makes at start, reached through the HTTP
// CONNECT proxy this listens on at 127.0.0.1 (AETHERWALL_UPDATE_PORT, default 18743; 0 takes a free port).
// latest.json describes the highest AetherWall-<version>.zip in the folder AETHERWALL_RELEASES, whose ZIPs it
// serves. At start it prints the settings to give the program: HTTPS_PROXY=… SSL_CERT_FILE=…
const http = require("http");
const https = require("https");
const fs = require("fs");
const os = require("os");
const path = require("path");
const crypto = require("crypto");
const { execFileSync } = require("child_process");

const releases = process.env.AETHERWALL_RELEASES;
if (!releases) throw new Error("Set AETHERWALL_RELEASES to the folder of AetherWall-<version>.zip files.");
const hosts = ["downloads.example", "updates.example"];
const base = "/soft/aetherwall/downloads/";

const folder = fs.mkdtempSync(path.join(os.tmpdir(), "aetherwall-update-"));
const key = path.join(folder, "key.pem"), cert = path.join(folder, "cert.pem");
execFileSync("openssl", ["req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key, "-out", cert,
  "-subj", "/CN=" + hosts[0], "-addext", "subjectAltName=" + hosts.map(h => "DNS:" + h).join(",")], { stdio: "ignore" });

const versionOf = name => /^AetherWall-(\d+(?:\.\d+){1,3})\.zip$/.exec(name)?.[1];
const newer = (a, b) => {
  const x = a.split(".").map(Number), y = b.split(".").map(Number);
  for (let i = 0; i < 4; i++) if ((x[i] ?? -1) !== (y[i] ?? -1)) return (x[i] ?? -1) > (y[i] ?? -1);
  return false;
};

function latest() {
  const version = fs.readdirSync(releases).map(versionOf).filter(Boolean).reduce((best, v) => !best || newer(v, best) ? v : best, null);
  if (!version) return null;
  const name = "AetherWall-" + version;
  const notes = path.join(releases, name + ".txt");
  return {
    version,
    url: "https://" + hosts[1] + base + name + ".zip",
    sha256: crypto.createHash("sha256").update(fs.readFileSync(path.join(releases, name + ".zip"))).digest("hex"),
    notes: fs.existsSync(notes) ? fs.readFileSync(notes, "utf8").trim() : "",
  };
}

const site = https.createServer({ key: fs.readFileSync(key), cert: fs.readFileSync(cert) }, (req, res) => {
  const where = req.headers.host + req.url;
  const manifest = where === hosts[0] + base + "latest.json" ? latest() : null;
  const zip = where.startsWith(hosts[1] + base) && versionOf(req.url.slice(base.length)) ? path.join(releases, req.url.slice(base.length)) : null;
  if (manifest) {
    res.writeHead(200, { "Content-Type": "application/json" });
    res.end(JSON.stringify(manifest));
  } else if (zip && fs.existsSync(zip)) {
    res.writeHead(200, { "Content-Type": "application/zip", "Content-Length": fs.statSync(zip).size });
    fs.createReadStream(zip).pipe(res);
  } else {
    res.writeHead(404, { "Content-Type": "text/plain" });
    res.end("Not found");
  }
});

// Only tunnels to the two names reach the site; nothing else leaves this machine.
const proxy = http.createServer((req, res) => { res.writeHead(405); res.end(); });
proxy.on("connect", (req, socket, head) => {
  if (!hosts.map(h => h + ":443").includes(req.url)) return socket.end("HTTP/1.1 403 Forbidden\r\n\r\n");
  socket.write("HTTP/1.1 200 Connection Established\r\n\r\n");
  if (head.length) socket.unshift(head);
  site.emit("connection", socket);
});
proxy.listen(Number(process.env.AETHERWALL_UPDATE_PORT ?? 18743), "127.0.0.1", () =>
  console.log("HTTPS_PROXY=http://127.0.0.1:" + proxy.address().port + " SSL_CERT_FILE=" + cert));
