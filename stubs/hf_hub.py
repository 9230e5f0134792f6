#!/usr/bin/env python3
"""Stand-in for the Hugging Face Hub (huggingface.co), as HuggingFaceClient calls it.

Serves ROOT, one sub-folder per owner/name repository, on 127.0.0.1:PORT (0 picks a free port;
the address is printed once it listens):
  GET /api/models?search=Q&filter=F&limit=N   repositories whose id contains Q (any case) and,
                                              with F, that hold a file ending in .F (their tags)
  GET /api/models/OWNER/NAME/tree/main[/DIR]  one folder's entries: type, path, size
  GET /OWNER/NAME/resolve/main/FILE           the file; "Range: bytes=N-" gives 206, or 416 past the end
Anything else is 404.  Usage: python3 stubs/hf_hub.py ROOT PORT
"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ROOT = os.path.realpath(sys.argv[1])


def local(*parts):
    """The path under ROOT."""
    return os.path.join(ROOT, *parts)


def repos():
    for owner in sorted(os.listdir(ROOT)):
        if os.path.isdir(os.path.join(ROOT, owner)):
            for name in sorted(os.listdir(os.path.join(ROOT, owner))):
                if os.path.isdir(os.path.join(ROOT, owner, name)):
                    yield f"{owner}/{name}"


def tags(repo):
    return sorted({os.path.splitext(f)[1][1:].lower()
                   for _, _, files in os.walk(local(repo)) for f in files if '.' in f})


class Hub(BaseHTTPRequestHandler):
    def send_json(self, value):
        body = json.dumps(value).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.split('/') if p]
        if parts == ['api', 'models']:
            q = {k: v[0] for k, v in parse_qs(url.query).items()}
            found = [{'id': r, 'modelId': r, 'tags': tags(r)} for r in repos()
                     if q.get('search', '').lower() in r.lower()
                     and ('filter' not in q or q['filter'].lower() in tags(r))]
            return self.send_json(found[:int(q.get('limit', 1000))])
        if len(parts) >= 6 and parts[:2] == ['api', 'models'] and parts[4:6] == ['tree', 'main']:
            repo, sub = parts[2:4], parts[6:]
            folder = local(*repo, *sub)
            if os.path.isdir(folder):
                return self.send_json([
                    {'type': 'directory' if os.path.isdir(os.path.join(folder, n)) else 'file',
                     'path': '/'.join(sub + [n]),
                     'size': 0 if os.path.isdir(os.path.join(folder, n)) else os.path.getsize(os.path.join(folder, n))}
                    for n in sorted(os.listdir(folder))])
        if len(parts) >= 5 and parts[2:4] == ['resolve', 'main']:
            path = local(*parts[:2], *parts[4:])
            if os.path.isfile(path):
                return self.send_file(path)
        self.send_error(404, 'Entry not found')

    def send_file(self, path):
        size = os.path.getsize(path)
        start, end = 0, size - 1
        ask = self.headers.get('Range', '')
        if ask.startswith('bytes='):
            first, _, last = ask[6:].partition('-')
            start, end = int(first), min(int(last), size - 1) if last else size - 1
            if start >= size:
                self.send_response(416)
                self.send_header('Content-Range', f'bytes */{size}')
                self.send_header('Content-Length', '0')
                return self.end_headers()
            self.send_response(206)
            self.send_header('Content-Range', f'bytes {start}-{end}/{size}')
        else:
            self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Accept-Ranges', 'bytes')
        self.send_header('Content-Length', str(end - start + 1))
        self.end_headers()
        with open(path, 'rb') as f:
            f.seek(start)
            left = end - start + 1
            while left > 0 and (chunk := f.read(min(left, 65536))):
                self.wfile.write(chunk)
                left -= len(chunk)


server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Hub)
print(f'Hugging Face stand-in serving {ROOT} on http://127.0.0.1:{server.server_port}', flush=True)
server.serve_forever()
