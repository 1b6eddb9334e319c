"""What the copier stand-ins (classic.py, canon.py) do alike: look a name up through the copier's
own DNS servers, open an SMTP session the way a copier does, and answer HTTP with a body."""
import re, smtplib, ssl, subprocess
from http.server import BaseHTTPRequestHandler
from urllib.parse import parse_qs


def resolve(host, servers):
    """The IPv4 address of host through the first of servers that knows it, or None."""
    if re.fullmatch(r"\d+\.\d+\.\d+\.\d+", host):
        return host
    for d in servers:
        if d in ("", "0.0.0.0"):
            continue
        out = subprocess.run(["dig", "+short", "+time=2", "+tries=1", "@" + d, "A", host], capture_output=True, text=True).stdout
        found = [l for l in out.split() if re.fullmatch(r"\d+\.\d+\.\d+\.\d+", l)]
        if found:
            return found[0]
    return None


def smtp_open(host, addr, port, helo, starttls, timeout=20):
    """Connects to addr (host's address), says EHLO and, when asked, starts TLS checking host's
    certificate; ssl.SSLError and OSError reach the caller."""
    s = smtplib.SMTP(timeout=timeout)
    s.connect(addr, port)
    s._host = host            # the name the server's certificate must hold
    s.ehlo(helo)
    if starttls:
        s.starttls(context=ssl.create_default_context())
        s.ehlo(helo)
    return s


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *a):
        print("%s %s" % (self.address_string(), fmt % a), flush=True)

    def reply(self, body, ctype, cookie=None, status=200):
        b = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(b)))
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.end_headers()
        self.wfile.write(b)

    def do_GET(self):
        self.handle_request("GET", {})

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        self.handle_request("POST", {k: v[0] for k, v in parse_qs(self.rfile.read(n).decode("utf-8"), keep_blank_values=True).items()})
