#!/usr/bin/env python3
"""Stand-in for the sign-in service that holds ZentaVia's user accounts, their sessions and their API keys.

It serves, on 127.0.0.1 only, JSON over HTTP and keeps everything in one local JSON file
({"accounts": [...], "sessions": [...], "keys": [...]}), created empty when missing:

    GET    /accounts                      the accounts: [{id, name, email}]
    POST   /accounts {name, email}        creates an account (and its first API key); a bad or taken e-mail is refused
    POST   /sessions {account, device}    signs the account in on a device: the new session
    GET    /sessions?account=ID&current=S that account's sessions; session S is marked seen now
    DELETE /sessions/ID                   revokes a session
    GET    /keys?account=ID               that account's API keys: [{id, name, masked, created}] (never the key itself)
    PATCH  /keys/ID {name}                renames a key
    DELETE /keys/ID                       deletes a key

Errors answer {"error": "..."} with HTTP 400 or 404.

    python3 accounts_server.py PORT DATA.json

Point the program at it with ZENTAVIA_ACCOUNTS_URL=http://127.0.0.1:PORT
"""
import json
import os
import re
import secrets
import sys
from datetime import datetime, timezone
from urllib.parse import parse_qs, urlparse

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from json_server import JsonHandler, serve  # noqa: E402


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


class Handler(JsonHandler):
    def handle_any(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        parts = [p for p in url.path.split("/") if p]
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        path = self.server.data_path
        data = json.load(open(path)) if os.path.exists(path) else {"accounts": [], "sessions": [], "keys": []}
        status, answer = self.route(self.command, parts, query, body, data)
        if status == 200 and self.command != "GET":
            with open(path, "w") as f:
                json.dump(data, f, indent=1)
        self.answer(status, answer)

    def route(self, method, parts, query, body, data):
        kind = parts[0] if parts else ""
        if kind not in ("accounts", "sessions", "keys"):
            return 404, {"error": "Unknown address."}
        items = data[kind]
        if len(parts) == 2:
            item = next((i for i in items if i["id"] == parts[1]), None)
            if item is None:
                return 404, {"error": f"No such {kind[:-1]}."}
            if method == "DELETE":
                items.remove(item)
                return 200, {}
            if method == "PATCH" and body.get("name", "").strip():
                item["name"] = body["name"].strip()
                return 200, self.shown(kind, item)
            return 400, {"error": "Give a name."}
        if method == "GET":
            if kind == "sessions":
                for s in items:
                    if s["account"] == query.get("account") and s["id"] == query.get("current"):
                        s["lastSeen"] = now()
            return 200, [self.shown(kind, i) for i in items if kind == "accounts" or i["account"] == query.get("account")]
        if kind == "accounts":
            name, email = body.get("name", "").strip(), body.get("email", "").strip()
            if not name:
                return 400, {"error": "Enter a name."}
            if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
                return 400, {"error": "Enter a valid email address."}
            if any(a["email"].lower() == email.lower() for a in items):
                return 400, {"error": "An account with this email already exists."}
            account = {"id": "acc-" + secrets.token_hex(4), "name": name, "email": email}
            items.append(account)
            data["keys"].append({"id": "key-" + secrets.token_hex(4), "account": account["id"], "name": "Default key",
                                 "key": "zv_" + secrets.token_hex(16), "created": now()})
            return 200, account
        if kind == "sessions":
            if not any(a["id"] == body.get("account") for a in data["accounts"]):
                return 404, {"error": "No such account."}
            session = {"id": "ses-" + secrets.token_hex(4), "account": body["account"],
                       "device": body.get("device") or "Unknown device", "lastSeen": now()}
            items.append(session)
            return 200, session
        return 400, {"error": "Keys are created with their account."}

    @staticmethod
    def shown(kind, item):
        if kind != "keys":
            return item
        return {"id": item["id"], "name": item["name"], "masked": item["key"][:3] + "…" + item["key"][-4:], "created": item["created"]}

    do_GET = do_POST = do_PATCH = do_DELETE = handle_any


if __name__ == "__main__":
    serve(Handler, "accounts")
