#!/usr/bin/env python3
"""Stand-in for the rdrd server, the part of it that rdrjob calls. Jobs are loaded from the JSON
file given as the first argument and kept in memory; each posted session is printed on a line.
Usage: python3 rdrd.py jobs.json [port]   (port 8090 by default, as httprdrd in rdrjob's App.config)"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

with open(sys.argv[1]) as f:
    jobs = {job["id"]: job for job in json.load(f)}
sessions = []


def merge(job, vms):
    """Each VM of the body goes into the job's VM with the same instance_id."""
    for vm in vms or []:
        for mine in job.get("vms") or []:
            if mine["instance_id"] == vm["instance_id"]:
                mine.update(vm)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body=None):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or "null")
        data = b""
        size = int(self.rfile.readline().split(b";")[0], 16)
        while size:
            data += self.rfile.read(size)
            self.rfile.readline()
            size = int(self.rfile.readline().split(b";")[0], 16)
        self.rfile.readline()
        return json.loads(data or "null")

    def do_GET(self):
        parts = urlparse(self.path).path.strip("/").split("/")
        if parts[:2] == ["api", "jobs"] and len(parts) == 3 and parts[2].isdigit() and int(parts[2]) in jobs:
            self.answer(200, jobs[int(parts[2])])
        else:
            self.answer(404)

    def do_PUT(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        body = self.body()
        if url.path == "/api/jobs/status" and int(query["jobid"][0]) in jobs:
            job = jobs[int(query["jobid"][0])]
            job["status"] = query["status"][0]
            merge(job, body)
        elif url.path == "/api/jobs/updatecompliance" and body["id"] in jobs:
            merge(jobs[body["id"]], body.get("vms"))
        else:
            return self.answer(404)
        self.answer(200)

    def do_POST(self):
        if urlparse(self.path).path != "/api/sessions":
            return self.answer(404)
        session = self.body()
        sessions.append(session)
        session["id"] = len(sessions)
        print("session " + json.dumps(session), flush=True)
        self.answer(200, session)


ThreadingHTTPServer(("localhost", int(sys.argv[2]) if len(sys.argv) > 2 else 8090), Handler).serve_forever()
