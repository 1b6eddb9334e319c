#!/usr/bin/env python3
"""Canon Remote UI stand-in (stubs/lan): a copier is a device, so this is not one; it answers every
request that src/Mail/CanonMail.cs makes on http://IP:8000, keeps its settings in memory, and does
the copier's real work: the login checks the PIN that the client encrypted with the page's RSA key
(openssl does the RSA), and the connection check connects to the SMTP server it holds (its name
looked up through the DNS servers it has applied), does STARTTLS and AUTH, and reports the code.

    python3 canon.py IP ADMIN_ID PIN

GET /_state shows the settings as JSON and POST /_reset puts back the first ones (for the tests).
"""
import base64, html, json, os, re, secrets, smtplib, ssl, subprocess, sys, tempfile, threading
from http.server import ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from device import Handler, resolve, smtp_open

IP, ADMIN_ID, PIN = sys.argv[1], sys.argv[2], sys.argv[3]
CHANGED = (ADMIN_ID, PIN) != ("Administrator", "7654321")
KEY = os.path.join(tempfile.mkdtemp(prefix="canon-"), "key.pem")
subprocess.run(["openssl", "genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048", "-out", KEY], check=True, capture_output=True)
PUBLIC = subprocess.run(["openssl", "pkey", "-in", KEY, "-pubout"], check=True, capture_output=True, text=True).stdout.strip()
MAIL_KEYS = ("SMTP", "SMTPTXPN", "EMAIL", "PopBfrSmtpUse", "SmtpAuthUse", "SmtpAuthUrName", "SmtpAuthEncryp", "SmtpAuthDisp")
NET_KEYS = ("IPAdrs", "Subnet", "Gateway", "DNS", "DNS2", "DHCP", "RARP", "BOOTP", "V4DnsSv")


def first_state():
    mail = dict(zip(MAIL_KEYS, ("", "25", "", "0", "0", "", "0", "0")))
    book = {1: {"tp": "2", "nm": "info", "ad": "info@office.example"}}
    if CHANGED:
        mail.update(SMTP="mail.oldisp.example", EMAIL="scan@oldisp.example", SmtpAuthUse="1", SmtpAuthUrName="scan@oldisp.example")
        book[2] = {"tp": "2", "nm": "test2", "ad": "test2@tree-mail.example"}
    net = dict(zip(NET_KEYS, (IP, "255.255.255.0", "192.168.77.1", "0.0.0.0", "0.0.0.0", "2", "2", "2", "2")))
    return {"mail": mail, "password": "scan-old" if CHANGED else "", "net": net, "applied": dict(net),
            "pending": False, "book": book, "checks": []}


lock = threading.Lock()
state = first_state()
sessions = {}   # cookie -> {"challenge": str, "admin": bool, "token": str}


def inputs(d):
    return "".join('<input type="hidden" name="%s" value="%s">\n' % (k, html.escape(v)) for k, v in d.items())


def form(action, d):
    return '<form name="SUBMIT_FORM" method="post" action="%s">\n%s</form>' % (action, inputs(d))


def doc(title, body):
    return '<!DOCTYPE html><html><head><title>Remote UI: %s</title></head><body>\n%s\n</body></html>' % (title, body)


def login_page(s):
    return doc("Login", '<form name="LoginForm" method="post" action="/login">\n<input type="hidden" name="CHALLENGE" value="%s">\n'
               '<input type="text" name="USERNAME" value=""><input type="password" name="PASSWORD_T" value="">\n'
               '<input type="hidden" name="PK" value="">\n</form>\n<textarea id="pk" style="display:none">%s</textarea>'
               % (s["challenge"], PUBLIC))


