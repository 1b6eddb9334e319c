#!/usr/bin/env python3
"""Classic-screen copier stand-in (stubs/lan): a copier is a device, so this is not one; it answers
every request that src/Mail/ClassicWeb.cs makes under http://IP/wcd/, keeps its settings in memory,
and does the copier's real work: a counter report posted with AS_REP_H_BUT=Send goes out at once as
a mail through the SMTP server, port, STARTTLS, user and password it holds, the server's name looked
up through the DNS servers it holds.

    python3 classic.py IP ADMIN_PASSWORD

GET /_state shows the settings as JSON and POST /_reset puts back the first ones (for the tests).
"""
import html, json, re, secrets, smtplib, sys, threading, time
from email.message import EmailMessage
from http.server import ThreadingHTTPServer
from urllib.parse import urlsplit
from device import Handler, resolve, smtp_open

IP, ADMIN_PW = sys.argv[1], sys.argv[2]
CHANGED = ADMIN_PW not in ("1234567812345678", "12345678")   # the copier whose password was changed
SEAT_IDLE = 90   # seconds before an idle admin session gives up its seat


def first_state():
    st = {
        "device": {"DeviceName": "D320-" + IP.split(".")[-1], "DeviceAddress": "", "Location": "2F office",
                   "Admin": {"Name": "admin", "Address": "boss@office.example" if CHANGED else "",
                             "InternalTelephone": "", "Organization": "", "Department": ""}},
        "mail": {"Enable": "false", "ScanSending": "true", "StatusNotify": "true", "TotalCounterNotify": "true",
                 "ServerAddress": "0.0.0.0", "PortNo": "25", "SslTslPortNo": "465", "EncryptionSetting": "Off",
                 "ExpirationDate": "On", "CN": "Off", "KeyDirections": "Off", "Chain": "Off", "LapseConfirmation": "Off",
                 "TimeOut": "60", "LimitEnable": "false", "LimitSize": "", "BinEnable": "false", "DivisionSize": "",
                 "From": "", "PopBeforeSmtpSetting": "5", "AuthType": "None",
                 "Kerberos": "On", "Ntlm_v1": "On", "Digest_Md5": "On", "Cram_Md5": "On", "Login": "On", "Plain": "On",
                 "User": "", "Realm": "", "Password": ""},
        "tcpip": {"IpDefinitionMethod": "Direct", "IpAddress": IP, "Subnetmask": "255.255.255.0", "Gateway": "192.168.77.1",
                  "Dns": ["192.168.77.1", "0.0.0.0"] if CHANGED else ["0.0.0.0", "0.0.0.0"],
                  "HostName": "copier" + IP.split(".")[-1], "DomainName": "", "SpeedConfig": "Auto"},
        "report": {"ModelName": "D320", "DeviceName": "",
                   "Schedules": [{"CycleType": "Day", "Cycle": "1"}, {"CycleType": "Month", "Cycle": "1", "Date": "1"}],
                   "Addresses": [{"EmailAddress": "", "Eco": "On", "Schedule": [False, False]} for _ in range(3)]},
        "abbr": [],
        "counter": {"Total": 48213, "Copy": 30110, "Print": 18103},
        "sent": [],
    }
    if CHANGED:
        st["report"]["Addresses"][0] = {"EmailAddress": "test2@tree-mail.example", "Eco": "On", "Schedule": [False, True]}
    return st


lock = threading.Lock()
state = first_state()
sessions = {}          # cookie ID -> {"mode": None/"admin"/"public", "last": t, "token": str, "newabbr": bool}
seat = [None]          # the session holding the admin seat


def x(tag, v):
    return "<%s>%s</%s>" % (tag, html.escape(str(v), quote=False), tag)


def page(screen, sess, body, xsl="setting.xsl"):
    return ('<?xml version="1.0" encoding="UTF-8"?>\n<?xml-stylesheet type="text/xsl" href="%s"?>\n<MFP>%s%s%s%s</MFP>'
            % (xsl, x("ScreenName", screen), x("LoginMode", mode_name(sess)), x("Token", sess["token"]), body))


def mode_name(sess):
    return {"admin": "Admin", "public": "Public"}.get(sess["mode"], "None")


