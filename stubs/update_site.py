#!/usr/bin/env python3
"""Stand-in for the program's update site (Updater.Base, set with ZC_UPDATE_BASE).

Serves the files of a folder (default: update-site/ beside this script): version.json
(version, url, notes) and the installer it names. POST /feedback takes the feedback that
FeedbackDialog sends and appends it, one JSON line each, to feedback.log in that folder.

    python3 stubs/update_site.py [port] [folder]      # default port 8765, loopback only
"""
import http.server
import json
import os
import sys

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
ROOT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "update-site"))


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=ROOT, **kwargs)

    def do_POST(self):
        if self.path.split("?")[0] != "/feedback":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            item = json.loads(body.decode("utf-8"))
        except ValueError:
            item = None
        if not isinstance(item, dict) or not str(item.get("message", "")).strip():
            self.send_error(400, "message required")
            return
        with open(os.path.join(ROOT, "feedback.log"), "a", encoding="utf-8") as f:
            f.write(json.dumps(item, ensure_ascii=False) + "\n")
        out = b'{"ok":true}'
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)


if __name__ == "__main__":
    print(f"update site on http://127.0.0.1:{PORT} serving {ROOT}", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
