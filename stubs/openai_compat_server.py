#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible inference server (vLLM, ExLlamaV2/TabbyAPI, TensorRT-LLM,
Ipiya AI) that the remote engines talk to. It has no model: each reply is the content of the last
message of the request, streamed word by word as SSE chunks, then `data: [DONE]`.
Usage: python3 stubs/openai_compat_server.py PORT   (listens on 127.0.0.1; port 0 picks a
free one; the address is printed once it listens)"""
import json, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1])
MODEL = "echo"


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.rstrip("/") != "/v1/models":
            return self.send_json(404, {"error": {"message": "not found"}})
        self.send_json(200, {"object": "list", "data": [{"id": MODEL, "object": "model", "owned_by": "stub"}]})

    def do_POST(self):
        if self.path.rstrip("/") != "/v1/chat/completions":
            return self.send_json(404, {"error": {"message": "not found"}})
        request = json.loads(self.body() or b"{}")
        text = request["messages"][-1].get("content") or ""
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.end_headers()
        # Each word keeps the whitespace after it, so the chunks join back into the exact text.
        for word in re.findall(r"\S+\s*|\s+", text):
            self.event({"id": "chatcmpl-stub", "object": "chat.completion.chunk", "model": request.get("model", MODEL),
                        "choices": [{"index": 0, "delta": {"content": word}, "finish_reason": None}]})
        self.event({"id": "chatcmpl-stub", "object": "chat.completion.chunk", "model": request.get("model", MODEL),
                    "choices": [{"index": 0, "delta": {}, "finish_reason": "stop"}]})
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def event(self, body):
        self.wfile.write(b"data: " + json.dumps(body).encode() + b"\n\n")
        self.wfile.flush()

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print(f"OpenAI-compatible stand-in on http://127.0.0.1:{server.server_port}", flush=True)
server.serve_forever()