def item(code):
    return '<?xml version="1.0" encoding="UTF-8"?>\n<MFP><Result><Item Code="%s"/></Result></MFP>' % code


# ---- pages -------------------------------------------------------------------------------------

def machine_xml(sess):
    d = state["device"]
    a = "".join(x(k, d["Admin"][k]) for k in ("Name", "Address", "InternalTelephone", "Organization", "Department"))
    return page("a_environment_machine", sess, x("DeviceName", d["DeviceName"]) + x("DeviceAddress", d["DeviceAddress"])
                + "<UserContact>" + x("Location", d["Location"]) + "</UserContact><Admin>" + a + "</Admin>")


def send_xml(sess):
    m = state["mail"]
    g = lambda *ks: "".join(x(k, m[k]) for k in ks)
    return page("a_network_send", sess, "<MailSend>" + g("Enable", "ScanSending", "StatusNotify", "TotalCounterNotify",
                "ServerAddress", "PortNo", "SslTslPortNo", "EncryptionSetting")
                + "<VerificationStrength>" + g("ExpirationDate", "CN", "KeyDirections", "Chain", "LapseConfirmation") + "</VerificationStrength>"
                + g("TimeOut") + "<ServerLimit>" + x("Enable", m["LimitEnable"]) + x("LimitSize", m["LimitSize"]) + "</ServerLimit>"
                + "<BinaryDivision>" + x("Enable", m["BinEnable"]) + x("DivisionSize", m["DivisionSize"]) + "</BinaryDivision>"
                + g("From", "PopBeforeSmtpSetting") + "<Authentication>" + x("Type", m["AuthType"]) + "</Authentication>"
                + "<AuthSystemSetting>" + g("Kerberos", "Ntlm_v1", "Digest_Md5", "Cram_Md5", "Login", "Plain") + "</AuthSystemSetting>"
                + "<SmtpAuthSetting>" + g("User", "Realm") + "</SmtpAuthSetting>"
                + x("PasswordExist", "true" if m["Password"] else "false") + "</MailSend>")


def tcpip_xml(sess):
    t = state["tcpip"]
    dns = "".join(x("IpAddress", d) for d in t["Dns"])
    raw = "".join("<PortInfo>%s%s%s</PortInfo>" % (x("Index", i), x("Enable", "true"), x("PortNo", 9099 + i)) for i in (1, 2, 3))
    return page("a_network_tcpip", sess, "<Interface>" + x("Index", 1) + "<TcpipGeneral>" + x("Enable", "true") + x("Ipv6Enable", "On")
                + "<Address>" + x("IpDefinitionMethod", t["IpDefinitionMethod"]) + x("IpAddress", t["IpAddress"])
                + x("Subnetmask", t["Subnetmask"]) + x("Gateway", t["Gateway"])
                + "<AutoConfig>" + x("Index", 1) + x("Name", "AutoIP") + "</AutoConfig></Address>"
                + "<Ipv6Address>" + x("Auto", "On") + x("Dhcp", "On") + "</Ipv6Address>"
                + "<Dns>" + x("HostName", t["HostName"]) + x("DynamicDnsSetting", "Off") + x("Llmnr", "On")
                + x("DnsDomainAutoObtain", "Off") + x("DnsSearchDomainAutoObtain", "Off") + x("DomainName", t["DomainName"])
                + x("DnsServerAutoObtain", "Off") + "<ServerList>" + dns + "</ServerList>"
                + x("Ipv6DnsServerAutoObtain", "Off") + "<Ipv6ServerList>" + x("IpAddress", "::") + "</Ipv6ServerList></Dns>"
                + "</TcpipGeneral><Ethernet>" + x("SpeedConfig", t["SpeedConfig"]) + "</Ethernet><RawPort>" + raw + "</RawPort>"
                + "<Slp>" + x("Enable", "On") + "</Slp><Lpr>" + x("Enable", "On") + "</Lpr></Interface>")


def report_xml(sess):
    r = state["report"]
    s = "".join("<Schedule>%s%s</Schedule>" % (x("Index", i + 1), "".join(x(k, v) for k, v in sc.items()))
                for i, sc in enumerate(r["Schedules"]))
    a = "".join("<ReportAddress>%s%s%s%s</ReportAddress>" % (x("Index", i + 1), x("EmailAddress", ad["EmailAddress"]),
                x("EcoRelateInfo", ad["Eco"]), "".join(x("Schedule", "true" if on else "false") for on in ad["Schedule"]))
                for i, ad in enumerate(r["Addresses"]))
    return page("a_system_report", sess, "<CounterReport>" + x("ModelName", r["ModelName"]) + x("DeviceName", r["DeviceName"]) + s + a + "</CounterReport>")


