#!/usr/bin/env python3
"""Stand-in for MailNavigator's telemetry collector (the vendor's endpoint, not available here).

Accepts HttpTelemetrySink's POSTs (a JSON array of events) and appends each batch to a file as
one JSON line; answers 204, or 400 for a body that is not a JSON array.

    python3 stubs/TelemetryCollector/telemetry_collector.py --port 8772 --out /tmp/telemetry.jsonl
    export MAILNAVIGATOR_TELEMETRY_URL=http://127.0.0.1:8772/events
"""
import argparse, json
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            batch = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            batch = None
        if not isinstance(batch, list):
            self.send_response(400)
            self.end_headers()
            return
        with open(self.server.out_path, "a", encoding="utf-8") as f:
            f.write(json.dumps(batch) + "\n")
        print(f"batch of {len(batch)}: {', '.join(e.get('kind', '?') for e in batch)}", flush=True)
        self.send_response(204)
        self.end_headers()

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8772)
    parser.add_argument("--out", default="telemetry.jsonl")
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.out_path = args.out
    print(f"telemetry collector stand-in on http://127.0.0.1:{args.port}/events", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
