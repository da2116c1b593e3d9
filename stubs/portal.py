#!/usr/bin/env python3
"""Stand-in for the service's HTTPS hosts that the clients name: portal.example (API and downloads),
notices.example and status.example (notices). It is an HTTP CONNECT proxy on 127.0.0.1 (port 8443,
or PORTAL_PORT) that answers CONNECT for those three hosts only and then speaks TLS itself, with a
self-signed certificate made at start into stubs/.portal/. The clients reach it through
https_proxy=http://127.0.0.1:8443 and SSL_CERT_FILE=stubs/.portal/cert.pem (see stubs/run).

Accounts, nodes, the update and the notice come from portal.json, read at each request. Plans are
billing, so every account starts unpaid; only tests set a plan, through POST /stub/subscription,
and replace parts of portal.json for their own run through POST /stub/set."""
import hashlib, json, os, secrets, ssl, subprocess, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
HOSTS = ("portal.example", "notices.example", "status.example")
STATE = os.path.join(HERE, ".portal")
tokens, plans, overrides = {}, {}, {}


def data():
    with open(os.path.join(HERE, "portal.json"), encoding="utf-8") as f:
        loaded = json.load(f)
    loaded.update(overrides)
    return loaded


def find_account(name):
    return next((a for a in data()["accounts"] if name in (a["account"], a["email"])), None)


def account_info(account):
    plan = plans.get(account["email"], {})
    ends_at = plan.get("ends_at", 0)
    return {"email": account["email"], "plan_name": plan.get("plan_name", account["plan_name"]),
            "ends_at": ends_at, "active": ends_at > time.time(),
            "speed_remaining_bytes": plan.get("speed_remaining_bytes", 0)}


def package(version, platform):
    extension = {"windows": ".exe", "macos": ".zip", "linux": ".deb"}[platform]
    name = f"AlreTor-Connect-{version}-{platform}{extension}"
    return name, f"AlreTor Connect {version} installer for {platform} (stand-in)\n".encode()


def config(account, mode, node):
    rules = [{"ip_is_private": True, "outbound": "direct"}]
    if mode == "smart":
        rules.append({"rule_set": "geoip-cn", "outbound": "direct"})
    return {
        "log": {"level": "info"},
        "inbounds": [{"type": "tun", "tag": "tun-in", "address": ["172.19.0.1/30"], "auto_route": True}],
        "outbounds": [
            {"type": "vless", "tag": "proxy", "server": node["server"], "server_port": node["port"],
             "uuid": str(uuid.uuid5(uuid.NAMESPACE_URL, account["email"] + node["code"]))},
            {"type": "direct", "tag": "direct"},
        ],
        "route": {"rules": rules, "final": "proxy"},
    }


class Site(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __init__(self, request, client_address, server, host):
        self.host = host
        super().__init__(request, client_address, server)

    def reply(self, status, body=b"", kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def account(self):
        header = self.headers.get("Authorization", "")
        email = tokens.get(header[7:]) if header.startswith("Bearer ") else None
        return find_account(email) if email else None

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        raw = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            raw += self.rfile.read(size + 2)[:size]
        self.rfile.readline()
        return json.loads(raw or b"{}")

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path in overrides.get("outage", []):
            return self.reply(503, {"error": "outage"})
        if url.path == "/.well-known/service-notices.json":
            return self.reply(200, {"alretor": data()["notice"]})
        if self.host != "portal.example":
            return self.reply(404, {"error": "not found"})
        if url.path == "/api/v1/account":
            account = self.account()
            return self.reply(200, account_info(account)) if account else self.reply(401, {"error": "unauthorized"})
        if url.path == "/api/v1/nodes":
            nodes = [{"code": n["code"], "name": n["name"], "description": n["description"],
                      "available": True, "remaining_bytes": 0} for n in data()["nodes"]]
            return self.reply(200, {"source": "portal", "updated_at": int(time.time()), "nodes": nodes})
        if url.path == "/api/v1/config":
            account = self.account()
            if not account:
                return self.reply(401, {"error": "unauthorized"})
            info = account_info(account)
            region = query.get("region", "auto")
            if not info["active"] or (region == "speed" and info["speed_remaining_bytes"] <= 0):
                return self.reply(403, {"error": "no active plan"})
            if query.get("mode") not in ("smart", "global"):
                return self.reply(400, {"error": "unknown mode"})
            node = next((n for n in data()["nodes"] if n["code"] == region), None)
            if not node:
                return self.reply(404, {"error": "unknown region"})
            return self.reply(200, config(account, query["mode"], node))
        if url.path == "/api/v1/client-update":
            update = data()["update"]
            if query.get("platform") not in ("windows", "macos", "linux"):
                return self.reply(400, {"error": "unknown platform"})
            name, content = package(update["version"], query["platform"])
            major, minor, patch = (int(p) for p in update["version"].split("."))
            return self.reply(200, {"version": update["version"], "version_code": major * 10000 + minor * 100 + patch,
                                    "url": "/downloads/" + name, "size": len(content),
                                    "sha256": hashlib.sha256(content).hexdigest(), "notes": update["notes"]})
        if url.path.startswith("/downloads/"):
            version = data()["update"]["version"]
            for platform in ("windows", "macos", "linux"):
                name, content = package(version, platform)
                if url.path == "/downloads/" + name:
                    return self.reply(200, content, "application/octet-stream")
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        body = self.body()
        if self.host != "portal.example":
            return self.reply(404, {"error": "not found"})
        if self.path == "/api/v1/login":
            account = find_account(body.get("email") or body.get("account") or "")
            if not account or body.get("password") != account["password"]:
                return self.reply(401, {"error": "invalid credentials"})
            token = secrets.token_hex(24)
            tokens[token] = account["email"]
            return self.reply(200, {"token": token, "expires_in": 30 * 86400 if body.get("remember") else 86400,
                                    "remembered": bool(body.get("remember")),
                                    "subscription_url": "https://portal.example/sub/" + token})
        # Routes for tests alone: the README gives users no way to set a plan.
        if self.path == "/stub/subscription":
            account = find_account(body.get("account", ""))
            if not account:
                return self.reply(404, {"error": "unknown account"})
            plans[account["email"]] = body
            return self.reply(200, account_info(account))
        if self.path == "/stub/set":
            overrides.clear()
            overrides.update(body)
            return self.reply(200, overrides)
        self.reply(404, {"error": "not found"})

    def log_message(self, format, *args):
        pass


class Proxy(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        self.close_connection = True
        if host not in HOSTS or port != "443":
            self.send_error(403, "host not served by this stand-in")
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        try:
            Site(CONTEXT.wrap_socket(self.connection, server_side=True), self.client_address, self.server, host)
        except (ssl.SSLError, OSError):
            pass

    def log_message(self, format, *args):
        pass


os.makedirs(STATE, exist_ok=True)
CERT, KEY = os.path.join(STATE, "cert.pem"), os.path.join(STATE, "key.pem")
if not os.path.exists(CERT):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825",
                    "-keyout", KEY, "-out", CERT, "-subj", "/CN=portal.example",
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, capture_output=True)
CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
CONTEXT.load_cert_chain(CERT, KEY)
ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("PORTAL_PORT", "8443"))), Proxy).serve_forever()