def check_pin(f, s):
    """PASSWORD is base64 of RSA PKCS#1 v1.5 over the PIN followed by the challenge."""
    try:
        sealed = base64.b64decode(f.get("PASSWORD", ""))
        out = subprocess.run(["openssl", "pkeyutl", "-decrypt", "-inkey", KEY, "-pkeyopt", "rsa_padding_mode:pkcs1"],
                             input=sealed, capture_output=True, check=True).stdout
    except (ValueError, subprocess.CalledProcessError):
        return False
    return (f.get("CHALLENGE") == s["challenge"] and f.get("USERNAME") == ADMIN_ID
            and out == (PIN + s["challenge"]).encode("utf-8"))


def connect_check():
    """The copier's own SMTP connection check; returns the Remote UI's result code."""
    with lock:
        m, pw, dns = dict(state["mail"]), state["password"], [state["applied"]["DNS"], state["applied"]["DNS2"]]
    addr = resolve(m["SMTP"], dns) if m["SMTP"] else None
    if addr is None:
        return "-34"
    helo = "canon" + IP.split(".")[-1]
    try:
        s = smtp_open(m["SMTP"], addr, int(m["SMTPTXPN"] or 25), helo, m["SmtpAuthEncryp"] == "1")
    except ssl.SSLError:
        return "-35"
    except OSError:
        return "-12"
    try:
        if m["SmtpAuthUse"] == "1":
            try:
                s.login(m["SmtpAuthUrName"], pw)
            except smtplib.SMTPException:
                return "-23"
        s.quit()
        return "0"
    except (OSError, smtplib.SMTPException):
        return "-12"


def book_list(page):
    first = (page - 1) * 18 + 1
    rows = ",".join('%d:{tp:%s,nm:"%s",ad:"%s"}' % (n, e["tp"], e["nm"].replace('"', "'"), e["ad"].replace('"', "'"))
                    for n, e in sorted(state["book"].items()) if first <= n < first + 18)
    return "<script>\nvar adrsList = {%s};\n</script>" % rows


