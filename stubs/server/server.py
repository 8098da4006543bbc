#!/usr/bin/env python3
"""替身（stand-in）：课堂平台的 HTTP 服务，只在 127.0.0.1 上，给 QualaRix 用。

python3 server.py [--port 8090] [--data data.json] [--out DIR]
  GET  /winform_online_config.ini           在线配置文件（本目录的 winform_online_config.ini，地址换成本服务的端口）
  GET  /api/current_class?apmac=…           data.json 里这个 apmac 的课
  GET  /api/banzi_list?token=…              data.json 里这个 token 的课的手写板
  POST /api/banzi_stat                      记下手写板状态 {mac, state, token}
  POST /api/upload_img                      multipart 的 file 存到 DIR/uploads/，回图片地址
  POST /api/submit_answer                   记下答案，msg 里回这个学生这道题的第几次提交
收到的都追加到 DIR/records.jsonl（一行一个 JSON）。
"""
import argparse
import email.parser
import email.policy
import json
import os
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body, ctype="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def record(self, route, body):
        with open(os.path.join(self.server.out, "records.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps({"route": route, "time": time.time(), "body": body}, ensure_ascii=False) + "\n")

    def lesson(self, key, value):
        return next((l for l in self.server.data["lessons"] if l.get(key) == value), None)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/winform_online_config.ini":
            with open(os.path.join(HERE, "winform_online_config.ini"), encoding="utf-8") as f:
                text = f.read().replace("127.0.0.1:8090", "127.0.0.1:%d" % self.server.server_port)
            return self.reply(200, text.encode("utf-8"), "text/plain; charset=utf-8")
        if url.path == "/api/current_class":
            found = self.lesson("apmac", query.get("apmac"))
            if found is None:
                return self.reply(200, {"code": 1, "msg": "没有正在上的课", "data": None})
            return self.reply(200, {"code": 0, "msg": "ok", "data": {k: found[k] for k in ("apmac", "tecla_id", "token")}})
        if url.path == "/api/banzi_list":
            found = self.lesson("token", query.get("token"))
            if found is None:
                return self.reply(200, {"code": 1, "msg": "token不对", "data": None})
            return self.reply(200, {"code": 0, "msg": "ok", "data": found["pads"]})
        self.reply(404, {"code": 404, "msg": "not found", "data": None})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        path = urlparse(self.path).path
        if path == "/api/banzi_stat":
            stat = json.loads(body)
            self.record("banzi_stat", stat)
            return self.reply(200, {"code": 0, "msg": "ok", "data": None})
        if path == "/api/upload_img":
            message = email.parser.BytesParser(policy=email.policy.default).parsebytes(
                b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
            part = next((p for p in message.iter_parts() if p.get_param("name", header="content-disposition") == "file"), None)
            if part is None:
                return self.reply(400, {"code": 1, "msg": "没有file", "data": None})
            name = "%d_%s" % (time.time_ns(), os.path.basename(part.get_filename() or "img.jpg"))
            with open(os.path.join(self.server.out, "uploads", name), "wb") as f:
                f.write(part.get_payload(decode=True))
            address = "http://127.0.0.1:%d/uploads/%s" % (self.server.server_port, name)
            self.record("upload_img", {"file": name, "address": address})
            return self.reply(200, {"code": 0, "msg": "ok", "data": {"address": address}})
        if path == "/api/submit_answer":
            answer = json.loads(body)
            found = self.lesson("token", answer.get("Token"))
            if found is None or not any(p["stuser_id"] == answer.get("stuser_id") for p in found["pads"]):
                return self.reply(200, {"code": 1, "msg": "学生不在课上", "data": None})
            self.record("submit_answer", answer)
            count = sum(1 for r in self.server.records("submit_answer")
                        if r["stuser_id"] == answer["stuser_id"] and r["teles_pra_id"] == answer.get("teles_pra_id"))
            return self.reply(200, {"code": 0, "msg": "第%d次提交" % count, "data": None})
        self.reply(404, {"code": 404, "msg": "not found", "data": None})


class Server(ThreadingHTTPServer):
    def records(self, route):
        with open(os.path.join(self.out, "records.jsonl"), encoding="utf-8") as f:
            return [r["body"] for r in map(json.loads, f) if r["route"] == route]


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--data", default=os.path.join(HERE, "data.json"))
    parser.add_argument("--out", default=os.path.join(HERE, "out"))
    args = parser.parse_args()
    server = Server(("127.0.0.1", args.port), Handler)
    with open(args.data, encoding="utf-8") as f:
        server.data = json.load(f)
    server.out = args.out
    os.makedirs(os.path.join(args.out, "uploads"), exist_ok=True)
    open(os.path.join(args.out, "records.jsonl"), "a").close()
    print("stub server on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
