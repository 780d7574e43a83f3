#!/usr/bin/env python3
"""Stand-in for ZalviZo's signalling server (a cloud service that is not part of these sources): a small
WebSocket relay between one host and one viewer, on 127.0.0.1.

  python3 relay.py PORT

ws://127.0.0.1:PORT/host/<id> is the host (a new one replaces the old), ws://127.0.0.1:PORT/view/<id> a
viewer of that id: it gets {"t":"offline"} when no such host is there, {"t":"busy"} while another
viewer is, else the host's last "state" message. Text messages pass unchanged between the two, except
that the viewer's "req" gets the viewer's "ip". A viewer that leaves is reported to the host as {"t":"bye"}; a host that leaves ends the
viewer's connection. Python standard library only; viewer.py uses its WebSocket helpers.
"""
import base64, hashlib, json, os, socket, socketserver, struct, sys, threading

GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


def recv_exact(s, n):
    b = b""
    while len(b) < n:
        c = s.recv(n - len(b))
        if not c:
            raise EOFError
        b += c
    return b


class Peer:
    """One WebSocket end; masked is True on the client side (RFC 6455 5.3)."""

    def __init__(self, sock, masked=False):
        self.sock, self.masked, self.lock = sock, masked, threading.Lock()

    def send_frame(self, p, op=1):
        n = len(p)
        mb = 0x80 if self.masked else 0
        h = bytes([0x80 | op])
        h += bytes([mb | n]) if n < 126 else bytes([mb | 126]) + struct.pack(">H", n) if n < 65536 else bytes([mb | 127]) + struct.pack(">Q", n)
        if self.masked:
            m = os.urandom(4)
            h += m
            p = bytes(b ^ m[i % 4] for i, b in enumerate(p))
        with self.lock:
            self.sock.sendall(h + p)

    def send(self, text):
        try:
            self.send_frame(text.encode())
        except OSError:
            pass

    def recv(self):
        """The next text message, or None once the connection closes. Pings are answered."""
        data = b""
        try:
            while True:
                h = recv_exact(self.sock, 2)
                op, n = h[0] & 0x0F, h[1] & 0x7F
                if n == 126:
                    n = struct.unpack(">H", recv_exact(self.sock, 2))[0]
                elif n == 127:
                    n = struct.unpack(">Q", recv_exact(self.sock, 8))[0]
                mask = recv_exact(self.sock, 4) if h[1] & 0x80 else None
                p = recv_exact(self.sock, n)
                if mask:
                    p = bytes(b ^ mask[i % 4] for i, b in enumerate(p))
                if op == 8:
                    return None
                if op == 9:
                    self.send_frame(p, 0xA)
                elif op in (0, 1, 2):
                    data += p
                    if h[0] & 0x80:
                        return data.decode()
        except (EOFError, OSError):
            return None

    def close(self):
        try:
            self.sock.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass


room = {"host": None, "id": None, "viewer": None, "state": '{"t":"state"}'}
lock = threading.Lock()


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        s = self.request
        req = b""
        while b"\r\n\r\n" not in req:
            c = s.recv(4096)
            if not c:
                return
            req += c
        lines = req.decode("latin-1").split("\r\n")
        hdr = {k.strip().lower(): v.strip() for k, _, v in (l.partition(":") for l in lines[1:] if ":" in l)}
        acc = base64.b64encode(hashlib.sha1((hdr.get("sec-websocket-key", "") + GUID).encode()).digest()).decode()
        s.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                   "Sec-WebSocket-Accept: " + acc + "\r\n\r\n").encode())
        parts = lines[0].split(" ")[1].strip("/").split("/")
        role, rid = parts[0], parts[1] if len(parts) > 1 else ""
        me = Peer(s)
        if role == "host":
            self.host(me, rid)
        elif role == "view":
            self.viewer(me, rid)

    def host(self, me, rid):
        with lock:
            room["host"], room["id"] = me, rid
        while (m := me.recv()) is not None:
            if json.loads(m).get("t") == "state":
                room["state"] = m
            v = room["viewer"]
            if v:
                v.send(m)
        with lock:
            if room["host"] is not me:
                return
            room["host"], v = None, room["viewer"]
        if v:
            v.close()

    def viewer(self, me, rid):
        with lock:
            why = "offline" if room["host"] is None or room["id"] != rid else "busy" if room["viewer"] else ""
            if not why:
                room["viewer"] = me
                me.send(room["state"])
        if why:
            me.send(json.dumps({"t": why}))
            me.close()
            return
        while (m := me.recv()) is not None:
            try:
                o = json.loads(m)
            except ValueError:
                continue
            if isinstance(o, dict) and o.get("t") == "req":
                o["ip"] = self.client_address[0]
                m = json.dumps(o)
            h = room["host"]
            if h:
                h.send(m)
        with lock:
            if room["host"]:
                room["host"].send(json.dumps({"t": "bye"}))
            if room["viewer"] is me:
                room["viewer"] = None


class Relay(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with Relay(("127.0.0.1", int(sys.argv[1])), Handler) as srv:
        print(json.dumps({"ready": srv.server_address[1]}), flush=True)
        srv.serve_forever()