class RemoteUI(Handler):
    def reply(self, body, cookie=None, ctype="text/html; charset=UTF-8"):
        Handler.reply(self, body, ctype, cookie and "sessionid=%s; path=/" % cookie)

    def handle_request(self, method, f):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
        if u.path == "/_state":
            with lock:
                return self.reply(json.dumps(state, ensure_ascii=False, indent=1), ctype="application/json")
        if u.path == "/_reset" and method == "POST":
            with lock:
                state.clear(); state.update(first_state()); sessions.clear()
            return self.reply("{}", ctype="application/json")
        m = re.search(r"(?:^|;\s*)sessionid=([0-9a-f]+)", self.headers.get("Cookie", ""))
        sid, new = (m.group(1), None) if m and m.group(1) in sessions else (None, secrets.token_hex(8))
        if new:
            sid = new
            sessions[sid] = {"challenge": secrets.token_hex(8), "admin": False, "token": str(secrets.randbelow(10 ** 9))}
        s = sessions[sid]
        if u.path == "/rps/cdntwkem.cgi" and f.get("Flag") == "Exec_SmtpConnect" and s["admin"]:
            if f.get("Token") != s["token"]:
                return self.reply(doc("Error", '<div class="ErrorMessage">Token error</div>'), new)
            code = connect_check()   # outside the lock: it talks to the mail server
            with lock:
                state["checks"].append(code)
            return self.reply(doc("E-Mail", '<script>var smtpConChkRet = "%s";</script>' % code), new)
        with lock:
            self.reply(self.answer(u.path, q, method, f, s, sid), new)

    def answer(self, path, q, method, f, s, sid):
        if path == "/login" and method == "POST":
            if check_pin(f, s):
                s["admin"], s["token"] = True, str(secrets.randbelow(10 ** 9))
                return doc("Portal", '<a href="/rps/">Remote UI</a>')
            s["challenge"] = secrets.token_hex(8)
            return login_page(s)
        if path in ("/logout", "/rps/logout.cgi"):
            sessions.pop(sid, None)
            return doc("Logout", "Logged out.")
        if not s["admin"]:
            s["challenge"] = secrets.token_hex(8)
            return login_page(s)
        token_ok = f.get("Token") == s["token"]
        if path in ("/", "/rps/", "/rps/nativetop.cgi", "/address", "/rps/asublist.cgi", "/rps/alframe.cgi"):
            return doc("Portal", '<a href="/rps/nativetop.cgi">Settings</a> <a href="/address">Address Book</a>')
        if path == "/rps/cdntwkem.cgi":
            if method == "POST" and f.get("Flag") == "Exec_Data":
                if not token_ok:
                    return doc("Error", '<div class="ErrorMessage">Token error</div>')
                if not f.get("SMTPTXPN", "").isdigit() or (f.get("EMAIL") and not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", f["EMAIL"])):
                    return doc("Error", '<div class="ErrorMessage">The value entered is not valid.</div>')
                state["mail"].update({k: f[k] for k in MAIL_KEYS if k in f})
                if f.get("SmtpAuthPasswd_Chk") == "1":
                    state["password"] = f.get("SmtpAuthPasswd", "")
            d = {"Token": s["token"], "Flag": "", "PageFlag": "", "CoreNXAction": "", "CoreNXPage": "", "Dummy": ""}
            d.update(state["mail"]); d.update(SmtpAuthPasswd="", SmtpAuthPasswd_Chk="0")
            return doc("E-Mail/I-Fax", form("./cdntwkem.cgi", d))
        if path == "/NetworkSettings/page/":
            if method == "POST" and f.get("Flag") == "Exec_Data":
                if not token_ok:
                    return doc("Error", '<div class="ErrorMessage">Token error</div>')
                state["net"].update({k: f[k] for k in NET_KEYS if k in f})
                state["pending"] = state["net"] != state["applied"]
            if q.get("PageFlag") == "c_nip.tpl" or method == "POST":
                d = dict(state["net"]); d.update(Token=s["token"], Flag="", PageFlag="", FuncTypeFlag="", CoreNXAction="", CoreNXPage="", Dummy="")
                return doc("TCP/IPv4 Settings", form("./", d))
            return doc("Network", '<a href="?Flag=Init_Data&PageFlag=c_nip.tpl&FuncTypeFlag=Ipv4Setting_Page">TCP/IPv4</a>')
        if path == "/rps/cnwupdt.cgi":
            if method == "POST" and f.get("Notify") == "1" and token_ok:
                state["applied"], state["pending"] = dict(state["net"]), False
            dyn = "1" if state["pending"] else "0"
            return doc("Apply Settings Changes", '<script>var isRunning = ("1" == "0");\nvar isReboot = ("1" == "0");\n'
                       'var isDynamic = ("1" == "%s");</script>\n%s' % (dyn, form("./cnwupdt.cgi", {"Token": s["token"], "Flag": "Init_Data"})))
        if path == "/rps/albody.cgi" and f.get("AID") == "11":
            return doc("Address Book", book_list(int(f.get("AFION") or 1)) + form("./albody.cgi", {"Token": s["token"]}))
        if path == "/rps/aprop.cgi" and token_ok:
            n = int(f.get("AIDX") or 0)
            title = "Register New Destination" if 1 <= n <= 200 and n not in state["book"] else "Edit Destination"
            return doc(title, "<h1>%s</h1>" % title + form("./anewadrs.cgi", {"Token": s["token"], "AIDX": str(n)}))
        if path == "/rps/anewadrs.cgi" and token_ok:
            n = int(f.get("AIDX") or 0)
            if 1 <= n <= 200 and n not in state["book"] and re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", f.get("AAD1", "")):
                state["book"][n] = {"tp": "2", "nm": f.get("ANAME", ""), "ad": f["AAD1"]}
            return doc("Address Book", '<a href="./alframe.cgi">OK</a>')
        return doc("Error", '<div class="ErrorMessage">This page cannot be displayed.</div>')


if __name__ == "__main__":
    ThreadingHTTPServer((IP, 8000), RemoteUI).serve_forever()
