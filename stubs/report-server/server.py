#!/usr/bin/env python3
# Stand-in for the assistant's report backend (the real one cannot be had here).
# Listens on 127.0.0.1 only. POST <any prefix>/reports stores the JSON body as
# <reports dir>/<report id>.json and answers {"ok":true,"report_id":..,"text":null,"error":null};
# GET <any prefix>/health answers {"ok":true}. Python 3 standard library only.
import argparse
import datetime
import json
import os
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def make_handler(reports_dir):
    class Handler(BaseHTTPRequestHandler):
        def _reply(self, code, payload):
            data = json.dumps(payload).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path.rstrip("/").endswith("/health"):
                self._reply(200, {"ok": True, "report_id": None, "text": None, "error": None})
            else:
                self._reply(404, {"ok": False, "report_id": None, "text": None, "error": "not found"})

        def do_POST(self):
            if not self.path.rstrip("/").endswith("/reports"):
                self._reply(404, {"ok": False, "report_id": None, "text": None, "error": "not found"})
                return
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length > 0 else b""
            try:
                body = json.loads(raw.decode("utf-8-sig"))
                if not isinstance(body, dict):
                    raise ValueError("body is not a JSON object")
            except Exception as ex:
                self._reply(400, {"ok": False, "report_id": None, "text": None, "error": "invalid report: %s" % ex})
                return
            now = datetime.datetime.utcnow()
            report_id = "RPT-%s-%s" % (now.strftime("%Y%m%d-%H%M%S"), uuid.uuid4().hex[:6].upper())
            record = {"report_id": report_id, "received_utc": now.strftime("%Y-%m-%dT%H:%M:%SZ"), "report": body}
            with open(os.path.join(reports_dir, report_id + ".json"), "w", encoding="utf-8") as f:
                json.dump(record, f, indent=2)
            self._reply(200, {"ok": True, "report_id": report_id, "text": None, "error": None})

        def log_message(self, fmt, *args):
            print("%s %s" % (self.log_date_time_string(), fmt % args), flush=True)

    return Handler


def main():
    ap = argparse.ArgumentParser(description="Local stand-in report server")
    ap.add_argument("--port", type=int, default=8787)
    ap.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "reports"))
    args = ap.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(args.dir))
    print("report server on http://127.0.0.1:%d, storing in %s" % (args.port, args.dir), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