def abbr_xml(sess):
    e = "".join("<Abbr>%s%s%s%s</Abbr>" % (x("No", a["No"]), x("Name", a["Name"]), x("Kind", "Email"), x("Address", a["Address"]))
                for a in state["abbr"])
    return page("abbr", sess, "<AbbrList>" + e + "</AbbrList>")


FORMS = {
    "PSL_AV_DIF_DEV": "AV_DIF_T_PLA AV_DIF_T_ADM AV_DIF_T_AML AV_DIF_T_INT AV_DIF_T_ONT AV_DIF_T_DPT AV_DIF_T_NAM AV_DIF_T_HML",
    "PSL_AN_ESM_SEN": "AN_ESM_H_PEX AN_ESM_C_ESD AN_ESM_S_SSE AN_ESM_S_SNF AN_ESM_S_TNF AN_ESM_T_SMP AN_ESM_S_TSL AN_ESM_T_POR "
                      "AN_ESM_T_POS AN_ESM_S_EXD AN_ESM_S_CND AN_ESM_S_KYD AN_ESM_S_CHD AN_ESM_S_LCD AN_ESM_S_TIM AN_ESM_S_MAX "
                      "AN_ESM_T_CAP AN_ESM_T_ADA AN_ESM_T_MAI AN_ESM_S_PBS AN_ESM_T_POP AN_ESM_C_SAU AN_ESM_S_AM1 AN_ESM_S_AM2 "
                      "AN_ESM_S_AM3 AN_ESM_S_AM4 AN_ESM_S_AM5 AN_ESM_S_AM6 AN_ESM_T_USE AN_ESM_P_PAS AN_ESM_T_REA AN_ESM_C_BIN AN_ESM_T_DIV",
    "PSL_AN_TCP_TCP": "AN_TCP_H_CHG AN_TCP_H_FRC{n} AN_TCP_S_TCP AN_TCP_S_SPE AN_TCP_S_IPD AN_TCP_H_AUT{n} AN_TCP_T_IPA "
                      "AN_TCP_T_SUB AN_TCP_T_DEF AN_TCP_S_IP6 AN_TCP_S_I6A AN_TCP_S_DH6 AN_TCP_H_RAW{n} AN_TCP_C_RAW{n} "
                      "AN_TCP_T_RAW{n} AN_TCP_T_HOS AN_TCP_S_DDN AN_TCP_S_LMN AN_TCP_S_DAO AN_TCP_S_SDAO AN_TCP_T_DOM{n} "
                      "AN_TCP_S_SAO AN_TCP_T_DNS{n} AN_TCP_S_I6SAO AN_TCP_T_I6DNS{n} AN_TCP_S_SLP AN_TCP_S_LPD",
    "PSL_AS_REP_REP": "AS_REP_H_BUT AS_REP_T_DVN AS_REP_R_SCH{n} AS_REP_T_IVD{n} AS_REP_T_IVW{n} AS_REP_S_DOW{n} "
                      "AS_REP_T_IVM{n} AS_REP_T_DOM{n} AS_REP_T_ADR{n} AS_REP_T_ECO{n} AS_REP_C_NOT{n}",
}


def xsl():
    # The screens' stylesheet: one form a setting, each field named as the copier's web screen names it.
    forms = "".join('<form method="post" action="a_user.cgi"><input type="hidden" name="func" value="%s"/>'
                    '<input type="hidden" name="h_token" value="{MFP/Token}"/>%s</form>\n'
                    % (f, "".join('<input name="%s"/>' % n.replace("{n}", "{position()}") for n in names.split()))
                    for f, names in FORMS.items())
    return ('<?xml version="1.0" encoding="UTF-8"?>\n<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">\n'
            '<xsl:template match="/"><html><body>\n' + forms + '</body></html></xsl:template>\n</xsl:stylesheet>\n')


# ---- the copier's work -------------------------------------------------------------------------

