#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS server over SQLite, for the project's tests and example host.

Usage: python3 stubs/tds_server.py PORT [file.sql ...]

Listens on 127.0.0.1:PORT (PORT 0 picks a free port), runs the given SQL files (SQLite syntax,
e.g. stubs/schema.sql and a file of rows) on ONE in-memory SQLite database shared by every
connection, then prints "listening on 127.0.0.1:<port>" and serves until killed.

It speaks the part of TDS 7.4 that System.Data.SqlClient (Mono 6.8) uses: PRELOGIN (no
encryption), LOGIN7 (credentials ignored), SQL_BATCH, RPC sp_executesql and ATTENTION.
The SQL really runs on SQLite, after a few rewrites of the T-SQL the project's queries use:
  Select Top n ...             -> Select ... LIMIT n
  DateDiff(day, a, b)          -> whole days from a to b
  Convert(Bit, x)              -> (CASE WHEN (x) THEN 1 ELSE 0 END)
  DoRig_Defaults_PrezzoLS(...) -> a subquery over LSRevisione/LSArticolo/LSScaglione
  Power(a, b)                  -> registered function (int when both arguments are ints)
DATETIME parameters are stored as TEXT 'YYYY-MM-DDTHH:MM:SS.fff'; decimals as int when integral,
else float; bits as 0/1. Result columns: int -> bigint, float -> float, otherwise nvarchar.
"""
import datetime
import decimal
import re
import socketserver
import socket
import sqlite3
import struct
import sys
import threading

COLLATION = bytes.fromhex('0904D00034')        # Latin1_General_CI_AS, as sent by the client too
PACKET_SIZE = 4096
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
CURCMD = {'select': 0xC1, 'insert': 0xC3, 'delete': 0xC4, 'update': 0xC5}

DB = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
LOCK = threading.Lock()


def sql_power(a, b):
    if a is None or b is None:
        return None
    if isinstance(a, int) and isinstance(b, int) and b >= 0:
        return a ** b
    return float(a) ** float(b)


DB.create_function('Power', 2, sql_power, deterministic=True)


# ---------------------------------------------------------------- packets

def recv_exact(sock, n):
    buf = b''
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


def read_message(sock):
    """Returns (packet type, payload) of one whole message, or None at end of stream."""
    ptype, payload = None, b''
    while True:
        header = recv_exact(sock, 8)
        if header is None:
            return None
        t, status, length = struct.unpack('>BBH', header[:4])
        body = recv_exact(sock, length - 8) if length > 8 else b''
        if body is None:
            return None
        ptype = t if ptype is None else ptype
        payload += body
        if status & 0x01:                      # end of message; 0x08/0x10 (reset) are ignored
            return ptype, payload


def send_message(sock, payload, ptype=0x04):
    step = PACKET_SIZE - 8
    chunks = [payload[i:i + step] for i in range(0, len(payload), step)] or [b'']
    out = bytearray()
    for i, chunk in enumerate(chunks):
        status = 0x01 if i == len(chunks) - 1 else 0x00
        out += struct.pack('>BBHHBB', ptype, status, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk
    sock.sendall(out)


# ---------------------------------------------------------------- tokens

def b_varchar(s):
    data = s.encode('utf-16-le')
    return bytes([len(data) // 2]) + data


def us_varchar(s):
    data = s.encode('utf-16-le')
    return struct.pack('<H', len(data) // 2) + data


def done(status, count=0, curcmd=0, token=0xFD):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def error_token(msg, number=50000):
    body = struct.pack('<iBB', number, 1, 16) + us_varchar(msg) + b_varchar('tds_server') + b_varchar('')
    body += struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def prelogin_reply():
    options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00')]
    offset = len(options) * 5 + 1
    head, data = bytearray(), bytearray()
    for token, value in options:
        head += struct.pack('>BHH', token, offset + len(data), len(value))
        data += value
    return bytes(head) + b'\xff' + bytes(data)


def login_reply():
    change = bytes([7, 5]) + COLLATION + b'\x00'   # SQL collation: new value, empty old value
    envchange = struct.pack('<BH', 0xE3, len(change)) + change
    ack = b'\x01' + bytes.fromhex('74000004') + b_varchar('Microsoft SQL Server') + bytes([15, 0, 0x07, 0xD0])
    return envchange + struct.pack('<BH', 0xAD, len(ack)) + ack + done(0)


def utf16_units(s):
    return len(s.encode('utf-16-le')) // 2


def result_tokens(description, rows):
    """COLMETADATA + ROWs; each column's type is chosen from the values of all rows."""
    kinds = []
    for i in range(len(description)):
        values = [r[i] for r in rows if r[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append('int')
        elif values and all(isinstance(v, (int, float)) for v in values):
            kinds.append('float')
        else:
            strs = [str(v) for v in values]
            kinds.append('max' if any(utf16_units(s) > 4000 for s in strs) else 'str')
    out = bytearray(struct.pack('<BH', 0x81, len(description)))
    for (name, *_), kind in zip(description, kinds):
        out += struct.pack('<IH', 0, 0x0001)   # user type, flags: nullable
        out += {'int': b'\x26\x08', 'float': b'\x6D\x08', 'str': b'\xE7\x40\x1F' + COLLATION,
                'max': b'\xE7\xFF\xFF' + COLLATION}[kind]
        out += b_varchar((name or '')[:128])
    for row in rows:
        out += b'\xD1'
        for v, kind in zip(row, kinds):
            if kind == 'int':
                out += b'\x00' if v is None else b'\x08' + struct.pack('<q', v)
            elif kind == 'float':
                out += b'\x00' if v is None else b'\x08' + struct.pack('<d', float(v))
            else:
                data = None if v is None else str(v).encode('utf-16-le')
                if kind == 'str':
                    out += b'\xFF\xFF' if data is None else struct.pack('<H', len(data)) + data
                elif data is None:
                    out += b'\xFF' * 8
                else:                          # PLP: total length, one chunk, terminator
                    out += struct.pack('<QI', len(data), len(data)) + data + b'\x00\x00\x00\x00'
    return bytes(out)


# ---------------------------------------------------------------- request parsing

class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        if self.pos + n > len(self.data):
            raise ValueError('malformed TDS request (truncated)')
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def plp(self):
        total = self.unpack('Q')
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        parts = []
        while True:
            n = self.unpack('I')
            if n == 0:
                return b''.join(parts)
            parts.append(self.take(n))


def skip_all_headers(data):
    return struct.unpack('<I', data[:4])[0] if len(data) >= 4 else 0


def datetime_text(days, ticks):
    dt = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
    return dt.strftime('%Y-%m-%dT%H:%M:%S.') + '%03d' % (dt.microsecond // 1000)


def read_param(r):
    """One RPC parameter: returns (name, python value)."""
    name = r.take(r.unpack('B') * 2).decode('utf-16-le')
    r.unpack('B')                              # status flags
    t = r.unpack('B')
    if t == 0xE7:                              # nvarchar
        maxlen = r.unpack('H')
        r.take(5)
        if maxlen == 0xFFFF:
            raw = r.plp()
        else:
            n = r.unpack('H')
            raw = None if n == 0xFFFF else r.take(n)
    elif t == 0x63:                            # ntext: 4-byte lengths
        r.unpack('I')
        r.take(5)
        n = r.unpack('I')
        raw = None if n == 0xFFFFFFFF else r.take(n)
    elif t in (0x26, 0x6D, 0x68, 0x6F, 0x6C):
        r.unpack('B')
        precision_scale = r.take(2) if t == 0x6C else None
        n = r.unpack('B')
        raw = r.take(n) if n else None
    else:
        raise ValueError('unsupported parameter type 0x%02X for %s' % (t, name or '(unnamed)'))
    if raw is None:
        return name, None
    if t in (0xE7, 0x63):
        return name, raw.decode('utf-16-le')
    if t == 0x26:
        return name, int.from_bytes(raw, 'little', signed=len(raw) > 1)
    if t == 0x6D:
        return name, struct.unpack('<d' if len(raw) == 8 else '<f', raw)[0]
    if t == 0x68:
        return name, 1 if raw[0] else 0
    if t == 0x6F:
        return name, datetime_text(*struct.unpack('<iI', raw))
    value = decimal.Decimal(int.from_bytes(raw[1:], 'little')).scaleb(-precision_scale[1])
    value = value if raw[0] else -value
    return name, int(value) if value == value.to_integral_value() else float(value)


class Params(dict):
    """Named parameters, looked up case-insensitively like SQL Server does."""
    def __missing__(self, key):
        for k, v in self.items():
            if k.lower() == key.lower():
                return v
        raise KeyError(key)


def parse_rpc(data):
    r = Reader(data, skip_all_headers(data))
    namelen = r.unpack('H')
    proc = r.unpack('H') if namelen == 0xFFFF else r.take(namelen * 2).decode('utf-16-le')
    r.unpack('H')                              # option flags
    if proc not in (10, 'sp_executesql'):
        raise ValueError('unsupported RPC %r: only sp_executesql is implemented' % (proc,))
    values = []
    while r.pos < len(data) and data[r.pos] not in (0x80, 0xFF):
        values.append(read_param(r))
    if not values or not isinstance(values[0][1], str):
        raise ValueError('sp_executesql without a statement')
    return values[0][1], Params((n.lstrip('@'), v) for n, v in values[2:])


# ---------------------------------------------------------------- T-SQL -> SQLite rewrites

def in_string(sql, index):
    return sql.count("'", 0, index) % 2 == 1


def call_args(sql, start, name):
    """Splits the argument list that starts after '(' at sql[start]; returns (args, end index)."""
    depth, args, arg_start, i = 1, [], start, start
    while i < len(sql):
        c = sql[i]
        if c in '\'"[':
            close = ']' if c == '[' else c
            j = sql.find(close, i + 1)
            while close != ']' and j != -1 and sql[j + 1:j + 2] == close:
                j = sql.find(close, j + 2)
            if j == -1:
                raise ValueError('unterminated literal in call to %s' % name)
            i = j
        elif c == '(':
            depth += 1
        elif c == ')':
            depth -= 1
            if depth == 0:
                args.append(sql[arg_start:i].strip())
                return args, i + 1
        elif c == ',' and depth == 1:
            args.append(sql[arg_start:i].strip())
            arg_start = i + 1
        i += 1
    raise ValueError('unbalanced parentheses in call to %s' % name)


def rewrite_calls(sql, name, build):
    pattern = re.compile(r'\b%s\s*\(' % name, re.I)
    out, pos = [], 0
    while True:
        m = pattern.search(sql, pos)
        while m and in_string(sql, m.start()):
            m = pattern.search(sql, m.end())
        if not m:
            return ''.join(out) + sql[pos:]
        args, end = call_args(sql, m.end(), name)
        out += [sql[pos:m.start()], build([rewrite(a) for a in args])]
        pos = end


def expect(name, args, n):
    if len(args) != n:
        raise ValueError('%s expects %d arguments, got %d' % (name, n, len(args)))
    return args


def datediff(args):
    unit, a, b = expect('DateDiff', args, 3)
    if unit.lower() not in ('day', 'dd', 'd'):
        raise ValueError('DateDiff unit %r is not supported (only day)' % unit)
    return 'CAST(julianday(date(%s)) - julianday(date(%s)) AS INTEGER)' % (b, a)


def convert(args):
    target, value = expect('Convert', args, 2)
    if target.lower() != 'bit':
        raise ValueError('Convert to %s is not supported (only Bit)' % target)
    return '(CASE WHEN (%s) THEN 1 ELSE 0 END)' % value


def prezzo_ls(args):
    """DoRig_Defaults_PrezzoLS(cdLS, cdAR, data, quantita, cdCF): the article row of the list's newest
    revision published on or before data, and its tier with the largest QuantitaMinima <= quantita."""
    ls, ar, data, qty, _cf = expect('DoRig_Defaults_PrezzoLS', args, 5)
    return ('(SELECT a.Id_LSArticolo AS Id_LSArticolo, '
            '(SELECT s.Id_LSScaglione FROM LSScaglione s WHERE s.Id_LSArticolo = a.Id_LSArticolo '
            'AND s.QuantitaMinima <= (%s) ORDER BY s.QuantitaMinima DESC, s.Id_LSScaglione LIMIT 1) AS Id_LSScaglione '
            'FROM LSArticolo a WHERE a.Cd_AR = (%s) AND a.Id_LSRevisione = '
            '(SELECT r.Id_LSRevisione FROM LSRevisione r WHERE r.Cd_LS = (%s) '
            'AND julianday(r.DataPubblicazione) <= julianday(%s) '
            'ORDER BY julianday(r.DataPubblicazione) DESC, r.Id_LSRevisione DESC LIMIT 1) '
            'ORDER BY a.Id_LSArticolo LIMIT 1) AS DoRig_Defaults_PrezzoLS' % (qty, ar, ls, data))


TOP = re.compile(r'^(\s*select\s+)top\s*(?:\(\s*(\d+)\s*\)|(\d+))\s', re.I)


def rewrite(sql):
    sql = rewrite_calls(sql, 'DoRig_Defaults_PrezzoLS', prezzo_ls)
    sql = rewrite_calls(sql, 'DateDiff', datediff)
    sql = rewrite_calls(sql, 'Convert', convert)
    m = TOP.match(sql)
    if m:
        sql = m.group(1) + sql[m.end():] + '\nLIMIT ' + (m.group(2) or m.group(3))
    return sql


# ---------------------------------------------------------------- execution

def split_statements(sql):
    parts, out, buf = sql.split(';'), [], ''
    for i, part in enumerate(parts):
        buf += part + (';' if i < len(parts) - 1 else '')
        if i == len(parts) - 1 or sqlite3.complete_statement(buf):
            stmt = buf.strip()
            while stmt.endswith(';'):
                stmt = stmt[:-1].rstrip()
            if stmt:
                out.append(stmt)
            buf = ''
    return out


def run_batch(sql, params):
    statements, out = split_statements(sql), bytearray()
    for i, stmt in enumerate(statements):
        more = DONE_MORE if i < len(statements) - 1 else 0
        try:
            query = rewrite(stmt)
            with LOCK:
                cur = DB.cursor()
                cur.execute(query, params)
                description = cur.description
                rows = cur.fetchall() if description else None
                count = cur.rowcount
                cur.close()
        except Exception as e:                 # sqlite3 errors and failed rewrites alike
            return bytes(out + error_token(str(e)) + done(DONE_ERROR))
        if description:
            out += result_tokens(description, rows) + done(DONE_COUNT | more, len(rows), 0xC1)
        else:
            curcmd = CURCMD.get(stmt.split(None, 1)[0].lower(), 0)
            out += done((DONE_COUNT if count >= 0 else 0) | more, max(count, 0), curcmd)
    return bytes(out) if statements else done(0)


def reply_to(ptype, data):
    if ptype == 0x12:
        return prelogin_reply()
    if ptype == 0x10:
        return login_reply()
    if ptype == 0x01:
        return run_batch(data[skip_all_headers(data):].decode('utf-16-le'), Params())
    if ptype == 0x03:
        return run_batch(*parse_rpc(data))
    if ptype == 0x06:
        return done(DONE_ATTN)
    raise ValueError('unsupported TDS request type 0x%02X' % ptype)


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        sock = self.request
        sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        try:
            while True:
                message = read_message(sock)
                if message is None:
                    return
                try:
                    reply = reply_to(*message)
                except Exception as e:
                    reply = error_token(str(e)) + done(DONE_ERROR)
                send_message(sock, reply)
        except OSError:
            return


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main(argv):
    if len(argv) < 2 or not argv[1].isdigit():
        sys.exit('usage: python3 tds_server.py PORT [file.sql ...]')
    for path in argv[2:]:
        with open(path, encoding='utf-8-sig') as f:
            try:
                DB.executescript(f.read())
            except sqlite3.Error as e:
                sys.exit('%s: %s' % (path, e))
    server = Server(('127.0.0.1', int(argv[1])), Handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == '__main__':
    main(sys.argv)
