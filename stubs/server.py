#!/usr/bin/env python3
"""Stand-in for the document server that Agent checks documents out of, for
trying and testing Agent here; not the real server. Standard library only.
python3 stubs/server.py FOLDER PORT serves the files of FOLDER on 127.0.0.1:PORT:
GET /<name> the bytes, GET /<name>/lock and /<name>/unlock, POST /<name> an upload."""
import email.parser
import http.server
import os
import sys
from urllib.parse import unquote

folder, port = sys.argv[1], int(sys.argv[2])
locked = set()


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body):
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def document(self):
        name, _, action = unquote(self.path).strip('/').partition('/')
        return name, action, os.path.join(folder, os.path.basename(name))

    def do_GET(self):
        name, action, path = self.document()
        if not os.path.isfile(path) or action not in ('', 'lock', 'unlock'):
            return self.answer(404, b'No such document')
        if action == 'lock':
            if name in locked:
                return self.answer(409, b'Locked by another user')
            locked.add(name)
            return self.answer(200, name.encode())
        if action == 'unlock':
            locked.discard(name)
            return self.answer(200, b'OK')
        with open(path, 'rb') as f:
            self.answer(200, f.read())

    def do_POST(self):
        name, action, path = self.document()
        if not os.path.isfile(path) or action:
            return self.answer(404, b'No such document')
        body = self.rfile.read(int(self.headers['Content-Length']))
        head = 'Content-Type: %s\r\n\r\n' % self.headers['Content-Type']
        for part in email.parser.BytesParser().parsebytes(head.encode() + body).get_payload():
            if part.get_param('name', header='content-disposition') == 'file':
                with open(path, 'wb') as f:
                    f.write(part.get_payload(decode=True))
                return self.answer(200, b'Saved ' + name.encode())
        self.answer(400, b'No file part')


http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