def send_report(name):
    """Mails the counter report to the report's addresses through the SMTP settings held now."""
    with lock:
        m, dns = dict(state["mail"]), list(state["tcpip"]["Dns"])
        to = [a["EmailAddress"] for a in state["report"]["Addresses"] if a["EmailAddress"]]
        count = dict(state["counter"])
    try:
        if m["Enable"] != "true":
            raise OSError("e-mail sending is off")
        addr = resolve(m["ServerAddress"], dns)
        if addr is None:
            raise OSError("cannot resolve %s through DNS %s" % (m["ServerAddress"], dns))
        s = smtp_open(m["ServerAddress"], addr, int(m["PortNo"]), "copier" + IP.split(".")[-1],
                      m["EncryptionSetting"] == "StartTls", int(m["TimeOut"] or 60))
        if m["AuthType"] == "SmtpAuthentication":
            s.login(m["User"], m["Password"])
        msg = EmailMessage()
        msg["From"], msg["To"], msg["Subject"] = m["From"], ", ".join(to), "Counter Report " + name
        msg.set_content("Device name: %s\nModel: %s\nIP address: %s\n\n%s\n" % (name, state["report"]["ModelName"], IP,
                        "\n".join("%s: %d" % kv for kv in count.items())))
        s.send_message(msg)
        s.quit()
        result = "sent"
    except (OSError, smtplib.SMTPException) as e:
        result = "failed: %s" % e
    with lock:
        state["sent"].append({"name": name, "to": to, "result": result, "at": time.time()})
    print("counter report", name, to, result, flush=True)


# ---- posted forms --------------------------------------------------------------------------------

def apply_device(f):
    d = state["device"]
    for k, n in (("Location", "AV_DIF_T_PLA"), ("DeviceName", "AV_DIF_T_NAM"), ("DeviceAddress", "AV_DIF_T_HML")):
        if n in f:
            d[k] = f[n]
    for k, n in (("Name", "AV_DIF_T_ADM"), ("Address", "AV_DIF_T_AML"), ("InternalTelephone", "AV_DIF_T_INT"),
                 ("Organization", "AV_DIF_T_ONT"), ("Department", "AV_DIF_T_DPT")):
        if n in f:
            d["Admin"][k] = f[n]
    return "Ok_1"


def apply_mail(f):
    m = state["mail"]
    m["Enable"] = "true" if "AN_ESM_C_ESD" in f else "false"
    m["AuthType"] = "SmtpAuthentication" if "AN_ESM_C_SAU" in f else "None"
    m["LimitEnable"] = "true" if f.get("AN_ESM_S_MAX") == "true" else "false"
    m["LimitSize"] = f.get("AN_ESM_T_CAP", "")
    m["BinEnable"] = "true" if "AN_ESM_C_BIN" in f else "false"
    m["DivisionSize"] = f.get("AN_ESM_T_DIV", "")
    for k, n in (("ScanSending", "S_SSE"), ("StatusNotify", "S_SNF"), ("TotalCounterNotify", "S_TNF"), ("ServerAddress", "T_SMP"),
                 ("EncryptionSetting", "S_TSL"), ("PortNo", "T_POR"), ("SslTslPortNo", "T_POS"), ("ExpirationDate", "S_EXD"),
                 ("CN", "S_CND"), ("KeyDirections", "S_KYD"), ("Chain", "S_CHD"), ("LapseConfirmation", "S_LCD"),
                 ("TimeOut", "S_TIM"), ("From", "T_MAI"), ("PopBeforeSmtpSetting", "T_POP"), ("Kerberos", "S_AM1"),
                 ("Ntlm_v1", "S_AM2"), ("Digest_Md5", "S_AM3"), ("Cram_Md5", "S_AM4"), ("Login", "S_AM5"), ("Plain", "S_AM6"),
                 ("User", "T_USE"), ("Realm", "T_REA")):
        if "AN_ESM_" + n in f:
            m[k] = f["AN_ESM_" + n]
    if f.get("AN_ESM_H_PEX") == "true":
        m["Password"] = f.get("AN_ESM_P_PAS", "")
    if "AN_ESM_T_ADA" in f:
        state["device"]["Admin"]["Address"] = f["AN_ESM_T_ADA"]
    return "Ok_1"


