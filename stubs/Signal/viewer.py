#!/usr/bin/env python3
"""Plays the viewer's part of a ZalviZo session (in the product a web page, not part of these sources)
against relay.py.

  python3 viewer.py ws://127.0.0.1:PORT/ DEVICEID

Each stdin line is one JSON message sent to the host as is, e.g.
  {"t":"req","name":"Ana","dev":"web","pass":"123456"}   {"t":"clip","text":"hi"}   {"t":"bye"}
Each message from the host is printed as one JSON line. An offer is answered with a UDP port on
127.0.0.1, and every RTP packet arriving there is printed as {"rtp":{m, pt, seq, ts, ext, len, p0, p1}}:
ext is the header-extension block in hex, p0 and p1 the first two payload bytes.
"""
import base64, json, os, socket, struct, sys, threading
from urllib.parse import urlparse
sys.dont_write_bytecode = True   # no __pycache__ beside the stubs
from relay import Peer, recv_exact


def out(o):
    print(json.dumps(o), flush=True)


def rtp(sock):
    while True:
        p = sock.recv(65536)
        off = 12 + 4 * (p[0] & 0x0F)
        ext = b""
        if p[0] & 0x10:
            n = struct.unpack(">H", p[off + 2:off + 4])[0]
            ext, off = p[off:off + 4 + 4 * n], off + 4 + 4 * n
        body = p[off:]
        out({"rtp": {"m": p[1] >> 7, "pt": p[1] & 0x7F, "seq": struct.unpack(">H", p[2:4])[0],
                     "ts": struct.unpack(">I", p[4:8])[0], "ext": ext.hex(), "len": len(body),
                     "p0": body[0], "p1": body[1] if len(body) > 1 else -1}})


def main():
    u = urlparse(sys.argv[1])
    s = socket.create_connection((u.hostname, u.port))
    key = base64.b64encode(os.urandom(16)).decode()
    s.sendall(("GET /view/%s HTTP/1.1\r\nHost: %s:%d\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
               "Sec-WebSocket-Key: %s\r\nSec-WebSocket-Version: 13\r\n\r\n" % (sys.argv[2], u.hostname, u.port, key)).encode())
    resp = b""
    while b"\r\n\r\n" not in resp:
        resp += recv_exact(s, 1)
    if b" 101 " not in resp.split(b"\r\n")[0]:
        out({"t": "error", "status": resp.split(b"\r\n")[0].decode()})
        return
    ws = Peer(s, masked=True)

    def send_stdin():
        for line in sys.stdin:
            if line.strip():
                ws.send(line.strip())

    threading.Thread(target=send_stdin, daemon=True).start()
    while (m := ws.recv()) is not None:
        o = json.loads(m)
        out(o)
        if o.get("t") == "offer":
            udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
            udp.bind(("127.0.0.1", 0))
            threading.Thread(target=rtp, args=(udp,), daemon=True).start()
            sdp = "v=0\r\no=- 0 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" \
                  "m=video %d RTP/AVP 96\r\na=recvonly\r\n" % udp.getsockname()[1]
            ws.send(json.dumps({"t": "answer", "sdp": sdp}))
    out({"t": "closed"})
    os._exit(0)


if __name__ == "__main__":
    main()
