#!/usr/bin/env python3
# Stand-in for the central support server (not rebuilt here): central.py PORT TOKEN [FOLDER]
# Listens on 127.0.0.1, prints each agent request as a JSON line, hands out the commands
# queued by POST /fila {"acao": ..., "parametros": {...}} and serves FOLDER's files by name.
import json, os, sys, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

queue, received, lock = [], [], threading.Lock()


class Handler(BaseHTTPRequestHandler):
    token, folder, next_id = None, '.', 0

    def reply(self, code, body=b'{}'):
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        try:
            with open(os.path.join(self.folder, os.path.basename(self.path)), 'rb') as served:
                self.reply(200, served.read())
        except OSError:
            self.reply(404)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers['Content-Length'])) or '{}')
        with lock:
            if self.path == '/fila':
                Handler.next_id += 1
                queue.append(dict(body, id=Handler.next_id))
                return self.reply(200, json.dumps({'id': Handler.next_id}).encode())
            if body.get('token') != self.token:
                return self.reply(401)
            received.append(dict(body, caminho=self.path))
            print(json.dumps(received[-1], ensure_ascii=False), flush=True)
            command = queue.pop(0) if queue and self.path == '/agente/comando' else None
        self.reply(200, json.dumps({'comando': command}).encode())

    def log_message(self, *args):
        pass


def serve(port, token, folder='.'):
    Handler.token, Handler.folder = token, folder
    return ThreadingHTTPServer(('127.0.0.1', port), Handler)


if __name__ == '__main__':
    serve(int(sys.argv[1]), *sys.argv[2:]).serve_forever()
