// Local workshop server for AetherWall: a catalog of published wallpaper ZIPs on 127.0.0.1:18742.
const http = require("http");
const fs = require("fs");
const path = require("path");
const crypto = require("crypto");

const data = path.join(__dirname, "data");
const packages = path.join(data, "packages");
const keyFile = path.join(data, "publisher.key");
const catalogFile = path.join(data, "catalog.json");
const limit = 100 * 1024 * 1024;

// Written to a .tmp file and moved into place, so a reader never sees a half-written file.
const save = (file, text) => { fs.writeFileSync(file + ".tmp", text); fs.renameSync(file + ".tmp", file); };
fs.mkdirSync(packages, { recursive: true });
if (!fs.existsSync(keyFile)) save(keyFile, crypto.randomBytes(32).toString("hex"));
const key = fs.readFileSync(keyFile, "utf8").trim();
const catalog = fs.existsSync(catalogFile) ? JSON.parse(fs.readFileSync(catalogFile, "utf8")) : { items: [] };

const text = (res, status, message) => {
  res.writeHead(status, { "Content-Type": "text/plain; charset=utf-8" });
  res.end(message);
};

function publish(req, res) {
  if (req.headers["x-workshop-token"] !== key) return text(res, 403, "Wrong publisher key");
  if (Number(req.headers["content-length"]) > limit) return text(res, 413, "Package over 100 MB");
  const chunks = [];
  let size = 0;
  req.on("data", chunk => {
    if (res.headersSent) return;
    size += chunk.length;
    if (size > limit) {
      res.writeHead(413, { "Content-Type": "text/plain; charset=utf-8", Connection: "close" });
      res.end("Package over 100 MB", () => req.destroy());
    } else chunks.push(chunk);
  });
  req.on("end", () => {
    if (size > limit) return;
    try {
      const body = Buffer.concat(chunks);
      if (!body.length) return text(res, 400, "Empty package");
      const header = name => decodeURIComponent(req.headers[name] || "");
      const sha256 = crypto.createHash("sha256").update(body).digest("hex");
      const item = { title: header("x-title"), author: header("x-author"), description: header("x-description"), url: "packages/" + sha256 + ".zip", sha256 };
      fs.writeFileSync(path.join(packages, sha256 + ".zip"), body);
      catalog.items = catalog.items.filter(x => x.sha256 !== sha256).concat(item);
      save(catalogFile, JSON.stringify(catalog, null, 2));
      res.writeHead(200, { "Content-Type": "application/json" });
      res.end(JSON.stringify(item));
    } catch (error) {
      text(res, error instanceof URIError ? 400 : 500, error instanceof URIError ? "Bad header encoding" : "Publish failed");
    }
  });
}

http.createServer((req, res) => {
  const url = new URL(req.url, "http://127.0.0.1");
  const file = /^\/packages\/([0-9a-f]{64}\.zip)$/.exec(url.pathname);
  if (req.method === "GET" && url.pathname === "/catalog.json") {
    res.writeHead(200, { "Content-Type": "application/json" });
    res.end(JSON.stringify(catalog));
  } else if (req.method === "GET" && file && fs.existsSync(path.join(packages, file[1]))) {
    const target = path.join(packages, file[1]);
    res.writeHead(200, { "Content-Type": "application/zip", "Content-Length": fs.statSync(target).size });
    fs.createReadStream(target).pipe(res);
  } else if (req.method === "POST" && url.pathname === "/publish") publish(req, res);
  else text(res, 404, "Not found");
}).listen(18742, "127.0.0.1");
