#!/usr/bin/env python3
"""Stand-ins, on this machine, for two outside HTTP services that ValnoLin calls.

WhatsApp gateway (setting ServerApi): GET {ServerApi}status and POST {ServerApi}sendmessage
(form fields type, to, content) with an X-API-Key header; answers the JSON fields of ResponseApi.
It refuses a missing key, rejects a `to` that is not 12 or 13 digits with HTTP 400 and a reason,
and appends each accepted message, with a new messageId, to wapp-outbox.jsonl.

FCM legacy HTTP endpoint (setting ServerFcm): POST with "Authorization: key=<server key>" and a JSON
body whose "to" is the target; answers multicast_id, success, failure and results from what it
got, and appends each delivered push to fcm-outbox.jsonl.

Usage: servers.py OUTBOX_FOLDER WAPP_PORT FCM_PORT FCM_SERVER_KEY
"""
import json
import os
import random
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

OUTBOX, WAPP_PORT, FCM_PORT, FCM_KEY = sys.argv[1], int(sys.argv[2]), int(sys.argv[3]), sys.argv[4]
lock = threading.Lock()


def append(name, record):
    with lock, open(os.path.join(OUTBOX, name), "a", encoding="utf-8") as outbox:
        outbox.write(json.dumps(record, ensure_ascii=False) + "\n")


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")


class Gateway(Handler):
    def refused(self):
        if self.headers.get("X-API-Key"):
            return False
        self.answer(401, {"ok": False, "status": "401", "error": "Unauthorized", "message": "Chave da API ausente"})
        return True

    def do_GET(self):
        if not self.path.endswith("/status"):
            return self.answer(404, {"ok": False, "status": "404", "message": "Rota desconhecida"})
        if not self.refused():
            self.answer(200, {"ok": True, "status": "200", "message": "Conectado"})

    def do_POST(self):
        if not self.path.endswith("/sendmessage"):
            return self.answer(404, {"ok": False, "status": "404", "message": "Rota desconhecida"})
        if self.refused():
            return
        form = {k: v[0] for k, v in parse_qs(self.body(), keep_blank_values=True).items()}
        to = form.get("to", "")
        if not (to.isdigit() and len(to) in (12, 13)):
            return self.answer(400, {"ok": False, "status": "400", "error": "Bad Request", "message": "Falha no envio",
                                     "reason": "Número '%s' deve ter 12 ou 13 dígitos" % to})
        message_id = uuid.uuid4().hex
        append("wapp-outbox.jsonl", {"messageId": message_id, "type": form.get("type"), "to": to,
                                     "content": form.get("content", "")})
        self.answer(200, {"ok": True, "status": "200", "message": "Mensagem enviada", "reason": "Aceita",
                          "messageId": message_id})


class Fcm(Handler):
    def do_POST(self):
        if self.headers.get("Authorization") != "key=" + FCM_KEY:
            return self.answer(401, {"error": "Unauthorized"})
        push = json.loads(self.body())
        if push.get("to"):
            result = {"message_id": "0:" + uuid.uuid4().hex}
            append("fcm-outbox.jsonl", dict(push, message_id=result["message_id"]))
        else:
            result = {"error": "MissingRegistration"}
        ok = "message_id" in result
        self.answer(200, {"multicast_id": random.randrange(1, 2 ** 62), "success": int(ok), "failure": int(not ok),
                          "canonical_ids": 0, "results": [result]})


os.makedirs(OUTBOX, exist_ok=True)
threading.Thread(target=ThreadingHTTPServer(("localhost", FCM_PORT), Fcm).serve_forever, daemon=True).start()
ThreadingHTTPServer(("localhost", WAPP_PORT), Gateway).serve_forever()
