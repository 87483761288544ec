#!/usr/bin/env python3
"""Stand-in for the vendor's update server.

python3 stubs/webservice.py PORT FOLDER serves the files under FOLDER at /files/... and takes
POST /IMKeyDeliverySuccess: the received fields go as one line to FOLDER/deliveries.log and are printed,
and the answer is true. A missing field, or a Message over 4000 characters, gets HTTP 400 with the reason.
"""
import functools
import http.server
import os
import sys
import urllib.parse

FIELDS = ("NatCode", "ClinSysID", "InstallerVersion", "Message", "Result")


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if not self.path.startswith("/files/"):
            return self.send_error(404)
        self.path = self.path[len("/files"):]
        super().do_GET()

    def do_POST(self):
        if self.path != "/IMKeyDeliverySuccess":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        fields = urllib.parse.parse_qs(body, keep_blank_values=True)
        missing = [name for name in FIELDS if name not in fields]
        if missing:
            return self.answer(400, "missing field: " + ", ".join(missing))
        if len(fields["Message"][0]) > 4000:
            return self.answer(400, "Message is over 4000 characters")
        line = "\t".join(name + "=" + fields[name][0] for name in FIELDS)
        with open(os.path.join(self.directory, "deliveries.log"), "a", encoding="utf-8") as log:
            log.write(line + "\n")
        print(line, flush=True)
        self.answer(200, "true")

    def answer(self, status, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder)).serve_forever()
