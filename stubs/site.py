#!/usr/bin/env python3
"""Stand-in for the provider's site (/api/ping, /api/update, /sub/TOKEN, /sub/TOKEN/info), which is
also the update server, and for the three geo services (ipwho.is, api.country.is, ipapi.co), so that
OVPN Client can be tried and tested on this machine. It is not the real site.

    python3 stubs/site.py PORT DATA

DATA holds subs/TOKEN.json (name, expire in epoch ms with 0 = never, used, limit, mirrors, blocked)
with subs/TOKEN.ovpn, update.json (per platform: latest, url, force, notes) and geo.txt
(CIDR,code,country,city); check-ins are added to DATA/pings.log. A second instance on another port
over the same DATA stands for a mirror.
"""
import ipaddress
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT, DATA = int(sys.argv[1]), sys.argv[2]


def load(*name):
    with open(os.path.join(DATA, *name), encoding="utf-8") as f:
        return f.read()


def version(v):
    """"v1.4.3-beta" -> [1, 4, 3, 0]: the leading digits of up to four parts."""
    parts = []
    for p in (v or "").strip().lstrip("vV").split(".")[:4]:
        digits = ""
        for ch in p:
            if not ch.isdigit():
                break
            digits += ch
        parts.append(int(digits or 0))
    return parts + [0] * (4 - len(parts))


def locate(ip):
    """The geo.txt row whose range holds ip, or None."""
    try:
        addr = ipaddress.ip_address(ip)
    except ValueError:
        return None
    for line in load("geo.txt").splitlines():
        if line.strip() and not line.startswith("#"):
            net, code, name, city = [x.strip() for x in line.split(",")]
            if addr in ipaddress.ip_network(net):
                return {"code": code, "name": name, "city": city}
    return None


class Site(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="application/json", headers=()):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def text(self, code, msg):
        self.reply(code, "# " + msg + "\n", "text/plain; charset=utf-8")

    def record(self):
        h = self.headers
        with open(os.path.join(DATA, "pings.log"), "a", encoding="utf-8") as f:
            f.write("%s %s %s device=%s platform=%s version=%s\n" % (
                time.strftime("%Y-%m-%d %H:%M:%S"), self.command, urlparse(self.path).path,
                h.get("X-OVPN-Device", ""), h.get("X-OVPN-Platform", ""), h.get("X-OVPN-Version", "")))

    def do_POST(self):
        if urlparse(self.path).path != "/api/ping":
            return self.text(404, "not found")
        self.record()
        self.send_response(204)
        self.end_headers()

    def do_GET(self):
        u = urlparse(self.path)
        parts = [p for p in u.path.split("/") if p]
        if len(parts) in (2, 3) and parts[0] == "sub" and parts[2:] in ([], ["info"]):
            return self.sub(parts[1], len(parts) == 3)
        if parts == ["api", "update"]:
            return self.update(parse_qs(u.query))
        if parts and parts[0] in ("ipwho", "countryis", "ipapi"):
            return self.geo(parts[0], parts[1:])
        self.text(404, "not found")

    def sub(self, token, info):
        self.record()
        if not os.path.exists(os.path.join(DATA, "subs", token + ".json")):
            return self.reply(200, json.dumps({"ok": False})) if info else self.text(404, "unknown subscription")
        s = json.loads(load("subs", token + ".json"))
        expire = s.get("expire", 0)
        if info:
            return self.reply(200, json.dumps({"ok": True, "name": s["name"], "expire": expire, "used": s.get("used", 0),
                                               "limit": s.get("limit", 0), "mirrors": s.get("mirrors", [])}))
        if s.get("blocked"):
            return self.text(403, "subscription blocked")
        if 0 < expire < time.time() * 1000:
            return self.text(403, "subscription expired")
        self.reply(200, load("subs", token + ".ovpn"), "application/x-openvpn-profile",
                   [("Content-Disposition", 'attachment; filename="%s.ovpn"' % s["name"])])

    def update(self, q):
        u = json.loads(load("update.json")).get(q.get("platform", [""])[0])
        if not u:
            return self.reply(200, json.dumps({"update": False}))
        self.reply(200, json.dumps({"update": version(u["latest"]) > version(q.get("v", ["0"])[0]),
                                    "latest": u["latest"], "url": u["url"], "force": u.get("force", False),
                                    "notes": u.get("notes", {})}))

    def geo(self, kind, rest):
        # /ipwho/IP, /countryis/IP, /ipapi/IP/json/; no IP means the caller's own address.
        ip = rest[0] if rest and rest[0] != "json" else self.client_address[0]
        g = locate(ip)
        if kind == "ipwho":
            if not g:
                return self.reply(200, json.dumps({"success": False, "message": "unknown address"}))
            return self.reply(200, json.dumps({"success": True, "ip": ip, "country": g["name"],
                                               "country_code": g["code"], "city": g["city"]}))
        if not g:
            return self.reply(404, json.dumps({"error": True, "reason": "unknown address"}))
        if kind == "countryis":
            return self.reply(200, json.dumps({"ip": ip, "country": g["code"]}))
        self.reply(200, json.dumps({"ip": ip, "country_code": g["code"], "country_name": g["name"], "city": g["city"]}))


ThreadingHTTPServer(("127.0.0.1", PORT), Site).serve_forever()
