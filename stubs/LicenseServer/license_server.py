#!/usr/bin/env python3
"""Stand-in for MailNavigator's licence server (the vendor's web app, not available here).

Answers HttpLicenseServerClient's GET ?action=check&installId=…&deviceId=…&appVersion=…&received=…&sent=…
with the JSON LicenseServerStatus reads. It never answers "licensed": "blocked" for a device that its
state file lists under "blockedDevices", "trial" otherwise. The first time it sees an installId it
records the time in its state file and returns it as trialStartedAt from then on. The update fields
(latestVersion, minSupportedVersion, downloadUrl, downloadSha256) come from its settings file. Both
files are read again for every request, so they can be edited while it runs.

    python3 stubs/LicenseServer/license_server.py --port 8771 --state /tmp/licence-state.json \
        --settings stubs/LicenseServer/settings.json
    export MAILNAVIGATOR_LICENSE_URL=http://127.0.0.1:8771/check
"""
import argparse, datetime, json, os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

UPDATE_FIELDS = ("latestVersion", "minSupportedVersion", "downloadUrl", "downloadSha256")


def load(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = {k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()}
        install_id, device_id = query.get("installId", ""), query.get("deviceId", "")
        if query.get("action") != "check" or not install_id:
            return self.reply(400, {"status": "error", "message": "expected action=check with an installId"})

        state = load(self.server.state_path, {})
        installs = state.setdefault("installs", {})
        if install_id not in installs:
            installs[install_id] = datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds")
            with open(self.server.state_path, "w", encoding="utf-8") as f:
                json.dump(state, f, indent=2)

        blocked = device_id in state.get("blockedDevices", [])
        body = {"status": "blocked" if blocked else "trial", "blocked": blocked, "trialStartedAt": installs[install_id]}
        settings = load(self.server.settings_path, {})
        body.update({k: settings[k] for k in UPDATE_FIELDS if settings.get(k)})
        print(f"check installId={install_id} deviceId={device_id} received={query.get('received')} sent={query.get('sent')} -> {body['status']}", flush=True)
        self.reply(200, body)

    def reply(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8771)
    parser.add_argument("--state", default="licence-state.json", help="installs seen and blocked devices")
    parser.add_argument("--settings", default=os.path.join(os.path.dirname(__file__), "settings.json"), help="update fields")
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.state_path, server.settings_path = args.state, args.settings
    print(f"licence server stand-in on http://127.0.0.1:{args.port}/check", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
