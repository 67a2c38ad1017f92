#!/usr/bin/env python3
"""Stand-in for SQL Server (not SQL Server): answers the TDS messages of Mono's SqlClient and runs
photoSaveLog 'a','b', which appends a row and prints it; any other batch fails with error 2812.
Usage: python3 stubs/sqlserver.py [port]   (127.0.0.1, port 1433 by default)
"""
import re
import socketserver
import struct
import sys
import time

CALL = re.compile(r"\s*photoSaveLog\s+'((?:[^']|'')*)'\s*,\s*'((?:[^']|'')*)'\s*;?\s*$", re.I | re.S)
rows = []


def text(value, size):
    data = value.encode('utf-16-le')
    return struct.pack('<B' if size == 1 else '<H', len(value)) + data


def done(status, count):
    return struct.pack('<BHHQ', 0xFD, status, 0xC3, count)


def error(number, message):
    body = struct.pack('<iBB', number, 1, 16) + text(message, 2) + text('stubs', 1) + text('', 1) + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def batch(data):
    sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le')
    call = CALL.match(sql)
    if not call:
        return error(2812, "Could not find stored procedure '%s'." % sql.split()[0]) + done(0x02, 0)
    row = (time.strftime('%Y-%m-%d %H:%M:%S'),) + tuple(v.replace("''", "'") for v in call.groups())
    rows.append(row)
    print('\t'.join(row), flush=True)
    return done(0x10, 1)


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            kind, data, status = None, b'', 0
            while not status & 1:
                head = self.rfile.read(8)
                if len(head) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', head[:4])
                data += self.rfile.read(length - 8)
            if kind == 0x12:
                reply = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([14, 0, 0, 0, 0, 0, 2])
            elif kind == 0x10:
                body = struct.pack('>BI', 1, 0x74000004) + text('stubs', 1) + bytes([14, 0, 0, 0])
                reply = struct.pack('<BH', 0xAD, len(body)) + body + done(0, 0)
            else:
                reply = batch(data)
            self.wfile.write(struct.pack('>BBHHBB', 4, 1, len(reply) + 8, 0, 1, 0) + reply)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1433
    with Server(('127.0.0.1', port), Connection) as server:
        print('listening on 127.0.0.1:%d' % port, flush=True)
        server.serve_forever()
