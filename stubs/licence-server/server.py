# Stand-in for the licence server wbkiz-license.example: it registers installations and
# answers status, but never issues, makes or signs a licence. Every other request gets 403.
import json, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API = '/api/wb-kiz-license/v1/'


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get('Content-Length') or 0)) or b'{}')
        except ValueError:
            body = {}
        code = str(body.get('machineHash', ''))[:6].upper()
        if self.path == API + 'register':
            self.answer(200, {'code': code})
        elif self.path == API + 'status':
            self.answer(200, {'code': code, 'ready': False})
        else:
            self.answer(403, {'message': 'Лицензия не выдана.'})

    def do_GET(self):
        self.answer(403, {'message': 'Лицензия не выдана.'})

    def answer(self, status, data):
        raw = json.dumps(data, ensure_ascii=False).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)


if __name__ == '__main__':
    cert, key = sys.argv[1], sys.argv[2]
    server = ThreadingHTTPServer(('127.0.0.1', 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
