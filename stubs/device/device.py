#!/usr/bin/env python3
"""Stand-in for the controller (a hardware device, not on these machines).

It answers the frames of shared/protocol.md with the record layouts written in
VirtualHMI/src/MenuItem.cs, from values it holds and changes: identification,
temperature writes, alarm state, a menu tree (a submenu, a menu sent in two parts,
fixed point, decimal and hex registers with limits, an enum, a time, a day and an
item behind the password 1234, whose prompt answers a read or a write until the
password is given), current alarms and their history, and logs of what it did.
Every device address on the command line is its own device on one bus.

  device.py [--tcp-server PORT] [--tcp-client HOST:PORT] [--udp PORT] [--bacnet PORT]
            [--host ADDR] [--header] ADDRESS...

--header: TCP and UDP frames carry the 6-byte header and no CRC (Encapsulation off).
The serial line reaches it through socat, linking a pty to a /dev/ttyS name:
  socat pty,link=/dev/ttyS9,rawer tcp:127.0.0.1:PORT
"""
import argparse
import socket
import threading
import time

PASSWORD = 1234
PART = 8            # records in one part of a long menu
lock = threading.Lock()


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes([crc & 0xFF, crc >> 8])


def text(s):
    b = s.encode('latin-1')
    return bytes([len(b)]) + b


def i32(v):
    return (v & 0xFFFFFFFF).to_bytes(4, 'little')