def apply_tcpip(f):
    t = state["tcpip"]
    for k, n in (("IpDefinitionMethod", "S_IPD"), ("IpAddress", "T_IPA"), ("Subnetmask", "T_SUB"), ("Gateway", "T_DEF"),
                 ("HostName", "T_HOS"), ("DomainName", "T_DOM0"), ("SpeedConfig", "S_SPE")):
        if "AN_TCP_" + n in f:
            t[k] = f["AN_TCP_" + n]
    t["Dns"] = [f.get("AN_TCP_T_DNS%d" % (i + 1), d) for i, d in enumerate(t["Dns"])]
    return "Ok_1"


def apply_report(f):
    r = state["report"]
    r["DeviceName"] = f.get("AS_REP_T_DVN", "")
    for j, sc in enumerate(r["Schedules"], 1):
        kind = f.get("AS_REP_R_SCH%d" % j)
        if kind == "1":
            r["Schedules"][j - 1] = {"CycleType": "Day", "Cycle": f.get("AS_REP_T_IVD%d" % j, "1")}
        elif kind == "2":
            r["Schedules"][j - 1] = {"CycleType": "Week", "Cycle": f.get("AS_REP_T_IVW%d" % j, "1"), "DayOfWeek": f.get("AS_REP_S_DOW%d" % j, "Mon")}
        elif kind == "3":
            r["Schedules"][j - 1] = {"CycleType": "Month", "Cycle": f.get("AS_REP_T_IVM%d" % j, "1"), "Date": f.get("AS_REP_T_DOM%d" % j, "1")}
    for i, a in enumerate(r["Addresses"], 1):
        if "AS_REP_T_ADR%d" % i in f:
            a["EmailAddress"] = f["AS_REP_T_ADR%d" % i]
            a["Eco"] = f.get("AS_REP_T_ECO%d" % i, "On")
            a["Schedule"] = ["AS_REP_C_NOT%d%d" % (i, j) in f for j in (1, 2)]
    if f.get("AS_REP_H_BUT") == "Send":
        threading.Thread(target=send_report, args=(r["DeviceName"] or r["ModelName"],), daemon=True).start()
    return "Ok_1"


ADMIN_FUNCS = {"PSL_AV_DIF_DEV": apply_device, "PSL_AN_ESM_SEN": apply_mail, "PSL_AN_TCP_TCP": apply_tcpip, "PSL_AS_REP_REP": apply_report}


