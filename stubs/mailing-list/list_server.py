#!/usr/bin/env python3
"""Stand-in for the mailing list that sends ZentaVia's product-update e-mails.

It serves, on 127.0.0.1 only, POST /subscribe {"email": "..."}: a valid address is recorded in a local JSON file
with a confirmation token and the state "pending" (the real list would e-mail the confirmation link), and the answer
is {"status": "pending", "message": "..."}; an address already confirmed-or-pending answers its state again; a bad
address is refused with HTTP 400 {"error": "..."}.

    python3 list_server.py PORT SUBSCRIBERS.json

Point the program at it with ZENTAVIA_MAILING_LIST_URL=http://127.0.0.1:PORT
"""
import json
import os
import re
import secrets
import sys

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from json_server import JsonHandler, serve  # noqa: E402


class Handler(JsonHandler):
    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        email = str(body.get("email", "")).strip().lower()
        if self.path != "/subscribe":
            return self.answer(404, {"error": "Unknown address."})
        if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
            return self.answer(400, {"error": f"'{email}' is not an email address."})
        path = self.server.data_path
        subscribers = json.load(open(path)) if os.path.exists(path) else {}
        entry = subscribers.setdefault(email, {"status": "pending", "token": secrets.token_hex(8)})
        with open(path, "w") as f:
            json.dump(subscribers, f, indent=1)
        self.answer(200, {"status": entry["status"], "message": f"A confirmation link was sent to {email}."})


if __name__ == "__main__":
    serve(Handler, "mailing list")
