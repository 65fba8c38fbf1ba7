#!/usr/bin/env python3
"""Stand-in for the shop's cloud, which can't be reached from here: a small working replacement
for its realtime JSON-tree database (REST calls on /<path>.json?auth=<id token> and event streams)
and its email/password sign-in service (/auth/signIn, /auth/token). The tree lives in memory,
seeded from a JSON file if one is given; tokens are signed, so they outlive a restart with the
same accounts.

  python3 stubs/cloud.py [--port 9400] [--ttl SECONDS] [--seed tree.json] EMAIL:PASSWORD:UID ...
"""
import argparse, hashlib, hmac, itertools, json, queue, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=9400)
ap.add_argument("--ttl", type=int, default=3600, help="id token lifetime in seconds")
ap.add_argument("--seed", help="JSON file with the tree to start from")
ap.add_argument("accounts", nargs="+", help="EMAIL:PASSWORD:UID")
args = ap.parse_args()
ACCOUNTS = {e: (p, u) for e, p, u in (a.split(":", 2) for a in args.accounts)}
KEY = hashlib.sha256(" ".join(args.accounts).encode()).digest()
tree = json.load(open(args.seed)) if args.seed else {}
lock = threading.Lock()
streams = []  # (path parts, queue of events)
seq = itertools.count()


def now():
    return int(time.time() * 1000)


def sign(body):
    return body + "." + hmac.new(KEY, body.encode(), "sha256").hexdigest()[:32]


def check(tok):
    """(uid, kind) of a token this service signed, kind being "r" or the id token's expiry."""
    body = tok.rpartition(".")[0]
    if not body or not hmac.compare_digest(sign(body), tok):
        return None
    uid, _, kind = body.rpartition(".")
    return uid, kind


def tokens(uid):
    return sign(f"{uid}.{now() + args.ttl * 1000}"), sign(f"{uid}.r")


def parts(path):
    return [p for p in path.strip("/").split("/") if p]


def resolve(v, t):
    """The value as stored: timestamps filled in, nulls and empty objects dropped."""
    if isinstance(v, dict):
        if v == {".sv": "timestamp"}:
            return t
        v = {k: r for k, r in ((k, resolve(x, t)) for k, x in v.items()) if r is not None}
        return v or None
    if isinstance(v, list):
        return [resolve(x, t) for x in v]
    return v


def get(ps):
    node = tree
    for p in ps:
        if not isinstance(node, dict) or p not in node:
            return None
        node = node[p]
    return node


def put(ps, value):
    """Sets (None: deletes) the value at ps, dropping parents left empty."""
    global tree
    if not ps:
        tree = value if isinstance(value, dict) else {}
        return
    node, chain = tree, []
    for p in ps[:-1]:
        if not isinstance(node.get(p), dict):
            if value is None:
                return
            node[p] = {}
        chain.append((node, p))
        node = node[p]
    if value is None:
        node.pop(ps[-1], None)
    else:
        node[ps[-1]] = value
    for parent, p in reversed(chain):
        if not parent[p]:
            del parent[p]


def notify(ps, kind, data):
    for sp, q in streams:
        if ps[:len(sp)] == sp:  # written at or below the streamed path
            q.put((kind, "/" + "/".join(ps[len(sp):]), data))
        elif sp[:len(ps)] == ps:  # written above it: the streamed value anew
            q.put(("put", "/", get(sp)))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def reply(self, code, obj):
        b = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(b)
        self.close_connection = True

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode() if n else ""

    def do_POST(self):
        path = urlsplit(self.path).path
        if path == "/auth/signIn":
            d = json.loads(self.body() or "{}")
            acc = ACCOUNTS.get(d.get("email"))
            if not acc or acc[0] != d.get("password"):
                return self.reply(400, {"error": {"message": "INVALID_LOGIN_CREDENTIALS"}})
            idt, rt = tokens(acc[1])
            return self.reply(200, {"localId": acc[1], "email": d["email"], "idToken": idt, "refreshToken": rt, "expiresIn": str(args.ttl)})
        if path == "/auth/token":
            q = parse_qs(self.body())
            c = check(q.get("refresh_token", [""])[0])
            if q.get("grant_type") != ["refresh_token"] or not c or c[1] != "r":
                return self.reply(400, {"error": {"message": "INVALID_REFRESH_TOKEN"}})
            idt, rt = tokens(c[0])
            return self.reply(200, {"user_id": c[0], "id_token": idt, "refresh_token": rt, "expires_in": str(args.ttl)})
        self.db("POST")

    def do_GET(self):
        self.db("GET")

    def do_PUT(self):
        self.db("PUT")

    def do_PATCH(self):
        self.db("PATCH")

    def do_DELETE(self):
        self.db("DELETE")

    def db(self, method):
        u = urlsplit(self.path)
        if not u.path.endswith(".json"):
            return self.reply(404, {"error": "Not found"})
        ps = parts(u.path[:-5])
        c = check(parse_qs(u.query).get("auth", [""])[0])
        if not c or c[1] == "r" or int(c[1]) < now():
            return self.reply(401, {"error": "Auth token is missing, unknown or expired"})
        if len(ps) >= 2 and ps[0] in ("shops", "registry") and ps[1] != c[0]:
            return self.reply(403, {"error": "Permission denied"})
        if method == "GET" and "text/event-stream" in self.headers.get("Accept", ""):
            return self.stream(ps)
        try:
            data = json.loads(self.body() or "null")
        except ValueError:
            return self.reply(400, {"error": "Invalid data"})
        if method == "PATCH" and not isinstance(data, dict):
            return self.reply(400, {"error": "PATCH takes an object"})
        with lock:
            t = now()
            if method == "GET":
                out = get(ps)
            elif method in ("PUT", "DELETE"):
                out = resolve(data, t)
                put(ps, out)
                notify(ps, "put", out)
            elif method == "PATCH":
                out = {k: resolve(v, t) for k, v in data.items()}
                for k, v in out.items():
                    put(ps + parts(k), v)
                notify(ps, "patch", out)
            else:
                key = f"-{t:013d}{next(seq) % 10000:04d}"
                out = {"name": key}
                put(ps + [key], resolve(data, t))
                notify(ps + [key], "put", get(ps + [key]))
        self.reply(200, out)

    def stream(self, ps):
        q = queue.Queue()
        with lock:
            streams.append((ps, q))
            first = get(ps)
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True
        try:
            self.event("put", {"path": "/", "data": first})
            while True:
                try:
                    kind, path, data = q.get(timeout=15)
                    self.event(kind, {"path": path, "data": data})
                except queue.Empty:
                    self.event("keep-alive", None)
        except OSError:
            pass
        finally:
            with lock:
                streams.remove((ps, q))

    def event(self, kind, data):
        self.wfile.write(f"event: {kind}\ndata: {json.dumps(data)}\n\n".encode())
        self.wfile.flush()


ThreadingHTTPServer.daemon_threads = True
ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
