/*
 * Drives a copier's web admin pages over plain HTTP on port 8000 to log in, read and rewrite the
 * e-mail (SMTP) settings form, fill in missing DNS, apply pending network changes, run the
 * copier's own SMTP connect check and add one-touch e-mail destinations. Login fetches the login
 * page, RSA-encrypts the PIN plus the page's challenge, posts it, then opens the top and network
 * pages so the e-mail form can be read. The first form read is kept in snap for Rollback and
 * ExistingMail. Every write first reads the page afresh so its current Token and hidden fields are
 * sent back, with a new Dummy value on each request. All requests go through the one Web instance
 * w, which Login replaces, and Login must succeed before the other operations are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading;

namespace Syderio.Mail
{
    // 캐논 imageRUNNER ADVANCE — 복사기 안의 '메일 설정' 화면을 HTTP로 직접 다룹니다.
    class CanonMail : ICopierMail
    {
        /// <summary>
        /// FactoryUser is the user name Login falls back to when the password string has no "user/"
        /// prefix; FactoryPws joins the pair in that same "user/pin" form.
        /// </summary>
        const string FactoryUser = "Administrator", FactoryPin = "7654321";
        /// <summary>
        /// Already carries a query string, which is why ReadForm can append "&amp;Dummy=" directly.
        /// </summary>
        const string PageUrl = "/rps/cdntwkem.cgi?Flag=Init_Data&PageFlag=c_rnet.tpl&FuncTypeFlag=EmailAdrs_Page";
        const string NetBase = "/NetworkSettings/page/";   // TCP/IP(DNS) 설정 화면 쪽
        /// <summary>
        /// Maps each copier IP to the last password string that got as far as an open e-mail form;
        /// it is static and shared by all instances, so every access is under its lock.
        /// </summary>
        static readonly Dictionary<string, string> goodCred
            = new Dictionary<string, string>();

        readonly string ip, root;
        Web w = new Web();
        public string Host = Whois.SmtpHost;
        public int    Port = Whois.SmtpPort;
        bool mayHoldSeat;                 // 로그인/폼을 받은 뒤부터 — 그 전 끊김은 종료를 남기지 않습니다
        Dictionary<string, string> snap;   // 처음 읽은 이메일 설정 — 되돌리기용
        string lastEmail, lastPw;         // 연결 확인과 다시 넣기에 쓰는 마지막 이메일 설정
        /// <summary>
        /// The password string of the latest Login call, stored before the attempt runs, whether or
        /// not it succeeds; ApplyNetwork reuses it to log in again.
        /// </summary>
        string cred;
        /// <summary>
        /// Set after the first BookPage so the address-book opening requests run once per instance.
        /// </summary>
        bool bookOpen;

        /// <summary>
        /// True only when the login post answers with the login form again.
        /// </summary>
        public bool WrongPassword { get; private set; }
        public string UsedPw { get; set; }
        /// <summary>
        /// These capability flags are fixed: only the copier's connect check is offered, and
        /// counter mail is not.
        /// </summary>
        public bool SendsCounterTest { get { return false; } }
        public bool ConnectTestOnly { get { return true; } }
        public bool SupportsExtras { get { return true; } }
        public bool SupportsCounter { get { return false; } }
        public string[] FactoryPws { get { return new[] { FactoryUser + "/" + FactoryPin }; } }

        public CanonMail(string ip) { this.ip = ip; root = "http://" + ip + ":8000"; }

        /// <summary>
        /// Milliseconds since the Unix epoch as text, so each request's Dummy differs; two calls
        /// within the same millisecond give the same value.
        /// </summary>
        static string Ms() => ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();

        /// <summary>
        /// Null-safe; true when the page contains an input named CHALLENGE.
        /// </summary>
        static bool IsLoginPage(string page) => Regex.IsMatch(page ?? "", @"name\s*=\s*""CHALLENGE""");

        public bool IsCanon()
        {
            try
            {
                // True when the root page is the login page or mentions "/rps/" or "Remote UI"
                // (case-insensitive); any request error is logged and gives false.
                string p = w.Get(root + "/", 8000);
                // 로그인 페이지는 hidden input "CHALLENGE"로 알아봅니다.
                return IsLoginPage(p) || p.IndexOf("/rps/", StringComparison.OrdinalIgnoreCase) >= 0
                                      || p.IndexOf("Remote UI", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception e) { Log.W("캐논 화면 확인 안 됨: " + e.Message); return false; }
        }

        // 비밀번호는 공개키(RSA)로 암호화해 보냅니다.
        public string Login(string adminPw)
        {
            // Splitting example: "admin/1234" gives user "admin" and pin "1234"; "/1234" keeps
            // FactoryUser with pin "1234"; a string with no slash is all pin; null becomes an
            // empty pin.
            string user = FactoryUser, pin = adminPw ?? "";
            int cut = pin.IndexOf('/');
            if (cut >= 0) { if (cut > 0) user = pin.Substring(0, cut).Trim(); pin = pin.Substring(cut + 1).Trim(); }
            // cred is recorded before any request, so a relogin inside ApplyNetwork repeats
            // exactly this string.
            WrongPassword = false; cred = adminPw;
            SindohWeb.Pace();
            try
            {
                // A fresh Web per login, so nothing from the previous instance, headers included,
                // carries over.
                w = new Web();
                string page = w.Get(root + "/", 15000);
                // The value must follow name="CHALLENGE" inside the same tag; if the attributes
                // are in the other order, this yields "".
                string ch = Regex.Match(page, @"name\s*=\s*""CHALLENGE""[^>]*value\s*=\s*""([^""]*)""").Groups[1].Value;
                // pub is the base64 body between the PEM markers, still containing line breaks.
                string pub = Regex.Match(page, "-----BEGIN PUBLIC KEY-----(.*?)-----END PUBLIC KEY-----", RegexOptions.Singleline).Groups[1].Value;
                // 복사기가 한창 바쁠 때 로그인 화면을 끝내 주지 않는 일이 있습니다.
                // 잠깐 쉬고 한 번만 더 — 그러고도 없으면 비밀번호 없이 진행합니다.
                if (ch == "" || pub == "")
                {
                    // Waits three seconds and retries once with another new Web instance.
                    Thread.Sleep(3000);
                    w = new Web();
                    page = w.Get(root + "/", 15000);
                    ch = Regex.Match(page, @"name\s*=\s*""CHALLENGE""[^>]*value\s*=\s*""([^""]*)""").Groups[1].Value;
                    pub = Regex.Match(page, "-----BEGIN PUBLIC KEY-----(.*?)-----END PUBLIC KEY-----", RegexOptions.Singleline).Groups[1].Value;
                }
                // Without both values nothing is posted; Login still opens the pages, and ReadForm
                // alone decides success.
                if (ch == "" || pub == "") Log.W("캐논 로그인 화면 없음 → 비밀번호 없이 진행");
                else
                {
                    // Whitespace is stripped and the DER decoded; every INTEGER is collected, and
                    // the modulus and exponent are taken as the last two, as in a public-key
                    // structure whose only INTEGERs are n and e.
                    var der = DerInts(Convert.FromBase64String(Regex.Replace(pub, @"\s", "")));
                    var rsa = new RSACryptoServiceProvider();
                    // Trim0 removes the leading zero sign byte, e.g. a 257-byte modulus starting
                    // 00 becomes 256 bytes.
                    rsa.ImportParameters(new RSAParameters { Modulus = Trim0(der[der.Count - 2]), Exponent = Trim0(der[der.Count - 1]) });
                    // The challenge is appended straight after the pin, so the ciphertext belongs
                    // to this page's challenge only.
                    string enc = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(pin + ch), false));   // PKCS#1 v1.5
                    // Mirrors the login page's fields; PK returns the key with its PEM markers
                    // restored.
                    var f = new Dictionary<string, string> {
                        { "CHALLENGE", ch }, { "URI", "/" }, { "policy", "" }, { "DOMAIN", "localhost" }, { "admin", "" },
                        { "GUEST", "" }, { "PK", "-----BEGIN PUBLIC KEY-----" + pub + "-----END PUBLIC KEY-----" },
                        { "PASSWORD", enc }, { "USERNAME", user }, { "PASSWORD_T", "" }, { "domainname", "localhost" }, { "Dummy", Ms() } };
                    mayHoldSeat = true;   // 보내는 순간부터 — 답을 못 받아도 복사기가 세션을 잡았을 수 있습니다
                    string res = w.Post(root + "/login", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 15000);
                    SindohWeb.Knocked();
                    // The login form coming back means the credentials were refused; WrongPassword
                    // lets callers tell this apart from connection errors.
                    if (IsLoginPage(res)) { WrongPassword = true; return "복사기 관리자 아이디나 비밀번호가 맞지 않아요."; }
                }
                // Login만으로는 화면이 세션을 아직 잘 알지 못해 ABORT가 뜹니다.
                // 실제 화면과 같은 기본 화면 → 네트워크 순서로 받아 두고 그 자리에서 form을 읽습니다.
                w.Get(root + "/rps/", 15000);
                w.Get(root + "/rps/nativetop.cgi?RUIPNxBundle=&CorePGTAG=PGTAG_CONF_ENV_NET&Dummy=" + Ms(), 15000);
                var read = ReadForm();
                if (read == null) { Thread.Sleep(2000); BackToRps(); read = ReadForm(); }   // 한 번 더 — 그래도 없으면 권한 없음
                if (read == null) return "이 계정으로는 복사기의 이메일 설정 화면이 열리지 않아요. 관리자 계정이 맞는지 봐 주세요.";
                // Only the first successful read on this instance fills snap, so relogins never
                // overwrite the original settings Rollback restores.
                if (snap == null) snap = read;
                // Stored only once the e-mail form opened, so LoginPublic reuses only strings that
                // reached it.
                lock (goodCred) { goodCred[ip] = adminPw; }
                return null;
            }
            catch (Exception e) { Log.W("캐논 로그인 오류: " + e.Message); return "복사기에 연결하지 못했어요. 복사기가 켜져 있는지 봐 주세요. (" + e.Message + ")"; }
        }

        // 이 복사기에 통했던 비밀번호가 있으면 그것으로, 없으면 공장 기본값으로 들어갑니다.
        public string LoginPublic()
        {
            string pw;
            lock (goodCred) { goodCred.TryGetValue(ip, out pw); }
            // With no stored string for this IP, the factory pair in "user/pin" form is used.
            return Login(pw ?? FactoryPws[0]);
        }

        // 로그인/폼을 받은 뒤에만 보냅니다 — 그 전에 끊기면 종료를 남길 복사기 세션이 없기 때문입니다.
        public void Logout()
        {
            if (!mayHoldSeat) return;
            // Both logout paths are tried, and each one's errors are ignored.
            foreach (var path in new[] { "/logout", "/rps/logout.cgi" })
                try { w.Get(root + path, 8000); } catch { }
            mayHoldSeat = false;
            SindohWeb.Knocked();
        }

        /* -------- 화면 form 읽기(숨은 값 포함 전부) -------- */
        internal Dictionary<string, string> ReadForm()
        {
            // Reads the e-mail settings page fresh; ReadForm is what Send, NwPage, Alive and
            // Summary rely on.
            string page = w.Get(root + PageUrl + "&Dummy=" + Ms(), 20000);
            // Takes the body of the form named SUBMIT_FORM up to its first closing tag.
            var m = Regex.Match(page, @"<form[^>]*name\s*=\s*""SUBMIT_FORM""[^>]*>(.*?)</form>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return null;
            var d = new Dictionary<string, string>();
            foreach (Match t in Regex.Matches(m.Groups[1].Value, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string name = Regex.Match(t.Value, @"name\s*=\s*""([^""]*)""").Groups[1].Value;
                // Inputs without a name are skipped, and for repeated names the first input's
                // value is kept.
                if (name == "" || d.ContainsKey(name)) continue;
                // Only a double-quoted value attribute is read; a missing one gives "".
                d[name] = WebUtility.HtmlDecode(Regex.Match(t.Value, @"value\s*=\s*""([^""]*)""").Groups[1].Value);
            }
            // Null unless both SMTP and Token are present, which is how callers tell that the
            // e-mail form really opened.
            return d.ContainsKey("SMTP") && d.ContainsKey("Token") ? d : null;
        }
        internal string GetPage(string pathAndQuery)
        {
            // Adds Dummy with "?" or "&", depending on whether the path already has a query.
            return w.Get(root + pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "Dummy=" + Ms(), 20000);
        }
        /// <summary>
        /// Never returns null: a null map, a missing key or a null value all give "".
        /// </summary>
        static string V(Dictionary<string, string> f, string k) { string v; return f != null && f.TryGetValue(k, out v) ? (v ?? "") : ""; }

        // 실제 화면의 요청을 그대로 — Token과 숨은 값은 방금 받은 화면 것을 싣고, 매 요청의 Dummy가 다릅니다.
        internal string Send(string flag, Dictionary<string, string> set, int timeoutMs)
        {
            // Reading the form again right before posting supplies the current Token and every
            // hidden field.
            var f = ReadForm();
            if (f == null) throw new Exception("이메일 설정 화면이 열리지 않아요");
            // The caller's values override the page's; Flag, PageFlag, CoreNXAction, CoreNXPage
            // and Dummy are then forced.
            foreach (var kv in set) f[kv.Key] = kv.Value;
            f["Flag"] = flag;              // Exec_Data / Exec_SmtpConnect
            f["PageFlag"] = "c_d_body.tpl";
            f["CoreNXAction"] = "./cdntwkem.cgi";   // 실제 화면의 실행 경로(body 쪽)
            f["CoreNXPage"] = "c_rnet.tpl";
            f["Dummy"] = Ms();
            return w.Post(root + "/rps/cdntwkem.cgi", Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", timeoutMs);
        }

        /// <summary>
        /// Builds the settings to write: Host and Port as server, the e-mail as both sender and
        /// auth user, auth on, encryption flag 1.
        /// </summary>
        Dictionary<string, string> Ours(string email, string pw)
        {
            var p = new Dictionary<string, string> { { "SMTP", Host }, { "SMTPTXPN", Port.ToString() }, { "EMAIL", email },
                { "PopBfrSmtpUse", "0" }, { "SmtpAuthUse", "1" }, { "SmtpAuthUrName", email }, { "SmtpAuthEncryp", "1" }, { "SmtpAuthDisp", "0" } };
            // A password sets the change flag to 1; an empty one sends the flag 0.
            if (!string.IsNullOrEmpty(pw)) { p["SmtpAuthPasswd"] = pw; p["SmtpAuthPasswd_Chk"] = "1"; }
            else { p["SmtpAuthPasswd"] = ""; p["SmtpAuthPasswd_Chk"] = "0"; }   // 비밀번호 칸은 바꾸지 않음
            return p;
        }

        // 화면의 경고·오류 문구 한 줄 — 화면 서식이 다르면 빈 줄이 나옵니다.
        internal static string Notice(string page)
        {
            // Takes the first div, p, span or td whose class contains Error, Err, Message, Msg or
            // Result, with inner tags turned into spaces.
            var m = Regex.Match(page ?? "", @"<(?:div|p|span|td)[^>]*class\s*=\s*""[^""]*(?:Error|Err|Message|Msg|Result)[^""]*""[^>]*>(.*?)</(?:div|p|span|td)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string s = m.Success ? Regex.Replace(m.Groups[1].Value, @"<[^>]+>", " ") : "";
            if (s.Trim() == "")   // 자바스크립트 대화상자로 나오는 곳 — 큰따옴표 안 글자만 싣습니다
            {
                // The fallback reads the first alert("...") text of 4 to 300 characters.
                m = Regex.Match(page ?? "", @"alert\(\s*""([^""]{4,300})""", RegexOptions.Singleline);
                if (m.Success) s = m.Groups[1].Value;
            }
            // Entities are decoded and runs of whitespace collapsed to single spaces.
            return Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Only remembers the address for SendTestMail; nothing is sent to the copier.
        /// </summary>
        public string SetDevice(string email) { lastEmail = email; return null; }

        // 보내는 사람·서버 설정: Exec_Data(body 쪽) — 인증은 같은 주소, TLS
        public string SetSmtp(string email, string pw)
        {
            lastEmail = email; lastPw = pw;
            // The response page is kept only to pull a Notice message if verification fails.
            string page = Send("Exec_Data", Ours(email, pw), 40000);
            var back = ReadForm();
            if (back == null) return "이메일 설정을 넣은 뒤 화면이 다시 열리지 않았어요. 다시 눌러 주세요.";
            // Success is judged by reading the form back, not by the response: server, port,
            // sender, auth on, auth user and encryption must match, with e-mails compared
            // case-insensitively; the password cannot be checked this way.
            bool same = V(back, "SMTP") == Host && V(back, "SMTPTXPN") == Port.ToString() && string.Equals(V(back, "EMAIL"), email, StringComparison.OrdinalIgnoreCase)
                        && V(back, "SmtpAuthUse") == "1" && string.Equals(V(back, "SmtpAuthUrName"), email, StringComparison.OrdinalIgnoreCase)
                        && V(back, "SmtpAuthEncryp") == "1";
            if (same) return null;
            string why = Notice(page);
            Log.W("캐논 이메일 설정이 저장되지 않음" + (why == "" ? "" : ": " + why));
            return "이메일 설정이 복사기에 저장되지 않았어요." + (why == "" ? "" : " (" + why + ")");
        }

        /* -------- 네트워크(DNS) · 적용 -------- */

        // SUBMIT_FORM의 input 값을 모두 읽습니다(필수 칸 확인 없이).
        static Dictionary<string, string> FormOf(string page)
        {
            // Same parsing as ReadForm, on a page the caller already has, with no required-field
            // check; an empty dictionary is possible.
            var m = Regex.Match(page ?? "", @"<form[^>]*name\s*=\s*""SUBMIT_FORM""[^>]*>(.*?)</form>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return null;
            var d = new Dictionary<string, string>();
            foreach (Match t in Regex.Matches(m.Groups[1].Value, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
            {
                string name = Regex.Match(t.Value, @"name\s*=\s*""([^""]*)""").Groups[1].Value;
                if (name == "" || d.ContainsKey(name)) continue;
                d[name] = WebUtility.HtmlDecode(Regex.Match(t.Value, @"value\s*=\s*""([^""]*)""").Groups[1].Value);
            }
            return d;
        }

        // 네트워크 → TCP/IP 설정 화면의 form.
        internal Dictionary<string, string> ReadIpForm()
        {
            // The network menu page is loaded first and its content discarded; only this request's
            // failure is caught here.
            try { w.Get(root + NetBase + "?CorePGTAG=28&Flag=Init_Data&PageFlag=c_envnet.tpl&FuncTypeFlag=NetworkMenu_Page&Dummy=" + Ms(), 20000); }
            catch (Exception e) { Log.W("캐논 네트워크 설정 화면 없음: " + e.Message); return null; }
            var f = FormOf(w.Get(root + NetBase + "?Flag=Init_Data&PageFlag=c_nip.tpl&FuncTypeFlag=Ipv4Setting_Page&Dummy=" + Ms(), 20000));
            // Null unless the IPv4 form has IPAdrs, DNS and Token.
            return f != null && f.ContainsKey("IPAdrs") && f.ContainsKey("DNS") && f.ContainsKey("Token") ? f : null;
        }

        // 화면 손질을 끝낸 뒤 본체 주소로 돌아갑니다.
        internal void BackToRps()
        {
            // Errors are only logged, so it can run in finally blocks and retry loops.
            try { w.Get(root + "/rps/", 15000); w.Get(root + "/rps/nativetop.cgi?RUIPNxBundle=&CorePGTAG=PGTAG_CONF_ENV_NET&Dummy=" + Ms(), 15000); }
            catch (Exception e) { Log.W("캐논 화면 돌아가기 안 됨: " + e.Message); }
        }

        internal string PostPage(string path, Dictionary<string, string> f, int timeoutMs)
        { return w.Post(root + path, Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", timeoutMs); }
        /// <summary>
        /// Null removes the Referer header from w; anything else sets it to root plus the path.
        /// </summary>
        internal void SetReferer(string pathAndQuery)
        { if (pathAndQuery == null) w.Headers.Remove("Referer"); else w.Headers["Referer"] = root + pathAndQuery; }
        static bool NoDns(string x) { return string.IsNullOrEmpty(x) || x == "0.0.0.0"; }

        /* DNS 보증 */
        public string EnsureDns(out string note)
        {
            string err;
            // The finally returns to the top page even when EnsureDnsCore throws; the exception
            // still propagates.
            try { err = EnsureDnsCore(out note); }
            finally { BackToRps(); }       // 설정 화면에 둔 채 나가지 않도록
            if (err != null) return err;
            // ApplyNetwork runs whenever EnsureDnsCore returned no error, even if DNS was left
            // unchanged, and its message is added to note after " — ".
            string hm = ApplyNetwork();
            if (hm != null) note = (note == "" ? "" : note + " — ") + hm;
            return null;
        }

        // 적용 화면의 상태(running/reboot/dynamic)를 읽습니다.
        static string NwState(string page)
        {
            // Matches script such as var isRunning = ("1" == "1"); the checks go in the order
            // running, reboot, dynamic, and if none is set the result is "nothing".
            Func<string, bool> f = k => Regex.Match(page ?? "", @"var\s+" + k + @"\s*=\s*\(\s*""1""\s*==\s*""(\d)""").Groups[1].Value == "1";
            return f("isRunning") ? "running" : f("isReboot") ? "reboot" : f("isDynamic") ? "dynamic" : "nothing";
        }

        // 설정 적용 화면 — Token은 방금 읽은 이메일 설정 화면 것을 그대로 씁니다.
        string NwPage()
        {
            // Null when the e-mail form does not open; its Token is passed on to the apply page.
            var net = ReadForm();
            if (net == null) return null;
            return w.Get(root + "/rps/cnwupdt.cgi?PageFlag=c_nwupdt.tpl&Flag=Init_Data&FuncTypeFlag=Init_Request&Token=" + V(net, "Token") + "&Dummy=" + Ms(), 20000);
        }

        // 적용 중에는 다시 누르지 않고 기다려 봅니다.
        internal string ApplyNetwork()
        {
            try
            {
                string page = NwPage();
                // When the form cannot be read, there is no apply state to act on, and null is
                // returned.
                if (page == null) return null;
                string st = NwState(page);
                Log.W("캐논 설정 적용 상태: " + st);
                if (st == "nothing") return null;   // 적용 표시 없음
                if (st == "reboot") return "복사기를 한 번 껐다 켜야 적용돼요";
                if (st == "dynamic")   // 받은 form에 Notify=1를 붙여 적용합니다
                {
                    var cf = FormOf(page);
                    if (cf == null || !cf.ContainsKey("Token")) return "설정 적용 화면을 읽지 못했어요. 복사기를 한 번 껐다 켜 주세요";
                    // Adds the execute fields to the form the apply page returned; the post's
                    // outcome is judged only by the polling below.
                    cf["CorePGTAG"] = "25"; cf["Flag"] = "Exec_Data"; cf["FuncTypeFlag"] = "Exec_Request"; cf["Notify"] = "1"; cf["Dummy"] = Ms();
                    try { w.Post(root + "/rps/cnwupdt.cgi", Web.Form(cf), "application/x-www-form-urlencoded; charset=UTF-8", 60000); }   // 적용하느라 응답을 못 받는 일 — 뒤의 화면으로 판정합니다
                    catch (Exception e) { Log.W("캐논 설정 적용 요청 중 끊김(적용하느라 그럴 수 있음): " + e.Message); }
                }
                // Counts consecutive polls that got no form; 18 rounds of 5 seconds give at most
                // 90 seconds.
                int lost = 0;
                for (int i = 0; i < 18; i++)   // 5초씩, 1분 30초 한도
                {
                    Thread.Sleep(5000);
                    try
                    {
                        BackToRps();
                        page = NwPage();
                        if (page == null)
                        {
                            // 두 번 이어서 화면을 못 받으면 다시 로그인합니다.
                            if (++lost >= 2 && cred != null) { Logout(); Log.W("캐논 설정 적용 뒤 다시 들어가기: " + (Login(cred) ?? "됨")); lost = 0; }
                            continue;   // 적용하는 동안 화면이 안 열릴 수 있음
                        }
                        st = NwState(page);
                        // Example: the state clears on the third poll (i = 2), and 15 seconds are
                        // logged.
                        if (st == "nothing") { Log.W("캐논 설정 적용 끝 (" + ((i + 1) * 5) + "초)"); return null; }
                        if (st == "reboot") return "복사기를 한 번 껐다 켜야 적용돼요";
                    }
                    catch (Exception e) { Log.W("캐논 설정 적용 기다리는 중: " + e.Message); }   // 적용하는 동안의 접속 실패는 대개 적용이 되는 중
                }
                // The state was still running or dynamic after all 18 polls.
                return "설정 적용이 끝났는지 확인하지 못했어요";
            }
            catch (Exception e) { Log.W("캐논 설정 적용 오류: " + e.Message); return "설정을 적용하지 못했어요. 복사기를 한 번 껐다 켜 주세요"; }
        }

        string EnsureDnsCore(out string note)
        {
            // note is always set; a null return with a note means nothing was written or the write
            // was reported softly.
            note = "";
            Dictionary<string, string> f;
            try { f = ReadIpForm(); } catch (Exception e) { Log.W("캐논 DNS 화면 읽기 안 됨: " + e.Message); f = null; }
            if (f == null) { note = "DNS 화면을 읽지 못해 그대로 뒀어요"; return null; }
            string dns = V(f, "DNS"), dns2 = V(f, "DNS2");
            // If either server is set, nothing is written, and the note shows the one that is set.
            if (!NoDns(dns) || !NoDns(dns2)) { note = "DNS가 이미 들어 있어요 (" + (NoDns(dns) ? dns2 : dns) + ")"; return null; }
            // DHCP with DNS from the DHCP server means the copier fetches DNS itself.
            if (V(f, "DHCP") == "1" && V(f, "V4DnsSv") == "1") { note = "DNS는 복사기가 자동으로 받아요"; return null; }

            var pc = NetInfo.PcDns(ip);
            // An empty list leaves the copier untouched.
            if (pc.Count == 0) { note = "이 PC의 DNS를 읽지 못해 넣지 못했어요"; return null; }

            // IP, subnet and gateway are kept so the read-back can show the write did not alter
            // them.
            string ip0 = V(f, "IPAdrs"), sn = V(f, "Subnet"), gw = V(f, "Gateway");
            // Only the first two entries are used; with one entry the second slot is 0.0.0.0.
            f["DNS"] = pc[0]; f["DNS2"] = pc.Count > 1 ? pc[1] : "0.0.0.0";
            string mode = V(f, "DHCP") == "1" ? "DHCP" : V(f, "RARP") == "1" ? "RARP" : V(f, "BOOTP") == "1" ? "BOOTP" : "";
            // Example: DHCP "1" gives DHCP=1, RARP=2, BOOTP=2; if none of the three is "1", all
            // three become 2.
            foreach (var k in new[] { "DHCP", "RARP", "BOOTP" }) f[k] = (k == mode) ? "1" : "2";   // 고르지 않은 칸은 '안 씀(2)'으로
            f["Flag"] = "Exec_Data"; f["PageFlag"] = "c_d_body.tpl";
            f["FuncTypeFlag"] = "NetworkMenu_Page"; f["CoreNXAction"] = "Ipv4Setting_Page"; f["CoreNXPage"] = "c_nip.tpl";
            f["Dummy"] = Ms();
            // The response is ignored; ReadIpForm below decides the outcome.
            PostPage(NetBase, f, 40000);

            var back = ReadIpForm();
            if (back == null) return "DNS를 넣은 뒤 복사기 화면이 다시 열리지 않았어요. 복사기가 켜져 있는지, IP 주소(" + ip0 + ")가 그대로인지 봐 주세요.";
            if (V(back, "IPAdrs") != ip0 || V(back, "Subnet") != sn || V(back, "Gateway") != gw)
            { Log.W("캐논 DNS 넣은 뒤 IP 설정이 달라짐: " + V(back, "IPAdrs") + " / " + V(back, "Subnet") + " / " + V(back, "Gateway"));
              return "DNS를 넣는 중에 복사기 IP 설정이 달라졌어요. 복사기 화면에서 IP 주소 " + ip0 + " / " + sn + " / " + gw + " 인지 확인해 주세요."; }
            // Only the primary server is compared; a mismatch is reported in note, not as an
            // error.
            if (V(back, "DNS") != pc[0]) { note = "DNS가 복사기에 저장되지 않았어요"; Log.W("캐논 DNS 저장 안 됨"); return null; }
            note = "DNS를 넣었어요 (" + string.Join(", ", pc.Take(2).ToArray()) + ")";
            Log.W("캐논 DNS 넣음 " + ip);
            return null;
        }

        /* -------- 테스트 메일 -------- */
        public string SendTestMail(string to, string token)
        {
            // lastEmail comes from SetDevice or SetSmtp.
            if (lastEmail == null) return "먼저 이메일 설정을 넣어야 해요.";
            // Posts the settings with the connect-check flag; the copier tests the server within a
            // 120-second timeout.
            string page = Send("Exec_SmtpConnect", Ours(lastEmail, lastPw), 120000);
            // The copier reports the check in smtpConChkRet; "0" means it connected, and a missing
            // value gives "".
            string res = Regex.Match(page, @"smtpConChkRet\s*=\s*""(-?\d+)""").Groups[1].Value;
            Log.W("캐논 연결 확인 결과 번호: " + (res == "" ? "(없음, " + page.Length + "자)" : res));
            // The settings are written again after the check; that result is returned only when
            // the check passed.
            string again = SetSmtp(lastEmail, lastPw);   // 연결 확인 뒤 같은 이메일 설정을 다시 넣어 둡니다
            return res == "0" ? again : ConnectWhy(res);
        }

        /// <summary>
        /// Maps the copier's connect-check codes to messages; "" means no code was found, and
        /// unknown codes are shown as their number.
        /// </summary>
        static string ConnectWhy(string code)
        {
            switch (code)
            {
                case "-34": case "-11": return "복사기가 메일 서버를 찾지 못했어요. 복사기의 DNS 설정을 확인해 주세요.";
                case "-17": return "복사기의 네트워크(TCP/IP) 설정에 문제가 있어요.";
                case "-12": return "복사기가 메일 서버에 연결하지 못했어요. 랜선과 인터넷을 확인해 주세요.";
                case "-23": return "복사기가 메일 서버에 로그인하지 못했어요. 메일 아이디나 비밀번호를 확인해 주세요.";
                case "-35": return "보안 연결(TLS) 인증서 확인에서 막혔어요.";
                case "-36": return "복사기의 날짜·시간이 맞지 않아요. 복사기 시계를 맞춰 주세요.";
                case "": return "복사기의 연결 확인 결과를 읽지 못했어요.";
                default: return "복사기가 메일 서버에 연결하지 못했어요. (번호 " + code + ")";
            }
        }

        public string RestoreCounter() { return null; }   // 캐논은 카운터 설정을 건드리지 않음

        public string Rollback()
        {
            // Nothing to restore if no form was ever read on this instance.
            if (snap == null) return null;
            var set = new Dictionary<string, string>();
            foreach (var k in new[] { "SMTP", "SMTPTXPN", "EMAIL", "PopBfrSmtpUse", "SmtpAuthUse", "SmtpAuthUrName", "SmtpAuthEncryp", "SmtpAuthDisp" })
                set[k] = V(snap, k);
            // The old password cannot be read back, so the change flag is set with an empty
            // password.
            set["SmtpAuthPasswd"] = ""; set["SmtpAuthPasswd_Chk"] = "1";   // 예전 비밀번호는 읽을 수 없음
            Send("Exec_Data", set, 40000);
            var back = ReadForm();
            // Only server, sender, port and auth-on are compared.
            bool same = back != null && V(back, "SMTP") == V(snap, "SMTP") && V(back, "EMAIL") == V(snap, "EMAIL")
                        && V(back, "SMTPTXPN") == V(snap, "SMTPTXPN") && V(back, "SmtpAuthUse") == V(snap, "SmtpAuthUse");
            if (!same) return "복사기 설정을 넣기 전으로 되돌리지 못했어요.";
            // If auth was on before, the user must re-enter the mail password.
            return V(snap, "SmtpAuthUse") == "1" ? "넣기 전에 있던 메일 비밀번호는 다시 넣어 주셔야 해요." : null;
        }

        /* 카운터 메일 — 캐논에서는 자동으로 넣지 않습니다. */
        public string SetCounter(string name, string to, bool test)
        {
            return "캐논은 카운터 메일 자동 넣기를 아직 못 해요.";
        }


        /* -------- 복사기 주소록에 이메일 받는 사람 넣기 -------- */

        // 주소록 화면으로 form을 보냅니다(매번 새 Dummy).
        string BookPost(string path, Dictionary<string, string> f)
        {
            // Sets Dummy in the caller's dictionary before posting.
            f["Dummy"] = Ms();
            return w.Post(root + path, Web.Form(f), "application/x-www-form-urlencoded; charset=UTF-8", 20000);
        }

        // 주소록 한 쪽(18칸) 읽기 — albody.cgi가 돌려준 adrsList 배열에서 번호·종류·이름·주소를 꺼냅니다.
        internal string BookPage(int page, out Dictionary<int, string[]> ent)
        {
            if (!bookOpen)
            {
                // Opening sequence: address page, sub-list, then the frame for list 11 with filter
                // 0.
                w.Get(root + "/address", 15000);
                w.Get(root + "/rps/asublist.cgi?CorePGTAG=24&AMOD=0", 15000);
                BookPost("/rps/alframe.cgi", new Dictionary<string, string> { { "AID", "11" }, { "FILTER_ID", "0" } });   // 이메일 받는 사람(AID 11) 주소록을 먼저 엽니다
                bookOpen = true;
            }
            // AFION selects the 18-slot page of list 11.
            var r = BookPost("/rps/albody.cgi", new Dictionary<string, string> { { "AID", "11" }, { "FILTER_ID", "0" }, { "AFION", page.ToString() } });
            int at = r.IndexOf("var adrsList");
            if (at < 0) throw new Exception("복사기 주소록을 읽지 못했어요");
            // Keeps the text from "var adrsList" up to the first "};".
            string arr = r.Substring(at); int cut = arr.IndexOf("};"); if (cut > 0) arr = arr.Substring(0, cut);
            ent = new Dictionary<int, string[]>();
            // An entry like 5:{tp:1,nm:"A",ad:"a@b"} becomes key 5 with [type, name, address],
            // name and address trimmed.
            foreach (Match mm in Regex.Matches(arr, @"(\d+):\{tp:(\d+),nm:""([^""]*)"",ad:""([^""]*)"""))
                ent[int.Parse(mm.Groups[1].Value)] = new[] { mm.Groups[2].Value, mm.Groups[3].Value.Trim(), mm.Groups[4].Value.Trim() };
            return r;
        }


        // 목록 읽기 → 새 번호 등록 화면 → 빈 칸에 넣기 → 다시 읽어 확인.
        public string AddEmail(string name, string addr, out bool existed)
        {
            existed = false;
            // An empty name falls back to the part of the address before '@'; names are cut to 24
            // characters.
            string nm = (name ?? "").Trim(); if (nm == "") nm = addr.Split('@')[0]; if (nm.Length > 24) nm = nm.Substring(0, 24);
            string token = null; int ipage = 0; int free = 0;
            Dictionary<int, string[]> ent; string chk = null;
            // Pages 1 to 12 cover slots 1 to 200; page 12 reaches 216, so the loop breaks there.
            for (int p = 1; p <= 12; p++)
            {
                var r = BookPage(p, out ent);
                // The address on any page, compared case-insensitively, sets existed and returns
                // null without writing.
                if (ent.Values.Any(v => string.Equals(v[2], addr, StringComparison.OrdinalIgnoreCase))) { existed = true; return null; }
                if (free == 0)
                {
                    // Example: page 3 covers slots 37 to 54; page 12 is capped at 199 to 200.
                    int s = (p - 1) * 18 + 1, e = Math.Min(p * 18, 200);
                    // FirstOrDefault yields 0 when every slot is taken, so 0 means none free.
                    int pick = Enumerable.Range(s, e - s + 1).FirstOrDefault(n => !ent.ContainsKey(n));
                    // The first free slot and its page are kept, but scanning goes on so
                    // duplicates on later pages are still found.
                    if (pick > 0) { free = pick; ipage = p; chk = r; }
                }
                if (p * 18 >= 200) break;
            }
            if (free == 0) return "복사기 원터치 주소록에 빈 칸이 없어요. 복사기 화면에서 안 쓰는 것을 지우고 다시 해 주세요.";
            // The Token comes from the page that held the free slot and is sent to open the
            // new-entry screen.
            token = Regex.Match(chk, @"name=""Token"" value=""(\d+)""").Groups[1].Value;
            string nr = BookPost("/rps/aprop.cgi", new Dictionary<string, string> {
                { "AMOD", "1" }, { "AID", "11" }, { "AIDX", free.ToString() }, { "ACLS", "2" }, { "AFION", ipage.ToString() },
                { "AdrAction", "./alframe.cgi?" }, { "Token", token } });
            // The new-entry screen is recognised by its title in either language.
            if (!nr.Contains("Register New Destination") && !nr.Contains("새 수신처"))
            {
                Log.W("캐논 원터치 " + free + "번 새 등록 화면이 아님");
                return "복사기의 새 수신처 등록 화면이 열리지 않았어요. 다시 눌러 주세요.";
            }
            // The entry screen carries its own Token, which the save must use.
            token = Regex.Match(nr, @"name=""Token"" value=""(\d+)""").Groups[1].Value;
            // The save's response is not checked; the re-read below decides the outcome.
            BookPost("/rps/anewadrs.cgi", new Dictionary<string, string> {
                { "AID", "11" }, { "PageFlag", "" }, { "AIDX", free.ToString() }, { "ANAME", nm }, { "ANAMEONE", nm }, { "AREAD", "" },
                { "APNO", "0" }, { "AAD1", addr }, { "ACLS", "2" }, { "DATADIV", "" }, { "AdrAction", "./aprop.cgi?" },
                { "AMOD", "1" }, { "AFCLS", "" }, { "AFINT", "" }, { "APNOL", "" }, { "AFION", ipage.ToString() }, { "AUUID", "" }, { "Token", token } });
            // 넣은 쪽을 다시 읽어 그 자리가 채워졌는지로 판정
            BookPage(ipage, out ent);
            string[] chkEnt;
            // Succeeds only if the chosen slot now holds this address.
            if (!(ent.TryGetValue(free, out chkEnt) && string.Equals(chkEnt[2], addr, StringComparison.OrdinalIgnoreCase)))
            { Log.W("캐논 원터치 " + free + "번 등록 확인 안 됨"); return "주소록에 넣었는지 확인하지 못했어요. 복사기 원터치 " + free + "번을 봐 주세요."; }
            Log.W("캐논 원터치 " + free + "번에 이메일 받는 사람 넣음");
            return null;
        }

        public string ExistingMail(string email, out string from)
        {
            // 처음 연 이메일 설정 화면의 보내는 사람 주소와 서버
            from = V(snap, "EMAIL");
            string host = V(snap, "SMTP");
            // Null when no server was set, or the copier already used our Host with this sender;
            // otherwise the old server name.
            if (host == "" || (host == Host && string.Equals(from, email, StringComparison.OrdinalIgnoreCase))) return null;
            return host;
        }

        public void Ping() { try { w.Get(root + "/rps/", 8000); } catch { } }

        /// <summary>
        /// Alive means the e-mail form still opens; any error counts as not alive.
        /// </summary>
        public bool Alive() { try { return ReadForm() != null; } catch { return false; } }
        /// <summary>
        /// UsedPw is set by callers; Login treats null as an empty pin with the factory user.
        /// </summary>
        public string Relogin() { return Login(UsedPw); }

        public string Summary()
        {
            var f = ReadForm();
            if (f == null) return "(이메일 설정 화면이 열리지 않음)";
            // Reports only whether a sender exists, not the address itself.
            return "서버 " + V(f, "SMTP") + ":" + V(f, "SMTPTXPN") + " · 보내는 사람 " + (V(f, "EMAIL") == "" ? "(없음)" : "있음")
                 + " · 인증 " + V(f, "SmtpAuthUse") + " · TLS " + V(f, "SmtpAuthEncryp");
        }

        /* -------- DER에서 정수 꺼내기(.NET Framework에는 PEM으로 RSA 키를 읽는 도구가 없음) -------- */
        static List<byte[]> DerInts(byte[] der)
        {
            // Walks SEQUENCEs and BIT STRINGs recursively and collects every INTEGER in document
            // order.
            var ints = new List<byte[]>();
            Action<int, int> walk = null;
            walk = (i, end) =>
            {
                while (i < end)
                {
                    // Reads one tag and its length; the value starts two bytes later for
                    // short-form lengths.
                    int tag = der[i], len = der[i + 1], p = i + 2;
                    // Long-form length example: 82 01 0A means two length bytes, 0x010A = 266.
                    if ((len & 0x80) != 0) { int n = len & 0x7F; len = 0; for (int k = 0; k < n; k++) len = (len << 8) | der[p++]; }
                    if (tag == 0x30) walk(p, p + len);
                    else if (tag == 0x03) walk(p + 1, p + len);      // SubjectPublicKeyInfo는 비트 문자열 안쪽
                    else if (tag == 0x02) { var v = new byte[len]; Array.Copy(der, p, v, 0, len); ints.Add(v); }
                    // Moves past this element; other tags are skipped without being read.
                    i = p + len;
                }
            };
            walk(0, der.Length);
            return ints;
        }
        static byte[] Trim0(byte[] v)
        { int i = 0; while (i < v.Length - 1 && v[i] == 0) i++; return v.Skip(i).ToArray(); }
    }
}
