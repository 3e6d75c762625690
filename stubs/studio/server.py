#!/usr/bin/env python3
# Stand-in for the Studio web service (https://studio.obvilia.example), which cannot be had here.
# It follows shared/studio-api.md from the files in data/: catalog pages, product feed, posters and
# packages built from scene files; device sign-in is approved by opening the verification page.
# It answers unpaid: accounts own nothing and hold no entitlement until a test's POST /test/grant.
import base64, hashlib, json, os, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SITE = "https://studio.obvilia.example"
HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
PAGE_SIZE = 3
INTERVAL, EXPIRES = 1, 300
lock = threading.Lock()
pairings = {}   # device_code -> {"user_code", "expires", "token"}
accounts = {}   # token -> {"wallpapers": [slug], "entitlements": [Ownership]}
playbacks = {}  # code -> (slug, token)


def load(name):
    with open(os.path.join(DATA, name), encoding="utf-8") as f:
        return json.load(f)


def listed(work):
    return {k: work.get(k) for k in ("creator", "slug", "title", "url", "poster", "credits", "free")}


def package(work):
    path = os.path.join(DATA, "scenes", work["scene"])
    with open(path, "rb") as f:
        scene = f.read()
    digest = hashlib.sha256(scene).hexdigest()
    return {"format": "ixlevel", "version": 1, "id": work["slug"], "edition": "runtime",
            "revision": digest[:12], "title": work["title"], "creator": work["creator"],
            "rights": work["rights"], "source": work.get("source"),
            "scene": {"mime": "video/mp4" if path.endswith(".mp4") else "text/html", "encoding": "base64",
                      "bytes": len(scene), "sha256": digest, "data": base64.b64encode(scene).decode()}}


class Studio(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, status, body=b"", kind="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        if body:
            self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        size = int(self.headers.get("Content-Length") or 0)
        return {k: v[0] for k, v in parse_qs(self.rfile.read(size).decode()).items()}

    def account(self):
        header = self.headers.get("Authorization", "")
        token = header[7:] if header.startswith("Bearer ") else None
        return token, accounts.get(token)

    def do_GET(self):
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        works = load("wallpapers.json")
        with lock:
            if url.path == "/api/wallpapers":
                page = int(query.get("page", "1"))
                rows = works[(page - 1) * PAGE_SIZE:page * PAGE_SIZE]
                more = page * PAGE_SIZE < len(works)
                return self.send(200, {"wallpapers": [listed(w) for w in rows], "next": page + 1 if more else None})
            if url.path == "/api/products":
                return self.send(200, load("products.json"))
            if url.path == "/api/me":
                token, account = self.account()
                if account is None:
                    return self.send(401, {"error": "invalid_token"})
                return self.send(200, {"user": load("account.json"), "balance": 0, "wallet_url": "/credits",
                                       "wallpapers": [listed(w) for w in works if w["slug"] in account["wallpapers"]],
                                       "entitlements": account["entitlements"]})
            if url.path == "/device":
                code = query.get("user_code")
                for pairing in pairings.values():
                    if pairing["user_code"] == code and pairing["expires"] > time.time():
                        if pairing["token"] is None:
                            pairing["token"] = secrets.token_urlsafe(24)
                            accounts[pairing["token"]] = {"wallpapers": [], "entitlements": []}
                        return self.send(200, ("Code %s confirmed." % code).encode(), "text/html; charset=utf-8")
                return self.send(404, {"error": "unknown_code"})
            if parts[0] == "posters" and len(parts) == 2 and parts[1] in os.listdir(os.path.join(DATA, "posters")):
                with open(os.path.join(DATA, "posters", parts[1]), "rb") as f:
                    return self.send(200, f.read(), "image/png")
            work = None
            if len(parts) == 5 and parts[:2] == ["wallpapers", "community"] and parts[3:] == ["live", "package"]:
                work = next((w for w in works if w["slug"] == parts[2] and w["free"]), None)
            if len(parts) == 4 and parts[:2] == ["wallpapers", "display"] and parts[3] == "package":
                slug, token = playbacks.get(parts[2], (None, None))
                work = next((w for w in works if w["slug"] == slug and token in accounts), None)
            if work is not None:
                return self.send(200, package(work), "application/vnd.obvilia.wallpaper+json")
        self.send(404, {"error": "not_found"})

    def do_POST(self):
        parts = urlsplit(self.path).path.strip("/").split("/")
        form = self.form()
        works = load("wallpapers.json")
        with lock:
            if self.path == "/api/device/code":
                device, user = secrets.token_urlsafe(24), secrets.token_hex(4).upper()
                pairings[device] = {"user_code": user, "expires": time.time() + EXPIRES, "token": None}
                return self.send(200, {"device_code": device, "user_code": user, "interval": INTERVAL, "expires_in": EXPIRES,
                                       "verification_uri": SITE + "/device?user_code=" + user})
            if self.path == "/api/device/token":
                pairing = pairings.get(form.get("device_code"))
                if pairing is None or pairing["expires"] <= time.time():
                    return self.send(400, {"error": "expired_token"})
                if pairing["token"] is None:
                    return self.send(400, {"error": "authorization_pending"})
                return self.send(200, {"access_token": pairing["token"]})
            token, account = self.account()
            if account is None:
                return self.send(401, {"error": "invalid_token"})
            if self.path == "/api/device/revoke":
                del accounts[token]
                return self.send(204)
            if self.path == "/test/grant":
                if form.get("kind") == "wallpaper":
                    account["wallpapers"].append(form.get("slug"))
                else:
                    account["entitlements"].append({"kind": form.get("kind"), "slug": form.get("slug"), "edition": "full", "active": True})
                return self.send(204)
            if len(parts) == 4 and parts[:2] == ["api", "wallpapers"] and parts[3] == "playback":
                work = next((w for w in works if w["slug"] == parts[2]), None)
                if work is None or not (work["free"] or work["slug"] in account["wallpapers"]):
                    return self.send(403, {"error": "not_owned"})
                code = secrets.token_urlsafe(16)
                playbacks[code] = (work["slug"], token)
                return self.send(200, {"url": SITE + "/wallpapers/display/" + code})
        self.send(404, {"error": "not_found"})


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 443), Studio)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
