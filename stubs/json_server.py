"""Shared by the stand-in servers here: a JSON answer, and serving a handler on 127.0.0.1 with the command line
PORT DATA_FILE (the handler finds the data file as self.server.data_path)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class JsonHandler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def serve(handler, name):
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler)
    server.data_path = sys.argv[2]
    print(f"{name} on http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
