#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for the Smile Store Service on a machine without one.

It speaks TDS 7.4 without encryption on 127.0.0.1 and runs on SQLite the T-SQL that the
service sends: batches, RPC to sp_executesql and to the schema's procedures, transactions,
IF EXISTS (...) ... ELSE ..., GETDATE(), DATEADD(), EXEC, BACKUP DATABASE and the built-ins
xp_dirtree, xp_create_subdir and xp_delete_file. Each database is a SQLite file in the data
folder, made from the schema script on first use.

usage: sqlserver.py PORT DATA_FOLDER SCHEMA_SCRIPT
"""
import os
import re
import socketserver
import sqlite3
import struct
import sys
import threading

PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
UNITS = {'n': 'minutes', 'mi': 'minutes', 'minute': 'minutes', 's': 'seconds', 'ss': 'seconds',
         'second': 'seconds', 'hh': 'hours', 'hour': 'hours', 'd': 'days', 'dd': 'days',
         'day': 'days', 'm': 'months', 'mm': 'months', 'month': 'months', 'yy': 'years',
         'yyyy': 'years', 'year': 'years'}
LITERAL = r"'(?:[^']|'')*'"
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
MORE, ERROR, COUNT, ATTENTION = 0x01, 0x02, 0x10, 0x20

sqlite3.register_converter('bit', lambda b: int(b) != 0)


def plp(b):
    return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + bytes(4)


# Result column types: (TYPE_INFO, encoder of a value, encoding of NULL)
TYPES = {
    'int': (b'\x26\x04', lambda v: b'\x04' + struct.pack('<i', v), b'\x00'),
    'bigint': (b'\x26\x08', lambda v: b'\x08' + struct.pack('<q', v), b'\x00'),
    'bit': (b'\x68\x01', lambda v: b'\x01' + bytes([v]), b'\x00'),
    'float': (b'\x6d\x08', lambda v: b'\x08' + struct.pack('<d', v), b'\x00'),
    'nvarchar': (b'\xe7\xff\xff' + COLLATION, lambda v: plp(str(v).encode('utf-16-le')), b'\xff' * 8),
    'varbinary': (b'\xa5\xff\xff', plp, b'\xff' * 8),
}


class SqlError(Exception):
    pass


def column_type(values):
    vs = [v for v in values if v is not None]
    if not vs:
        return 'nvarchar'
    if all(isinstance(v, bool) for v in vs):
        return 'bit'
    if all(isinstance(v, int) for v in vs):
        return 'int' if all(-2 ** 31 <= v < 2 ** 31 for v in vs) else 'bigint'
    if all(isinstance(v, (int, float)) for v in vs):
        return 'float'
    if all(isinstance(v, bytes) for v in vs):
        return 'varbinary'
    return 'nvarchar'


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status, count=0):
    return struct.pack('<BHHQ', kind, status, 0, count)


def error_token(message):
    text = message.encode('utf-16-le')
    return token(0xAA, struct.pack('<iBBH', 50000, 1, 16, len(text) // 2) + text
                 + b_varchar('SMILE') + b_varchar('') + struct.pack('<i', 1))


def closing(text, start):
    """Index just after the parenthesis that closes the one at start (literals masked)."""
    depth = 0
    for i in range(start, len(text)):
        depth += {'(': 1, ')': -1}.get(text[i], 0)
        if depth == 0:
            return i + 1
    raise SqlError('Incorrect syntax: unbalanced parentheses.')


def mask(sql):
    return re.sub(LITERAL, lambda m: "'" + ' ' * (len(m.group()) - 2) + "'", sql)


def translate(sql):
    """T-SQL's GETDATE() and DATEADD() in SQLite's terms, outside string literals."""
    parts = re.split('(' + LITERAL + ')', sql)
    for i in range(0, len(parts), 2):
        p = re.sub(r'\bDATEADD\s*\(\s*(\w+)\s*,\s*([-+]?\d+)\s*,\s*(\w+\s*\(\s*\)|[\w.\[\]]+)\s*\)',
                   lambda m: "datetime(%s, '%+d %s')" % (m.group(3), int(m.group(2)), UNITS[m.group(1).lower()]),
                   parts[i], flags=re.I)
        parts[i] = re.sub(r'\bGETDATE\s*\(\s*\)', "datetime('now', 'localtime')", p, flags=re.I)
    return ''.join(parts)


def value(arg, params):
    if arg.startswith("'"):
        return arg[1:-1].replace("''", "'")
    if arg.startswith('@'):
        return params[arg[1:]]
    if arg.upper() == 'NULL':
        return None
    return float(arg) if '.' in arg else int(arg)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def __init__(self, port, folder, schema):
        super().__init__(('127.0.0.1', port), Handler)
        self.folder = folder
        self.lock = threading.Lock()
        self.tables, self.procs = [], {}
        with open(schema) as f:
            for batch in re.split(r'^\s*GO\s*$', f.read(), flags=re.M | re.I):
                batch = batch.strip()
                m = re.match(r'CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)(.*?)\bAS\b(.*)$', batch, re.I | re.S)
                if m:
                    self.procs[m.group(1).lower()] = (re.findall(r'@(\w+)', m.group(2)), m.group(3).strip())
                elif batch:
                    batch = re.sub(r'\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)([^,]*PRIMARY KEY)',
                                   r'INTEGER\1 AUTOINCREMENT', batch, flags=re.I)
                    self.tables.append(re.sub(r'\(\s*max\s*\)', '', batch, flags=re.I))

    def open(self, database):
        path = os.path.join(self.folder, database + '.sqlite')
        with self.lock:
            new = not os.path.exists(path)
            db = sqlite3.connect(path, timeout=30, isolation_level=None,
                                 detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
            if new:
                db.execute('PRAGMA journal_mode=WAL')
                for statement in self.tables:
                    db.execute(statement)
        return db


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = None
        self.transaction = 0
        try:
            while True:
                kind, status, data = self.receive()
                if kind is None:
                    break
                if kind == 0x12:
                    self.prelogin()
                elif kind == 0x10:
                    self.login(data)
                elif kind == 0x06:
                    self.send(done(DONE, ATTENTION))
                else:
                    if status & 0x18 and self.db.in_transaction:  # connection reset by the pool
                        self.db.execute('ROLLBACK')
                    data = data[struct.unpack_from('<I', data)[0]:]  # ALL_HEADERS
                    if kind == 0x01:
                        self.reply(lambda: self.batch(data.decode('utf-16-le'), {}), DONE)
                    elif kind == 0x03:
                        self.reply(lambda: self.rpc(data), DONEPROC)
                    elif kind == 0x0E:
                        self.transaction_request(data)
        finally:
            if self.db:
                self.db.close()

    def receive(self):
        data, first = b'', None
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None, None
            kind, status, length = struct.unpack('>BBH', head[:4])
            first = status if first is None else first
            data += self.rfile.read(length - 8)
            if status & 0x01:
                return kind, first, data

    def send(self, payload):
        size = PACKET_SIZE - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for n, chunk in enumerate(chunks):
            last = n == len(chunks) - 1
            self.wfile.write(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(chunk) + 8, 0, (n + 1) & 255, 0) + chunk)
        self.wfile.flush()

    def prelogin(self):
        options = [(0, bytes([11, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        offset, table, body = 5 * len(options) + 1, b'', b''
        for option, data in options:
            table += struct.pack('>BHH', option, offset + len(body), len(data))
            body += data
        self.send(table + b'\xff' + body)

    def login(self, data):
        offset, length = struct.unpack_from('<HH', data, 68)
        database = data[offset:offset + 2 * length].decode('utf-16-le') or 'master'
        self.db = self.server.open(database)
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([11, 0, 0, 0])
        self.send(token(0xE3, b'\x01' + b_varchar(database) + b'\x00')
                  + token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                  + token(0xAD, ack)
                  + token(0xE3, b'\x04' + b_varchar(str(PACKET_SIZE)) + b_varchar(str(PACKET_SIZE)))
                  + done(DONE, 0))

    def transaction_request(self, data):
        request = struct.unpack_from('<H', data)[0]
        descriptor = struct.pack('<Q', self.transaction)
        try:
            if request == 5:
                self.db.execute('BEGIN')
                self.transaction += 1
                change = b'\x08\x08' + struct.pack('<Q', self.transaction) + b'\x00'
            elif request in (7, 8):
                self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
                change = bytes([request + 2]) + b'\x00\x08' + descriptor
            else:
                raise SqlError('Transaction request %d is not supported.' % request)
            self.send(token(0xE3, change) + done(DONE, 0))
        except (sqlite3.Error, SqlError) as e:
            self.send(error_token(str(e)) + done(DONE, ERROR))

    def reply(self, run, final):
        """Runs a request and sends its results, each ended by DONE (or DONEINPROC in an RPC)."""
        self.results, failure = [], None
        try:
            run()
        except Exception as e:
            failure = str(e)
        out = b''
        for result in self.results:
            count = result
            if isinstance(result, tuple):
                names, rows = result
                types = [column_type(column) for column in zip(*rows)] if rows else ['nvarchar'] * len(names)
                out += b'\x81' + struct.pack('<H', len(names)) + b''.join(
                    struct.pack('<IH', 0, 1) + TYPES[t][0] + b_varchar(n) for n, t in zip(names, types))
                for row in rows:
                    out += b'\xd1' + b''.join(TYPES[t][2] if v is None else TYPES[t][1](v) for v, t in zip(row, types))
                count = len(rows)
            out += done(DONEINPROC if final == DONEPROC else DONE, MORE | (COUNT if count >= 0 else 0), max(count, 0))
        if failure:
            out += error_token(failure)
        if final == DONEPROC:
            out += b'\x79' + struct.pack('<i', -6 if failure else 0)
        self.send(out + done(final, ERROR if failure else 0))

    def rpc(self, data):
        length, pos = struct.unpack_from('<H', data)[0], 2
        if length == 0xFFFF:
            name, pos = {10: 'sp_executesql'}.get(struct.unpack_from('<H', data, pos)[0], '?'), pos + 2
        else:
            name, pos = data[pos:pos + 2 * length].decode('utf-16-le'), pos + 2 * length
        pos += 2  # option flags
        params = []
        while pos < len(data) and data[pos] not in (0x80, 0xFF):
            length = data[pos]
            param = data[pos + 1:pos + 1 + 2 * length].decode('utf-16-le')
            v, pos = self.typed_value(data, pos + 2 + 2 * length)
            params.append((param, v))
        name = name.split('.')[-1].lower()
        if name == 'sp_executesql':
            self.batch(params[0][1], {n.lstrip('@'): v for n, v in params[2:]})
        else:
            self.call(name, [v for n, v in params], {n.lstrip('@'): v for n, v in params})

    @staticmethod
    def typed_value(data, pos):
        kind = data[pos]
        if kind in (0x26, 0x68, 0x6D):  # INTN, BITN, FLTN
            n = data[pos + 2]
            raw, pos = data[pos + 3:pos + 3 + n], pos + 3 + n
            if not n:
                return None, pos
            if kind == 0x26:
                return int.from_bytes(raw, 'little', signed=True), pos
            if kind == 0x68:
                return raw[0] != 0, pos
            return struct.unpack('<d' if n == 8 else '<f', raw)[0], pos
        if kind in (0xE7, 0xA5):  # NVARCHAR, BIGVARBINARY
            maxlen, pos = struct.unpack_from('<H', data, pos + 1)[0], pos + 3 + (5 if kind == 0xE7 else 0)
            if maxlen == 0xFFFF:
                if data[pos:pos + 8] == b'\xff' * 8:
                    return None, pos + 8
                raw, pos = b'', pos + 8
                while True:
                    n, pos = struct.unpack_from('<I', data, pos)[0], pos + 4
                    if not n:
                        break
                    raw, pos = raw + data[pos:pos + n], pos + n
            else:
                n, pos = struct.unpack_from('<H', data, pos)[0], pos + 2
                if n == 0xFFFF:
                    return None, pos
                raw, pos = data[pos:pos + n], pos + n
            return (raw.decode('utf-16-le') if kind == 0xE7 else raw), pos
        raise SqlError('Parameter type 0x%02X is not supported.' % kind)

    def batch(self, sql, params):
        sql = sql.strip()
        masked = mask(sql)
        m = re.match(r'IF\s+((?:NOT\s+)?EXISTS\s*)\(', masked, re.I)
        if m:
            end = closing(masked, m.end() - 1)
            other = re.search(r'\bELSE\b', masked[end:], re.I)
            then = sql[end:end + other.start()] if other else sql[end:]
            found = self.db.execute('SELECT CASE WHEN %s THEN 1 ELSE 0 END' % translate(sql[m.start(1):end]), params).fetchone()[0]
            return self.batch(then if found else (sql[end + other.end():] if other else ''), params)
        m = re.match(r"BACKUP\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s+TO\s+DISK\s*=\s*(" + LITERAL + r')\s*$', sql, re.I)
        if m:
            target = sqlite3.connect(value(m.group(2), params))
            source = self.server.open(m.group(1).replace(']]', ']'))
            source.backup(target)
            source.close()
            target.close()
            return
        m = re.match(r'(EXEC(?:UTE)?\s+)?([\w.]+)(.*)$', sql, re.I | re.S)
        if m and (m.group(1) or m.group(2).split('.')[-1].lower() in self.server.procs or m.group(2).lower().startswith('master.')):
            args = [value(a, params) for a in re.findall(LITERAL + r'|@\w+|[-+]?[\d.]+|\bNULL\b', m.group(3), re.I)]
            return self.call(m.group(2).split('.')[-1].lower(), args, {})
        if not sql:
            return
        cursor = self.db.execute(translate(sql), params)
        if cursor.description:
            self.results.append(([d[0] for d in cursor.description], cursor.fetchall()))
        else:
            self.results.append(cursor.rowcount)

    def call(self, name, args, named):
        if name == 'xp_dirtree':
            rows = [(n, 1, int(os.path.isfile(os.path.join(args[0], n)))) for n in sorted(os.listdir(args[0]))]
            self.results.append((['subdirectory', 'depth', 'file'], [r for r in rows if len(args) > 2 and args[2] or not r[2]]))
        elif name == 'xp_create_subdir':
            os.makedirs(args[0], exist_ok=True)
        elif name == 'xp_delete_file':
            os.remove(args[1])
        elif name in self.server.procs:
            names, body = self.server.procs[name]
            self.batch(body, named or dict(zip(names, args)))
        else:
            raise SqlError("Could not find stored procedure '%s'." % name)


if __name__ == '__main__':
    port, folder, schema = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    os.makedirs(folder, exist_ok=True)
    server = Server(port, folder, schema)
    print('SQL Server stand-in on 127.0.0.1:%d, data in %s' % (port, folder), flush=True)
    server.serve_forever()