class Copier(Handler):
    def session(self):
        m = re.search(r"(?:^|;\s*)ID=([A-Za-z0-9]+)", self.headers.get("Cookie", ""))
        sid = m.group(1) if m and m.group(1) in sessions else None
        new = None
        if sid is None:
            sid = new = secrets.token_hex(8)
            sessions[sid] = {"mode": None, "token": secrets.token_hex(6), "newabbr": False}
        s = sessions[sid]
        s["last"] = time.time()
        if seat[0] == sid and s["mode"] != "admin":
            seat[0] = None
        return sid, s, new

    def handle_request(self, method, f):
        path = urlsplit(self.path).path
        with lock:
            if path == "/_state":
                return self.reply(json.dumps(state, ensure_ascii=False, indent=1), "application/json")
            if path == "/_reset" and method == "POST":
                state.clear(); state.update(first_state()); sessions.clear(); seat[0] = None
                return self.reply("{}", "application/json")
            if not path.startswith("/wcd/"):
                return self.reply("<html><body>Not Found</body></html>", "text/html", status=404)
            sid, s, new = self.session()
            body, ctype = self.answer(path[5:], method, f, sid, s)
        self.reply(body, ctype, cookie=new and "ID=%s; path=/wcd/" % new)

    def answer(self, name, method, f, sid, s):
        admin = s["mode"] == "admin"
        if name == "login.xml":
            return ('<?xml version="1.0" encoding="UTF-8"?>\n<?xml-stylesheet type="text/xsl" href="login.xsl"?>\n'
                    '<MFP><ScreenName>login</ScreenName><Form action="login.cgi"/><Form action="ulogin.cgi"/></MFP>'), "text/xml"
        if name == "index.html":
            return ('<html><head><title>Web Connection</title></head><body>'
                    '<script>location.href="login.xml";</script></body></html>'), "text/html"
        if name.endswith(".xsl"):
            return xsl(), "text/xml"
        if name == "login.cgi":
            holder = sessions.get(seat[0])
            if holder is not None and seat[0] != sid and time.time() - holder["last"] < SEAT_IDLE:
                return item("Err_AnotherLogin"), "text/xml"
            if f.get("password") != ADMIN_PW or f.get("R_ADM") != "AdminAdmin":
                s["mode"] = None
                return item("Err_LoginPassword"), "text/xml"
            s["mode"], s["token"], seat[0] = "admin", secrets.token_hex(6), sid
            return item("Ok_Login"), "text/xml"
        if name == "ulogin.cgi":
            if f.get("Mode") != "Public":
                return item("Err_Login"), "text/xml"
            s["mode"], s["token"] = "public", secrets.token_hex(6)
            return item("Ok_Login"), "text/xml"
        if name == "a_system_counter.xml":
            return page("a_system_counter", s, "<Counter>" + "".join(x(k, v) for k, v in state["counter"].items()) + "</Counter>"), "text/xml"
        if name in ("user.cgi", "a_user.cgi") and f.get("func") == "PSL_ACO_LGO":
            s["mode"], s["newabbr"] = None, False
            if seat[0] == sid:
                seat[0] = None
            return item("Ok_Logout"), "text/xml"
        if name == "abbr.xml":
            return (abbr_xml(s) if s["mode"] else page("login", s, "")), "text/xml"
        if name == "scan.cgi" and s["mode"]:
            if f.get("func") == "PSL_C_ABR_NEW":
                s["newabbr"], s["token"] = True, secrets.token_hex(6)
                return item("Ok_1"), "text/xml"
            if f.get("func") == "PSL_C_A_EML_PTR" and s["newabbr"]:
                if f.get("h_token") != s["token"]:
                    return item("Err_Token"), "text/xml"
                if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", f.get("T_ADD", "")):
                    return item("Err_Address"), "text/xml"
                state["abbr"].append({"No": max([a["No"] for a in state["abbr"]] + [0]) + 1, "Name": f.get("T_NAM", ""), "Address": f["T_ADD"]})
                s["newabbr"] = False
                return item("Ok_1"), "text/xml"
            return item("Err_1"), "text/xml"
        if name == "abbr_edit.xml" and s["newabbr"]:
            return page("abbr_edit", s, x("Kind", "Email") + x("Func", "PSL_C_A_EML_PTR")), "text/xml"
        if not admin:
            return page("login", s, ""), "text/xml"
        if name == "a_environment_machine.xml":
            return machine_xml(s), "text/xml"
        if name == "a_network_send.xml":
            return send_xml(s), "text/xml"
        if name == "a_network_tcpip.xml":
            return tcpip_xml(s), "text/xml"
        if name == "a_system_report.xml":
            return report_xml(s), "text/xml"
        if name == "waitmsg":   # the TCP/IP change is applied: the screen offers its end button
            return '<html><body><form action="a_user.cgi"><input type="hidden" name="waitend" value="true"/></form></body></html>', "text/html"
        if name == "progress":
            return item(s.pop("result", "Ok_1")), "text/xml"
        if name == "a_user.cgi":
            if f.get("waitend") == "true":
                return item(s.pop("result", "Ok_1")), "text/xml"
            func = f.get("func")
            if func == "PSL_AV_CSA_CSA":
                ok = re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", f.get("AV_DIF_H_AMA", ""))
                return item("Ok_1" if ok else "Err_AddressFormat"), "text/xml"
            if func in ADMIN_FUNCS:
                if f.get("h_token") != s["token"]:
                    return item("Err_Token"), "text/xml"
                s["result"] = ADMIN_FUNCS[func](f)
                if func == "PSL_AN_TCP_TCP":
                    return "<MFP><RedirectUrl>waitmsg</RedirectUrl></MFP>", "text/xml"
                if func == "PSL_AS_REP_REP":
                    return "<MFP><RedirectUrl>progress</RedirectUrl></MFP>", "text/xml"
                return item(s.pop("result")), "text/xml"
        return item("Err_1"), "text/xml"


if __name__ == "__main__":
    ThreadingHTTPServer((IP, 80), Copier).serve_forever()
