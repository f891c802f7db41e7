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
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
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

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.data_path = sys.argv[2]
    print(f"mailing list on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