def bcd(n):
    return (n // 10) * 16 + n % 10


def unbcd(b):
    return (b >> 4) * 10 + (b & 15)


class Item:
    def __init__(self, name, kind, value=0, **kw):
        self.name, self.kind, self.value = name, kind, value
        self.unit, self.vis, self.digits = kw.get('unit', ''), kw.get('vis', 2), kw.get('digits', 0)
        self.min, self.max, self.step = kw.get('min', 0), kw.get('max', 0), kw.get('step', 1)
        self.choices = kw.get('choices', {})
        self.readonly, self.protected = kw.get('readonly', False), kw.get('protected', False)
        self.children = kw.get('children', [])

    def record(self, edit):
        n = text(self.name)
        if self.kind == 'menu':
            return bytes([1]) + n
        if self.kind == 'time':
            return bytes([3]) + n + bytes([bcd(v) for v in self.value]) + b'\0'
        if self.kind == 'day':
            return bytes([134]) + n + bytes([bcd(self.value), 0])
        head = bytes([32 if self.kind == 'password' else 2]) + n + bytes([0 if self.readonly else 1, 0]) + i32(self.value)
        if self.kind == 'enum':
            rec = head + text('R' + self.name[:3]) + bytes([0, 3]) + text(self.choices[self.value])
            if edit:
                rec += bytes([len(self.choices)]) + b''.join(i32(k) + text(v) for k, v in self.choices.items())
            return rec
        rec = head + text(self.unit) + bytes([self.digits, self.vis])
        if self.vis == 0:
            rec += bytes([self.digits])
        return rec + text('R' + self.name[:3]) + text('----') + i32(self.min) + i32(self.max) + i32(self.step)


class Device:
    def __init__(self, addr):
        self.addr = addr
        self.name = 'STANDIN %d' % addr
        self.temperature = Item('Temperature', 'reg', 25 * 256, unit='C', vis=0, digits=1, readonly=True,
                                min=-128 * 256, max=127 * 256)
        self.counter = Item('Counter', 'reg', 0, vis=2, readonly=True, max=1 << 30)
        settings = [
            Item('Setpoint', 'reg', 4 * 256, unit='C', vis=0, digits=1, min=-10 * 256, max=40 * 256, step=128),
            Item('Delay', 'reg', 30 * addr, unit='s', vis=2, min=0, max=600),
            Item('Mask', 'reg', 0x0F, vis=1, min=0, max=255),
            Item('Mode', 'enum', 1, choices={0: 'Off', 1: 'Auto', 2: 'Manual'}),
            Item('Clock', 'time', [12, 30, 0]),
            Item('Day', 'day', 15),
            Item('Code', 'reg', 7, vis=2, min=0, max=99, protected=True),
        ]
        inputs = [Item('Input %d' % (i + 1), 'reg', i * 10, vis=2, readonly=True, max=1000) for i in range(12)]
        self.root = Item('root', 'menu', children=[
            Item('Settings', 'menu', children=settings), self.temperature, self.counter,
            Item('Inputs', 'menu', children=inputs)])
        self.alarms = [(1, 'High pressure', True), (2, 'Door open', False)]
        self.history = []
        self.unlocked = None
        self.parts = []
        self.log = bytearray()

    def note(self, line):
        self.log += (line + '\n').encode()
        del self.log[:-1000]

    def find(self, path):
        node = self.root
        for i in path:
            if node.kind != 'menu' or i >= len(node.children):
                return None
            node = node.children[i]
        return node

    def listing(self, fn, records, whole):
        # The first part goes now, the rest on each "next part" request.
        parts = [records[i:i + PART] for i in range(0, len(records), PART)] or [[]]
        self.parts = [(fn, p) for p in parts[1:]]
        return self.part(fn, parts[0], whole)

    def part(self, fn, records, whole):
        nibble = whole if not self.parts else whole + 1
        return bytes([(fn & 0xF0) | nibble, len(records)]) + b''.join(records)

    def handle(self, req):
        fn, data = req[1], req[2:]
        code = fn + 16 if 97 <= fn <= 105 else fn
        if fn == 0x11:
            return bytes([0x11, 2, 5, 13, 12, 26]) + self.name.encode().ljust(11, b'\0')
        if fn == 0x4F:
            return bytes([0x4F]) + bytes(self.log)
        if code == 117:
            state = 1 if any(h for _, _, h in self.alarms) else 2 if self.alarms else 0
            return bytes([fn, state])
        if code == 118:
            return self.write(fn, data)
        if code == 115:
            return self.menu(fn, list(data[1:1 + data[0]]))
        if code in (116, 120, 114):
            if not self.parts:
                return bytes([fn | 0x80, 4])
            pfn, records = self.parts.pop(0)
            return self.part(pfn, records, (pfn & 0x0F))
        if code == 119:
            return self.listing(fn, [bytes([no]) + text(t) for no, t, _ in self.alarms], 7)
        if code == 113:
            return self.listing(fn, [bytes([no]) + text(t) + when for no, t, when in self.history], 1)
        if code == 121:
            for a in self.alarms:
                if a[0] == data[0]:
                    self.alarms.remove(a)
                    t = time.localtime()
                    when = bytes(bcd(v) for v in (t.tm_mday, t.tm_mon, t.tm_year % 100, t.tm_hour, t.tm_min))
                    self.history.append((a[0], a[1], when))
                    self.note('alarm %d cleared' % a[0])
                    return bytes([fn, a[0]])
            return bytes([fn | 0x80, 2])
        return bytes([fn | 0x80, 1])

    def menu(self, fn, path):
        node = self.find(path)
        if node is None:
            return bytes([fn | 0x80, 2])
        if node.kind == 'menu':
            if node is self.root:
                self.counter.value += 1
            return self.listing(fn, [c.record(False) for c in node.children], 3)
        if node.readonly:
            return bytes([(fn & 0xF0) | 3, 0, 1])           # nothing to edit: back one level
        if node.protected and self.unlocked != tuple(path):
            prompt = Item('Password', 'password', 0, vis=2, min=0, max=9999)
            return bytes([(fn & 0xF0) | 3, 0xFF]) + prompt.record(True)
        return bytes([(fn & 0xF0) | 3, 0xFF]) + node.record(True)

    def write(self, fn, data):
        if data[0] == 15:
            t = int.from_bytes(data[1:3], 'little', signed=True)
            if t != self.temperature.value or not self.log:
                self.temperature.value = t
                self.note('w%d temperature %.1f' % (fn, t / 256))
            return bytes([fn, 15])
        kind, n = data[0], data[1]
        path, value = list(data[2:2 + n]), data[2 + n:]
        node = self.find(path)
        if node is None or node.kind == 'menu':
            return bytes([fn | 0x80, 2])
        if kind == 32:
            if not node.protected or int.from_bytes(value[:4], 'little', signed=True) != PASSWORD:
                self.note('wrong password')
                return bytes([fn | 0x80, 3])
            self.unlocked = tuple(path)
            self.note('password accepted')
            return bytes([fn, kind])
        if node.protected and self.unlocked != tuple(path):
            return self.menu(fn, path)                      # locked: answered with the password prompt
        if node.readonly:
            return bytes([fn | 0x80, 4])
        if node.kind == 'time':
            v = [unbcd(b) for b in value[:3]]
            ok = v[0] < 24 and v[1] < 60 and v[2] < 60
        elif node.kind == 'day':
            v = unbcd(value[0])
            ok = 1 <= v <= 31
        else:
            v = int.from_bytes(value[:4], 'little', signed=True)
            ok = v in node.choices if node.kind == 'enum' else node.min <= v <= node.max and (v - node.min) % node.step == 0
        if not ok:
            self.note('refused %s %s' % (node.name, v))
            return bytes([fn | 0x80, 3])
        node.value = v
        self.unlocked = None
        self.note('w%d %s = %s' % (fn, node.name, v))
        return bytes([fn, kind])


devices = {}


def answer(frame):
    """A request frame with its CRC in, the reply frame with its CRC out (None: not for us)."""
    if len(frame) < 4 or crc16(frame[:-2]) != frame[-2:] or frame[0] not in devices:
        return None
    with lock:
        reply = bytes([frame[0]]) + devices[frame[0]].handle(frame[:-2])
    return reply + crc16(reply)


def answer_header(data):
    """With the 6-byte header (Encapsulation off): [0][invoke id][0][0][len hi][len lo] frame."""
    if len(data) < 8 or data[2] or data[3] or len(data) - 6 != (data[4] << 8 | data[5]):
        return None
    frame = data[6:]
    reply = answer(frame + crc16(frame))
    if reply is None:
        return None
    body = reply[:-2]
    return bytes([0, data[1], 0, 0, len(body) >> 8, len(body) & 0xFF]) + body


def serve_stream(conn, header):
    buff = b''
    conn.settimeout(0.5)
    while True:
        try:
            chunk = conn.recv(4096)
        except socket.timeout:
            buff = b''          # a pause ends whatever was not a frame
            continue
        if not chunk:
            return
        buff += chunk
        if header:
            if len(buff) < 6 or len(buff) - 6 < (buff[4] << 8 | buff[5]):
                continue
            reply = answer_header(buff)
        elif len(buff) < 4 or crc16(buff[:-2]) != buff[-2:]:
            continue
        else:
            reply = answer(buff)
        buff = b''
        if reply is not None:
            conn.sendall(reply)


def tcp_server(srv, header):
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=serve_stream, args=(conn, header), daemon=True).start()


