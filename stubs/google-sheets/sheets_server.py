#!/usr/bin/env python3
"""Stand-in for the Google Sheets service the program exports charts and tables to.

POST /spreadsheets with JSON {"title": ..., "rows": [[...], ...]} writes the sheet as <title>-<n>.csv into the
drive folder (standing for the user's Google Drive) and answers {"spreadsheetId": ..., "spreadsheetUrl": ...},
the address being the file's file:// URL.

    python3 stubs/google-sheets/sheets_server.py PORT DRIVE_FOLDER
    ZENTAVIA_GOOGLE_SHEETS_URL=http://127.0.0.1:PORT
"""
import csv, json, os, re, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, drive = int(sys.argv[1]), os.path.abspath(sys.argv[2])
os.makedirs(drive, exist_ok=True)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.rstrip("/") != "/spreadsheets":
            return self.send_error(404)
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        rows, title = body.get("rows"), str(body.get("title") or "Untitled")
        if not isinstance(rows, list):
            return self.send_error(400, "rows missing")
        name = re.sub(r"[^\w -]", "", title).strip() or "Untitled"
        n = len([f for f in os.listdir(drive) if f.startswith(name + "-")]) + 1
        path = os.path.join(drive, f"{name}-{n}.csv")
        with open(path, "w", newline="") as f:
            csv.writer(f).writerows(rows)
        answer = json.dumps({"spreadsheetId": f"{name}-{n}", "spreadsheetUrl": "file://" + path}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


server = HTTPServer(("127.0.0.1", port), Handler)
print(f"sheets stand-in on 127.0.0.1:{port}, drive {drive}", flush=True)
server.serve_forever()
