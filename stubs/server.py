#!/usr/bin/env python3
"""Stand-in for the session's server (it commands other machines): answers each POST with the next batch
of a JSON file of batches, a STOP once they run out, and prints each body that it receives. A body that
holds the start answer (type 0) begins the batches again.
Usage: server.py BATCHES.json [PORT, 8080 if not given]"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

batches, queue = json.load(open(sys.argv[1])), []


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        global queue
        body = self.rfile.read(int(self.headers['Content-Length'])).decode()
        print(body, flush=True)
        if any(r.get('type') == 0 for r in json.loads(body).get('responses', [])):
            queue = list(batches)
        out = json.dumps(queue.pop(0) if queue else [{'type': 13, 'id': 0}]).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def log_message(self, *args):
        pass


HTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 8080), Handler).serve_forever()