def tcp_client(target, header):
    host, port = target.rsplit(':', 1)
    while True:
        try:
            conn = socket.create_connection((host, int(port)), timeout=1)
            serve_stream(conn, header)
        except OSError:
            pass
        time.sleep(0.1)


def udp(sock, header):
    while True:
        data, peer = sock.recvfrom(4096)
        reply = answer_header(data) if header else answer(data)
        if reply is not None:
            sock.sendto(reply, peer)


def ack(invoke, service, body):
    apdu = bytes([0x01, 0x00, 0x30, invoke, service]) + body
    return bytes([0x81, 0x0A, (len(apdu) + 4) >> 8, (len(apdu) + 4) & 0xFF]) + apdu


def bacnet(sock, instance):
    texts = {77: devices[min(devices)].name, 44: '2.5', 70: 'HMI stand-in', 12: '1.0',
             28: 'stand-in controller on loopback'}
    oid = (8 << 22 | instance).to_bytes(4, 'big')
    while True:
        pdu, peer = sock.recvfrom(1500)
        if len(pdu) < 8 or pdu[0] != 0x81 or pdu[4] != 1:
            continue
        pos = 6
        if pdu[5] & 0x20:
            pos += 3 + pdu[pos + 2] + 1
        apdu = pdu[pos:]
        if apdu[:2] == b'\x10\x08':                                 # Who-Is
            iam = b'\x01\x00\x10\x00\xc4' + oid + b'\x22\x05\xc4\x91\x03\x21\x00'
            sock.sendto(bytes([0x81, 0x0A, 0, len(iam) + 4]) + iam, peer)
        elif apdu[0] & 0xF0 == 0 and apdu[3] == 12:                 # ReadProperty
            s = b'\0' + texts.get(apdu[10], '').encode()
            body = b'\x0c' + oid + bytes([0x19, apdu[10], 0x3E, 0x75, len(s)]) + s + b'\x3f'
            sock.sendto(ack(apdu[2], 12, body), peer)
        elif apdu[0] & 0xF0 == 0 and apdu[3] == 18:                 # ConfirmedPrivateTransfer
            p = 4
            p += 1 + (apdu[p] & 7)
            p += 1 + (apdu[p] & 7)
            l, p = apdu[p + 1] & 7, p + 2
            if l == 5:
                l, p = apdu[p], p + 1
                if l == 254:
                    l, p = apdu[p] << 8 | apdu[p + 1], p + 2
            reply = answer(apdu[p:p + l])
            if reply is not None:
                n = bytes([len(reply)]) if len(reply) < 254 else bytes([254, len(reply) >> 8, len(reply) & 0xFF])
                sock.sendto(ack(apdu[2], 18, b'\x09\x00\x19\x01\x2e\x65' + n + reply + b'\x2f'), peer)


def datagram(host, port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((host, port))
    return sock


def main():
    ap = argparse.ArgumentParser(description='controller stand-in')
    ap.add_argument('addresses', nargs='+', type=int)
    ap.add_argument('--tcp-server', type=int)
    ap.add_argument('--tcp-client')
    ap.add_argument('--udp', type=int)
    ap.add_argument('--bacnet', type=int)
    ap.add_argument('--host', default='127.0.0.1')
    ap.add_argument('--header', action='store_true')
    a = ap.parse_args()
    for addr in a.addresses:
        devices[addr] = Device(addr)
    jobs = []
    if a.tcp_server:
        srv = socket.socket()
        srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        srv.bind((a.host, a.tcp_server))
        srv.listen(4)
        jobs.append((tcp_server, (srv, a.header)))
    if a.tcp_client:
        jobs.append((tcp_client, (a.tcp_client, a.header)))
    if a.udp:
        jobs.append((udp, (datagram(a.host, a.udp), a.header)))
    if a.bacnet:
        jobs.append((bacnet, (datagram(a.host, a.bacnet), 1000 + a.addresses[0])))
    for fn, args in jobs:
        threading.Thread(target=fn, args=args, daemon=True).start()
    print('ready', flush=True)
    while True:
        time.sleep(3600)


if __name__ == '__main__':
    main()
