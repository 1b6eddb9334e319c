/*
 * Drives an older copier web interface under /wcd/ with plain form posts: it logs in as
 * administrator or as a shared public user, reads each settings page as XML, and posts forms back
 * to set device registration, SMTP sending, DNS, counter reports and address book entries. Every
 * request goes through Http, which keeps one cookie jar fed by Set-Cookie headers and by cookies
 * that page scripts assign, so Login or LoginPublic must run before the settings calls. FormNames
 * learns each form's field names from the page's XSL templates and caches them per func value, so
 * only fields the form has are sent. Every change goes through Send, which waits out progress
 * screens, and then the page is read again to confirm the save. The first values read are kept so
 * RestoreCounter and Rollback can post them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Syderio.Mail
{
    // ---- 예전 화면(wcd)의 복사기 설정을 평문 CGI로 바꾼다. ---------------------------------
    //
    // SOAP, WS-Security 서명, EprProxyService를 쓰지 않고 평문 CGI만 쓴다. 계정 단계는
    // login.cgi(관리자) 또는 ulogin.cgi(공유 사용자, 주소록만) 하나다.

    internal class ClassicWeb : ICopierMail
    {
        /// <summary>
        /// Device address; used to build root and passed to the PC DNS lookup in EnsureDns.
        /// </summary>
        private readonly string ip;
        /// <summary>
        /// Every request URL is root plus a page name. IsClassic rewrites it for each scheme it
        /// tries and leaves it at the last one tried, so if neither scheme answers it stays on
        /// https.
        /// </summary>
        private string root;           // http://ip/wcd/ 소켓이 막히면 https:// 로 다시 시도한다.
        /// <summary>
        /// Cookie jar, name to value. A later value for the same name replaces the earlier one. It
        /// is sent on every request and is emptied only by Relogin.
        /// </summary>
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>();
        /// <summary>
        /// Cache of form field names keyed by func value. A null result is cached too, so a
        /// template that was not found is not searched again for that func.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> formNames = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// mayHoldSeat is raised before the admin login post, so Logout still runs when the login
        /// fails partway. publicMode chooses which logout endpoint Logout posts to.
        /// </summary>
        private bool loggedIn, mayHoldSeat, publicMode;

        /// <summary>
        /// Set only in Login, when the device answers but the counter page does not report Admin
        /// mode. Connection errors never set it, and nothing here clears it.
        /// </summary>
        public bool WrongPassword { get; private set; }
        /// <summary>
        /// Relogin hands this to Login. This class only reads it and never assigns it.
        /// </summary>
        public string UsedPw { get; set; }
        /// <summary>
        /// Fixed answers for the mail interface: no counter test, not connect-only, extras and
        /// counter supported. The factory password list is the shared admin defaults list.
        /// </summary>
        public bool SendsCounterTest { get { return false; } }
        public string[] FactoryPws { get { return SindohWeb.AdminDefaults; } }
        public bool ConnectTestOnly { get { return false; } }
        public bool SupportsExtras { get { return true; } }
        public bool SupportsCounter { get { return true; } }

        /// <summary>
        /// Starts on plain http. IsClassic may switch root to https before the first login.
        /// </summary>
        public ClassicWeb(string ip) { this.ip = ip; root = "http://" + ip + "/wcd/"; }

        // ---- HTTP + Set-Cookie + 답에 박힌 JSP 쿠키 --------------------------------------
        private string Http(string method, string path, string body)
        {
            // The URL is built from root on every call, so the scheme IsClassic picked applies to
            // every later page.
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(root + path);
            q.Method = method;
            // Thirty seconds for the connection and for each read or write on the stream.
            q.Timeout = 30000; q.ReadWriteTimeout = 30000;
            // No proxy, so requests go straight to the device on the local network.
            q.Proxy = null;
            q.KeepAlive = true;
            // Redirects are not followed, so a 3xx answer is handled like any other answer: its
            // Set-Cookie headers are stored and its own body is returned.
            q.AllowAutoRedirect = false;
            // Cookies go out as one header of name=value pairs joined by "; ", for example "ID=7;
            // lang=en".
            if (cookies.Count > 0)
            {
                StringBuilder ck = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in cookies)
                {
                    if (ck.Length > 0) ck.Append("; ");
                    ck.Append(kv.Key).Append('=').Append(kv.Value);
                }
                q.Headers["Cookie"] = ck.ToString();
            }
            q.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) EmailTree";
            // The same Referer of index.html is sent with every request, including the CGI posts.
            q.Referer = root + "index.html";
            // The POST body goes out at once instead of waiting for a 100-continue reply.
            q.ServicePoint.Expect100Continue = false;
            q.ServerCertificateValidationCallback = delegate { return true; };
            // A null body means no content. Any other body is posted as UTF-8 form-urlencoded.
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                q.ContentType = "application/x-www-form-urlencoded";
                q.ContentLength = b.Length;
                using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse r;
            // An error status that still carries a response is treated as a normal answer, so its
            // cookies and body are read. Only failures with no response at all (timeouts, refused
            // connections) are thrown to the caller.
            try { r = (HttpWebResponse)q.GetResponse(); }
            catch (WebException x) { r = x.Response as HttpWebResponse; if (r == null) throw; }
            using (r)
            {
                // Only the leading name=value of each header is kept; attributes after the first
                // ';' are dropped. A name must be letters, digits or underscores, otherwise the
                // header is skipped.
                string[] sc = r.Headers.GetValues("Set-Cookie");
                if (sc != null)
                    foreach (string h in sc)
                    {
                        Match m = Regex.Match(h, "^\\s*([A-Za-z0-9_]+)=([^;]*)");
                        if (m.Success) cookies[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                    }
                string s;
                // The body is always decoded as UTF-8, whatever charset the response declares.
                using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) s = rd.ReadToEnd();
                // Pages also set cookies from script with document.cookie = "name=value". These
                // are copied into the jar, so the next request carries them the way a browser
                // would.
                foreach (Match m in Regex.Matches(s, "document\\.cookie\\s*=\\s*\"([A-Za-z0-9_]+)=([^;\"]*)"))
                    cookies[m.Groups[1].Value] = m.Groups[2].Value;
                return s;
            }
        }

        /// <summary>
        /// Builds a form body from alternating name/value arguments. A null name drops its pair,
        /// which callers use to make fields optional. A null value becomes empty, values are
        /// escaped and names are not, and a trailing odd item is ignored. Example: ("a", null,
        /// null, "x", "b", "1 2") gives "a=&amp;b=1%202".
        /// </summary>
        private static string F(params string[] kv)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (kv[i] == null) continue;
                if (sb.Length > 0) sb.Append('&');
                sb.Append(kv[i]).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the html-decoded text of the first &lt;tag&gt;text&lt;/tag&gt; that has no
        /// markup inside. Returns "" when the tag is missing, holds child elements, or xml is null.
        /// </summary>
        private static string Tag(string xml, string tag)
        {
            Match m = Regex.Match(xml ?? "", "<" + tag + ">([^<]*)</" + tag + ">");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
        }
        /// <summary>
        /// Returns the first section from "&lt;tag&gt;" up to but not including "&lt;/tag&gt;". The
        /// opening tag is kept, and Tag lookups still work inside the result. Returns "" when
        /// either tag is missing.
        /// </summary>
        private static string Sect(string xml, string tag)
        {
            if (string.IsNullOrEmpty(xml)) return "";
            int a = xml.IndexOf("<" + tag + ">", StringComparison.Ordinal);
            if (a < 0) return "";
            int b = xml.IndexOf("</" + tag + ">", a, StringComparison.Ordinal);
            return b < 0 ? "" : xml.Substring(a, b - a);
        }
        /// <summary>
        /// Uses b when a is null or empty. Throughout the file this fills in defaults for values
        /// the page did not have.
        /// </summary>
        private static string Or(string a, string b) { return string.IsNullOrEmpty(a) ? b : a; }

        // ---- 양식 칸 목록(XSL) -----------------------------------------------------------
        // 화면의 XSL 틀(include/import 포함)에서 func 값을 가진 form의 칸 이름을 모은다.
        // 틀을 못 찾으면 null(기본 모양으로 모든 칸을 보낸다).
        private HashSet<string> FormNames(string pageXml, string func)
        {
            HashSet<string> ok;
            // Returns a cached answer, which may be null, without making any request.
            if (formNames.TryGetValue(func, out ok)) return ok;
            ok = null;
            try
            {
                // The search starts from the xml-stylesheet href in the page. With no stylesheet
                // the queue stays empty and the result is null.
                Match m = Regex.Match(pageXml ?? "", "xml-stylesheet[^>]*href=\"([^\"]+)\"");
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Queue<string> q = new Queue<string>();
                if (m.Success) q.Enqueue(m.Groups[1].Value);
                // Walks the templates breadth-first through include/import links. It reads at most
                // 24 distinct templates and stops as soon as one holds the form.
                while (q.Count > 0 && seen.Count < 24 && ok == null)
                {
                    string x = q.Dequeue();
                    // A template already read, compared case-insensitively, is skipped.
                    if (!seen.Add(x)) continue;
                    string p = Http("GET", x, null);
                    // The form is found by its hidden func value. Its bounds are the nearest
                    // "<form" before that point and the first "</form>" after it, and the names
                    // are read only between them.
                    int k = p.IndexOf("value=\"" + func + "\"", StringComparison.Ordinal);
                    if (k >= 0)
                    {
                        int a = p.LastIndexOf("<form", k, StringComparison.Ordinal), b = p.IndexOf("</form>", k, StringComparison.Ordinal);
                        if (a >= 0 && b > a)
                        {
                            ok = new HashSet<string>();
                            // The capture stops at '{', so a generated name such as
                            // name="AN_TCP_T_DNS{$n}" is stored as its prefix "AN_TCP_T_DNS". That
                            // is why the prefix checks elsewhere allow up to two extra characters.
                            foreach (Match nm in Regex.Matches(p.Substring(a, b - a), "name=\"([^\"{]+)")) ok.Add(nm.Groups[1].Value);
                        }
                    }
                    // Included templates are queued from every page read. Once a form is found,
                    // the loop condition stops before any of them are read.
                    foreach (Match y in Regex.Matches(p, "<xsl:(?:include|import)[^>]*href=\"([^\"]+)\"")) q.Enqueue(y.Groups[1].Value);
                }
            }
            catch (Exception x) { Log.W("양식 칸 읽기 안 됨(" + func + "): " + x.Message); }
            Log.W("양식 " + func + ": " + (ok == null ? "틀을 못 찾음(기본 모양으로)" : ok.Count + "칸" + (ok.Contains("h_token") ? "" : ", 토큰 없음")));
            // The answer is cached even when it is null, so a failed or broken search is not
            // retried for that func during this object's life.
            formNames[func] = ok;
            return ok;
        }
        /// <summary>
        /// A null list means the form is unknown, so every field counts as present and is sent.
        /// </summary>
        private static bool Has(HashSet<string> names, string n) { return names == null || names.Contains(n); }

        // 양식에서 읽은 이름 목록(틀 URL + 본체 이름) — 중단된 실행의 진단 기록용.
        public string DebugForms()
        {
            // Reads three settings pages and reports, for each, the field count, whether the form
            // has h_token, whether each listed field exists, and whether the page holds a Token.
            // This also fills the FormNames cache.
            StringBuilder sb = new StringBuilder();
            string[][] pages = {
                new[] { "a_network_send.xml", "PSL_AN_ESM_SEN", "AN_ESM_T_ADA,AN_ESM_P_PAS,AN_ESM_H_PEX,AN_ESM_T_POS" },
                new[] { "a_environment_machine.xml", "PSL_AV_DIF_DEV", "AV_DIF_T_ONT,AV_DIF_T_DPT,AV_DIF_T_HML" },
                new[] { "a_system_report.xml", "PSL_AS_REP_REP", "AS_REP_H_BUT,AS_REP_T_DVN" }
            };
            foreach (string[] pg in pages)
            {
                string x = Http("GET", pg[0], null);
                HashSet<string> n = FormNames(x, pg[1]);
                sb.Append("forms " + pg[1] + ": " + (n == null ? "못 찾음" : n.Count + "칸, token=" + n.Contains("h_token")));
                // Each field is printed by the part after its last underscore, for example
                // AN_ESM_T_ADA becomes "ADA=True".
                if (n != null)
                    foreach (string q in pg[2].Split(',')) sb.Append(" " + q.Substring(q.LastIndexOf('_') + 1) + "=" + n.Contains(q));
                sb.AppendLine(" pageToken=" + (Tag(x, "Token") != ""));
            }
            return sb.ToString().TrimEnd();
        }

        // 양식의 토큰 이름 — 토큰이 있고 양식에 h_token 칸이 있으면 h_token, 아니면 보내지 않는다.
        private static string TokKey(HashSet<string> names, string tok)
        {
            // Returning null makes F drop the token pair. An unknown form (null names) with a
            // non-empty token still sends h_token.
            return tok != "" && Has(names, "h_token") ? "h_token"
                 : null;
        }

        // ---- 양식 보내기 + 진행(waitmsg) 기다리기 -----------------------------------------
        // 진행 창이 뜨면 waitmsg로 기다리고, waitend가 오면 처음 요청을 waitend=true&TaskNo=0로
        // 다시 보낸다. 답의 Item Code를 돌려준다.
        private string Send(string cgi, string form)
        {
            // Posts the form, then polls while the answer redirects to waitmsg, for at most three
            // minutes in total.
            string x = Http("POST", cgi, form);
            DateTime end = DateTime.Now.AddMinutes(3);
            // When the three minutes pass, x may still be the wait page. In that case the Item
            // search below usually finds nothing and "" is returned.
            while (x.Contains("RedirectUrl>waitmsg") && DateTime.Now < end)
            {
                Thread.Sleep(500);
                // Polls the wait page every half second, always with TaskNo=0.
                string s = Http("POST", "waitmsg", "TaskNo=0");
                // A waitend form means the task finished. The original CGI is posted again with
                // waitend=true, and that answer becomes x. If it redirects to waitmsg again, the
                // loop goes on.
                if (s.Contains("name='waitend'") || s.Contains("name=\"waitend\""))
                    x = Http("POST", cgi, "waitend=true&TaskNo=0");
                else if (!s.Contains("waitmsg"))
                    x = s; // 진행이 저절로 끝났다 — 받은 답으로 판정한다
            }
            // A progress redirect gets a single GET of the progress page, and that answer is used
            // for the code.
            if (x.Contains("RedirectUrl>progress")) x = Http("GET", "progress", null);
            // Returns the Code attribute of the first Item element, or "" if there is none.
            // Callers only log or show this code; they judge success by reading the page again.
            Match m = Regex.Match(x, "<Item Code=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        public bool IsClassic()
        {
            // Tries http first, then https, and stops at the first scheme whose login page looks
            // right.
            foreach (string url in new[] { "http", "https" })
            {
                try
                {
                    root = url + "://" + ip + "/wcd/";
                    // Adds TLS 1.2 to the process-wide protocol setting so the https attempt can
                    // connect. A failure here is ignored.
                    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                    string x = Http("GET", "login.xml", null);
                    // The device counts as this interface only if login.xml holds an <MFP> element
                    // and refers to login.cgi.
                    if (x.Contains("<MFP>") && x.Contains("login.cgi")) return true;
                }
                catch (Exception x) { Log.W("예전 화면 확인(" + url + ") 안 됨: " + x.Message); }
            }
            return false;
        }

        public string Login(string adminPw)
        {
            try
            {
                // The shared Pace call runs before any request of the login.
                SindohWeb.Pace();
                // The start page is fetched first so any cookies it sets are in the jar before the
                // login post.
                Http("GET", "index.html", null);
                mayHoldSeat = true; // 실패한 로그인 이후에도 로컬 세션이 남을 수 있으므로 정리를 시도한다.
                // The admin login post has a fixed set of fields, and only the password varies. A
                // null password is sent as empty.
                string r = Http("POST", "login.cgi", F(
                    "func", "PSL_LP1_LOG", "password", adminPw ?? "", "AuthType", "None",
                    "ExtSvType", "", "Mode", "", "AuthorityType", "", "R_ADM", "AdminAdmin",
                    "username", "", "H_SID", "0"));
                // AnotherLogin in the answer means another admin session holds the device.
                // mayHoldSeat is cleared so Logout does not post for a session this client does
                // not own.
                if (r.IndexOf("AnotherLogin", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    mayHoldSeat = false;
                    return "지금 다른 곳(복사기 화면이나 다른 PC)에서 관리자로 들어가 있어요. 거기서 로그아웃한 뒤 다시 눌러 주세요.";
                }
                // 카운터 화면의 LoginMode가 Admin이면 관리자로 들어간 것이다.
                string ck = Http("GET", "a_system_counter.xml", null);
                // The login answer is not trusted for success. The counter page is read, and Admin
                // login mode there is the only proof.
                if (ck.IndexOf("<LoginMode>Admin", StringComparison.Ordinal) < 0)
                {
                    Log.W("예전 화면 관리자 로그인 안 됨(응답 " + r.Length + "자, 확인 " + ck.Length + "자)");
                    // Reached only when the device answered both requests, so a network error
                    // never sets WrongPassword.
                    WrongPassword = true;
                    return "복사기 관리자 비밀번호가 맞지 않아요. 다시 확인해 주세요.";
                }
                // Success returns null. Every failure returns a message for the user instead of
                // throwing.
                loggedIn = true;
                return null;
            }
            catch (Exception x) { Log.W("예전 화면 관리자 로그인 오류: " + x.Message); return "복사기에 연결하지 못했어요. 복사기가 켜져 있는지 봐 주세요. (" + x.Message + ")"; }
        }

        // 공유 사용자로 들어간다 — 관리자 자리를 차지하지 않는다.
        // 들어간 뒤 주소록을 읽지 못하면 밖에서 넣지 못하게 막힌 것으로 본다.
        public string LoginPublic()
        {
            try
            {
                // Same start as Login: the Pace call, then index.html for cookies, then the login
                // post.
                SindohWeb.Pace();
                Http("GET", "index.html", null);
                Http("POST", "ulogin.cgi", F(
                    "func", "PSL_LP0_TOP", "AuthType", "None", "TrackType", "None",
                    "ExtSvType", "", "Mode", "Public", "publicuser", "on", "username", "", "password", "", "H_SID", "0"));
                // Both flags are set without looking at the ulogin answer, so Logout posts to
                // user.cgi even when the address book check below fails.
                publicMode = true;
                loggedIn = true;
                // Success is judged by whether the address book page can be read as an <MFP>
                // document after the login.
                string x = Http("GET", "abbr.xml", null);
                if (!x.Contains("<MFP>"))
                {
                    Log.W("예전 화면 공유 사용자 로그인 뒤 주소록을 못 읽음");
                    return "이 복사기는 주소록을 밖에서 넣지 못하게 막혀 있어요. 복사기 화면에서 직접 등록해 주세요.";
                }
                return null;
            }
            catch (Exception x) { Log.W("예전 화면 공유 사용자 로그인 오류: " + x.Message); return "복사기에 연결하지 못했어요. (" + x.Message + ")"; }
        }

        public void Logout()
        {
            // Also runs after a failed admin login, because mayHoldSeat was raised before the
            // post.
            if (!loggedIn && !mayHoldSeat) return; // 로그인하지 않았으면 로그아웃을 보내지 않는다
            try
            {
                // The logout endpoint depends on how the session was opened.
                if (publicMode) Http("POST", "user.cgi", "func=PSL_ACO_LGO");
                else Http("POST", "a_user.cgi", "func=PSL_ACO_LGO");
            }
            catch (Exception x) { Log.W("로그아웃 오류: " + x.Message); }
            // The flags are cleared even when the logout post throws, so a second Logout does
            // nothing.
            loggedIn = false; mayHoldSeat = false;
            // Knocked runs after every logout that got past the guard, whether or not the post
            // worked.
            SindohWeb.Knocked();
        }

        // 본체 등록 — Location/Name/Address/DevName/Email(DevAddress). 관리자 주소가 비어 있으면 이메일 주소를 넣는다.
        public string SetDevice(string email)
        {
            // Reads the device registration page. Its current values are reposted unchanged in
            // every field this method does not set.
            string x = Http("GET", "a_environment_machine.xml", null);
            if (!x.Contains("<ScreenName>a_environment_machine")) return "이 복사기에서는 본체 등록 화면을 찾지 못했어요.";
            // Only the first read is kept as the snapshot, so Rollback restores the values from
            // before any change.
            if (snapDev == null) snapDev = x;
            string tok = Tag(x, "Token");
            string admin = Sect(x, "Admin");
            string adminMail = Tag(admin, "Address");
            string devMail = Tag(x, "DeviceAddress");
            // Chooses the admin address to write. Empty admin gives email. Admin equal to the
            // device address, for example a@x and a@x, gives email. Different addresses, for
            // example admin b@x and device a@x, keep b@x.
            string addrUse = adminMail == "" || (devMail != "" && string.Equals(adminMail, devMail, StringComparison.OrdinalIgnoreCase)) ? email : adminMail; // 기존 분리 구성을 한 주소로 접지 않는다.
            // When both addresses already hold the wanted values, nothing is posted. The admin
            // address is still recorded for SetSmtp.
            if (string.Equals(devMail, email, StringComparison.OrdinalIgnoreCase) && string.Equals(adminMail, addrUse, StringComparison.OrdinalIgnoreCase))
            { adminAddrUsed = addrUse; return null; }
            // The address is first sent alone for a check. Any answer containing "Err_" stops here
            // before the registration form is posted.
            string af = Http("POST", "a_user.cgi", F("func", "PSL_AV_CSA_CSA", "AV_DIF_H_AMA", addrUse));
            if (af.Contains("Err_")) { Log.W("예전 화면 본체 등록 주소 확인 안 됨: " + (af.Length > 160 ? af.Substring(0, 160) : af)); return "복사기가 이메일 주소를 받아 주지 않았어요."; }
            // adminAddrUsed is set before the save, so SetSmtp uses it even if the save below
            // fails.
            HashSet<string> dv = FormNames(x, "PSL_AV_DIF_DEV"); adminAddrUsed = addrUse;
            // Location, names, phone and device name are copied from the page. Organization and
            // Department are sent only when the form has them or the form is unknown.
            string res = Send("a_user.cgi", F(
                "func", "PSL_AV_DIF_DEV", TokKey(dv, tok), tok,
                "AV_DIF_T_PLA", Tag(Sect(x, "UserContact"), "Location"),
                "AV_DIF_T_ADM", Tag(admin, "Name"), "AV_DIF_T_AML", addrUse,
                "AV_DIF_T_INT", Tag(admin, "InternalTelephone"),
                Has(dv, "AV_DIF_T_ONT") ? "AV_DIF_T_ONT" : null, Tag(admin, "Organization"),
                Has(dv, "AV_DIF_T_DPT") ? "AV_DIF_T_DPT" : null, Tag(admin, "Department"),
                "AV_DIF_T_NAM", Tag(x, "DeviceName"), "AV_DIF_T_HML", email));
            // After a short wait the page is read again. Only DeviceAddress is checked,
            // case-insensitively; the admin address is not.
            Thread.Sleep(1500);
            string y = Http("GET", "a_environment_machine.xml", null);
            if (string.Equals(Tag(y, "DeviceAddress"), email, StringComparison.OrdinalIgnoreCase)) return null;
            Log.W("예전 화면 본체 등록 저장 안 됨(코드 " + res + ")");
            return "본체 등록이 저장되지 않았어요." + (res == "" ? "" : " (" + res + ")");
        }

        // 이메일 보내기 — smtp.whoisworks.com:587 STARTTLS + SMTP 인증, 상태·카운터 통지 켬.
        // 비밀번호가 없으면 비밀번호 칸을 보내지 않는다.
        public string SetSmtp(string email, string pw)
        {
            // Reads the current SMTP page. Its values fill the fields this method does not force.
            string rec = Http("GET", "a_network_send.xml", null);
            string ms = Sect(rec, "MailSend");
            if (ms == "") return "이 복사기에서는 이메일 보내기 설정 화면을 찾지 못했어요.";
            if (snapMs == null) snapMs = ms; // 처음 읽은 값만 스냅샷으로 둔다 — 다시 읽지 않는다.
            string rtok = Tag(rec, "Token");
            string vs = Sect(ms, "VerificationStrength");
            string au = Sect(ms, "AuthSystemSetting");
            string lim = Sect(ms, "ServerLimit");
            string bd = Sect(ms, "BinaryDivision");
            // The size limit and binary division fields are sent only when enabled and given a
            // size. Otherwise their fields are dropped from the form.
            bool limOn = Tag(lim, "Enable") == "true" && Tag(lim, "LimitSize") != "";
            bool binOn = Tag(bd, "Enable") == "true" && Tag(bd, "DivisionSize") != "";
            // The field list decides whether the token and the admin address field are sent.
            HashSet<string> fnE = FormNames(rec, "PSL_AN_ESM_SEN");
            // The host, port and StartTls are forced. Notify, verification and timeout fields fall
            // back to defaults when the page lacks them. The admin address comes from SetDevice,
            // or from email if that did not run. AM5 and AM6 are always On, and the password field
            // is left out when pw is empty.
            string body = F(
                "func", "PSL_AN_ESM_SEN", TokKey(fnE, rtok), rtok,
                "AN_ESM_H_PEX", string.IsNullOrEmpty(pw) ? "false" : "true",
                "AN_ESM_C_ESD", "on", "AN_ESM_S_SSE", "true",
                "AN_ESM_S_SNF", Or(Tag(ms, "StatusNotify"), "true"),
                "AN_ESM_S_TNF", Or(Tag(ms, "TotalCounterNotify"), "true"),
                "AN_ESM_T_SMP", Whois.SmtpHost, "AN_ESM_S_TSL", "StartTls",
                "AN_ESM_T_POR", Whois.SmtpPort.ToString(),
                "AN_ESM_S_EXD", Or(Tag(vs, "ExpirationDate"), "On"),
                "AN_ESM_S_CND", Or(Tag(vs, "CN"), "Off"),
                "AN_ESM_S_KYD", Or(Tag(vs, "KeyDirections"), "Off"),
                "AN_ESM_S_CHD", Or(Tag(vs, "Chain"), "Off"),
                "AN_ESM_S_LCD", Or(Tag(vs, "LapseConfirmation"), "Off"),
                "AN_ESM_S_TIM", Or(Tag(ms, "TimeOut"), "60"),
                "AN_ESM_S_MAX", limOn ? "true" : "false",
                limOn ? "AN_ESM_T_CAP" : null, Tag(lim, "LimitSize"),
                // 관리자 주소 칸은 양식에서 읽었을 때만 보낸다.
                fnE != null && fnE.Contains("AN_ESM_T_ADA") ? "AN_ESM_T_ADA" : null, Or(adminAddrUsed, email),
                "AN_ESM_T_MAI", email,
                "AN_ESM_S_PBS", "false", "AN_ESM_T_POP", Or(Tag(ms, "PopBeforeSmtpSetting"), "5"),
                "AN_ESM_C_SAU", "on",
                "AN_ESM_S_AM1", Or(Tag(au, "Kerberos"), "On"), "AN_ESM_S_AM2", Or(Tag(au, "Ntlm_v1"), "On"),
                "AN_ESM_S_AM3", Or(Tag(au, "Digest_Md5"), "On"), "AN_ESM_S_AM4", Or(Tag(au, "Cram_Md5"), "On"),
                "AN_ESM_S_AM5", "On", "AN_ESM_S_AM6", "On",
                "AN_ESM_T_USE", email,
                string.IsNullOrEmpty(pw) ? null : "AN_ESM_P_PAS", pw,
                "AN_ESM_T_REA", "", // 보낼 때 비워 둔다
                binOn ? "AN_ESM_C_BIN" : null, "on", binOn ? "AN_ESM_T_DIV" : null, Tag(bd, "DivisionSize"));
            // Success is not taken from the returned code; the page is read again below.
            string res = Send("a_user.cgi", body);
            Thread.Sleep(1500);
            // Reads the saved settings back after a short wait.
            string y = Sect(Http("GET", "a_network_send.xml", null), "MailSend");
            // 서버·포트·보안·보내는 주소·인증 방식·사용자가 맞으면 저장된 것으로 본다.
            bool okServer = Tag(y, "ServerAddress") == Whois.SmtpHost && Tag(y, "PortNo") == Whois.SmtpPort.ToString()
                && Tag(y, "EncryptionSetting") == "StartTls" && string.Equals(Tag(y, "From"), email, StringComparison.OrdinalIgnoreCase)
                && Tag(Sect(y, "Authentication"), "Type") == "SmtpAuthentication"
                && string.Equals(Tag(Sect(y, "SmtpAuthSetting"), "User"), email, StringComparison.OrdinalIgnoreCase);
            // Everything else matched, but a password was given and the device says none is
            // stored. This gets its own message.
            if (okServer && !string.IsNullOrEmpty(pw) && Tag(y, "PasswordExist") == "false")
            {
                Log.W("예전 화면: 이메일 비밀번호가 저장되지 않음(코드 " + res + ")");
                return "이메일 비밀번호가 복사기에 저장되지 않았어요. 다시 눌러 주세요.";
            }
            if (okServer) return null;
            Log.W("예전 화면 이메일 설정 저장 안 됨(코드 " + res + ", 서버=" + Tag(y, "ServerAddress") + " 포트=" + Tag(y, "PortNo")
                + " 보안=" + Tag(y, "EncryptionSetting") + " 인증=" + Tag(Sect(y, "Authentication"), "Type") + ")");
            return "이메일 설정이 저장되지 않았어요." + (res == "" ? "" : " (" + res + ")");
        }

        // DNS 값 맞추기 — 틀린 DNS만 이 네트워크의 값으로 바꾼다. 나머지 TCP/IP 칸은 읽은 값을 도로 쓴다.
        // 양식이나 화면이 확인된 모양이 아니면 바꾸지 않고 손으로 넣는 방법을 알려 준다.
        public string EnsureDns(out string note)
        {
            // Every path returns null. The outcome reaches the caller only through note.
            note = "";
            string tx = Http("GET", "a_network_tcpip.xml", null);
            int ta = tx.IndexOf("<Interface>", StringComparison.Ordinal);
            // Reading starts at the first Interface block, so later interfaces are not looked at.
            string t = ta >= 0 ? tx.Substring(ta) : tx; // 첫 인터페이스 구획부터 읽는다
            string gen = Sect(t, "TcpipGeneral"), addr = Sect(gen, "Address"), dns = Sect(gen, "Dns"),
                   v6 = Sect(gen, "Ipv6Address"), list = Sect(dns, "ServerList");
            // If there is no Dns section or no server list, nothing is changed.
            if (dns == "" || list == "") { note = "DNS 칸을 찾지 못해 그대로 뒀어요."; return null; }
            List<string> cur = new List<string>();
            foreach (Match m in Regex.Matches(list, "<IpAddress>([^<]*)</IpAddress>")) cur.Add(m.Groups[1].Value.Trim());
            // wrong holds the current servers that are neither empty nor 0.0.0.0.
            List<string> wrong = cur.FindAll(delegate (string v) { return v != "" && v != "0.0.0.0"; });
            // Only a device with a directly set IP is changed. Any other method leaves DNS as it
            // is.
            if (Tag(addr, "IpDefinitionMethod") != "Direct") { note = "IP를 자동으로 받는 복사기라 DNS는 그대로 뒀어요."; return null; }
            // The wanted servers come from NetInfo.PcDns for the device's address.
            List<string> pcDns = NetInfo.PcDns(ip);
            foreach (string d in wrong) if (pcDns.Contains(d)) { note = "DNS가 이 네트워크와 맞아서 그대로 뒀어요."; return null; }
            // If the PC list could not be read but the device already has servers, those servers
            // are kept.
            if (pcDns.Count == 0 && wrong.Count > 0) { note = "이 PC의 DNS를 읽지 못해서 복사기 DNS는 그대로 뒀어요."; return null; }
            List<string> want = new List<string>(pcDns);
            // Reached only when the PC list is empty and the device has no servers. The gateway
            // (if set) and then a fixed public resolver are used.
            if (want.Count == 0)
            {
                string gw = Tag(addr, "Gateway");
                if (gw != "" && gw != "0.0.0.0") want.Add(gw);
                want.Add("168.126.63.1"); // KT DNS
            }
            // The list is trimmed to the device's slot count. For example, 3 wanted servers with 2
            // slots keeps the first 2.
            if (cur.Count > 0 && want.Count > cur.Count) want = want.GetRange(0, cur.Count); // 칸이 slot 수만큼이다
            // Every bail-out below sets this manual instruction as the note.
            string manual = (wrong.Count > 0 ? "DNS가 이 네트워크와 달라요! " : "DNS가 비어 있어요! ")
                + "이 기종은 자동으로 못 바꿔요 → 복사기 화면의 네트워크(TCP/IP) 설정에서 DNS 서버를 "
                + string.Join(", ", want.ToArray()) + " (으)로 넣어 주세요.";
            // With no IpAddress slots there is no DNS field to write.
            if (cur.Count == 0) { note = manual; Log.W("예전 화면 DNS: DNS 칸이 없어 안 씀"); return null; }
            // The whole TCP/IP form is reposted, so its exact field list must be known.
            HashSet<string> fn = FormNames(tx, "PSL_AN_TCP_TCP");
            if (fn == null) { note = manual; Log.W("예전 화면 DNS: 양식 틀을 못 찾아 안 씀"); return null; }
            // Any AN_TCP_ field that is neither in TcpKnown nor a known prefix plus up to two
            // characters stops the change. For example, AN_TCP_T_DNS2 passes and an unlisted
            // AN_TCP_X_NEW stops it.
            foreach (string n in fn)
                if (n.StartsWith("AN_TCP_", StringComparison.Ordinal) && Array.IndexOf(TcpKnown, n) < 0
                    && !Array.Exists(TcpKnown, delegate (string k) { return n.StartsWith(k, StringComparison.Ordinal) && n.Length - k.Length <= 2; }))
                { note = manual; Log.W("예전 화면 DNS: 모르는 칸(" + n + ")이 있어 안 씀"); return null; }
            // Raw port entries must appear as Index, Enable, PortNo in this order to be matched.
            MatchCollection slots = Regex.Matches(Sect(t, "RawPort"), "<PortInfo><Index>(\\d+)</Index><Enable>([^<]*)</Enable><PortNo>([^<]*)</PortNo>");
            // The layout is accepted only with TCP/IP enabled, IPv6 On, at least one raw port, an
            // IP address and a subnet mask, and every raw port enabled.
            bool shape = Tag(gen, "Enable") == "true" && Tag(gen, "Ipv6Enable") == "On" && slots.Count > 0
                         && Tag(addr, "IpAddress") != "" && Tag(addr, "Subnetmask") != "";
            // A single disabled raw port rejects the whole layout.
            foreach (Match s in slots) if (s.Groups[2].Value != "true") shape = false;
            if (!shape) { note = manual; Log.W("예전 화면 DNS: 확인된 모양이 아니라 안 씀"); return null; }

            // The form is rebuilt from the values just read, so every field except DNS is posted
            // back unchanged.
            string tok = Tag(tx, "Token");
            List<string> f = new List<string> { "func", "PSL_AN_TCP_TCP" };
            // The token is sent only when the page has one and the form lists h_token.
            if (tok != "" && fn.Contains("h_token")) { f.Add("h_token"); f.Add(tok); }
            f.AddRange(new[] {
                "AN_TCP_H_CHG", "false", "AN_TCP_H_FRC1", "", "AN_TCP_H_FRC2", "", "AN_TCP_H_FRC3", "", "AN_TCP_H_FRC4", "",
                "AN_TCP_S_TCP", Tag(gen, "Enable"), "AN_TCP_S_SPE", Tag(Sect(t, "Ethernet"), "SpeedConfig"),
                "AN_TCP_S_IPD", Tag(addr, "IpDefinitionMethod")});
            // Auto-config names are numbered from 1 in the order the page lists them.
            int ai = 0;
            foreach (Match m in Regex.Matches(addr, "<AutoConfig><Index>\\d+</Index><Name>([^<]*)</Name>"))
            { ai++; f.Add("AN_TCP_H_AUT" + ai); f.Add(m.Groups[1].Value); }
            f.AddRange(new[] {
                "AN_TCP_T_IPA", Tag(addr, "IpAddress"), "AN_TCP_T_SUB", Tag(addr, "Subnetmask"), "AN_TCP_T_DEF", Tag(addr, "Gateway"),
                "AN_TCP_S_IP6", Tag(gen, "Ipv6Enable"), "AN_TCP_S_I6A", Tag(v6, "Auto"), "AN_TCP_S_DH6", Tag(v6, "Dhcp")});
            // Each raw port sends three fields numbered by its own Index. The checkbox value is
            // "RAWPortNumber" plus that index.
            foreach (Match m in slots)
            {
                string n = m.Groups[1].Value;
                f.AddRange(new[] { "AN_TCP_H_RAW" + n, n, "AN_TCP_C_RAW" + n, "RAWPortNumber" + n, "AN_TCP_T_RAW" + n, m.Groups[3].Value });
            }
            f.AddRange(new[] {
                "AN_TCP_T_HOS", Tag(dns, "HostName"), "AN_TCP_S_DDN", Tag(dns, "DynamicDnsSetting"), "AN_TCP_S_LMN", Tag(dns, "Llmnr"), "AN_TCP_S_DAO", Tag(dns, "DnsDomainAutoObtain"), "AN_TCP_S_SDAO", Tag(dns, "DnsSearchDomainAutoObtain"),
                "AN_TCP_T_DOM0", Tag(dns, "DomainName")});
            // Search domains follow DOM0 and are numbered from 1.
            int di = 0;
            foreach (Match m in Regex.Matches(dns, "<DnsSearchDomain><Index>\\d+</Index><DomainName>([^<]*)</DomainName>"))
            { di++; f.Add("AN_TCP_T_DOM" + di); f.Add(m.Groups[1].Value); }
            f.Add("AN_TCP_S_SAO"); f.Add(Tag(dns, "DnsServerAutoObtain"));
            for (int i = 0; i < cur.Count; i++) { f.Add("AN_TCP_T_DNS" + (i + 1)); f.Add(i < want.Count ? want[i] : "0.0.0.0"); }
            f.Add("AN_TCP_S_I6SAO"); f.Add(Tag(dns, "Ipv6DnsServerAutoObtain"));
            int ii = 0;
            foreach (Match m in Regex.Matches(Sect(dns, "Ipv6ServerList"), "<IpAddress>([^<]*)</IpAddress>"))
            { ii++; f.Add("AN_TCP_T_I6DNS" + ii); f.Add(m.Groups[1].Value); }
            f.AddRange(new[] {
                "AN_TCP_S_SLP", Tag(Sect(t, "Slp"), "Enable"), "AN_TCP_S_LPD", Tag(Sect(t, "Lpr"), "Enable")});
            // 양식에 있는 칸(또는 번호만 붙은 칸)만 보낸다. IP/DNS 칸이 양식에 없으면 쓰지 않는다.
            List<string> fw = new List<string>();
            // A field is kept when its exact name is in the form, or when a form name of at least
            // 10 characters is its prefix with at most two characters left over. For example,
            // AN_TCP_T_DNS2 matches AN_TCP_T_DNS.
            for (int i = 0; i + 1 < f.Count; i += 2)
            {
                string n = f[i];
                // func and h_token are always kept.
                bool ok = n == "func" || n == "h_token" || fn.Contains(n);
                if (!ok) foreach (string k in fn)
                    { if (n.StartsWith(k, StringComparison.Ordinal) && n.Length - k.Length <= 2 && k.Length >= 10) { ok = true; break; } }
                // Other unmatched fields are dropped silently. A missing IP address or DNS field
                // stops the whole change instead.
                if (ok) { fw.Add(n); fw.Add(f[i + 1]); }
                else if (n.StartsWith("AN_TCP_T_IPA") || n.StartsWith("AN_TCP_T_DNS")) { note = manual; Log.W("예전 화면 DNS: 양식에 " + n + " 칸이 없어 안 씀"); return null; }
            }
            // The code is only logged; success is checked by reading the page again.
            string res = Send("a_user.cgi", F(fw.ToArray()));
            // 적용에 시간이 걸려 기다린 뒤 다시 읽는다.
            Thread.Sleep(4000);
            string id = "";
            // The device may be slow to answer while it applies the network change. Up to five
            // reads are tried, with three seconds between failed ones.
            for (int att = 0; att < 5 && id == ""; att++)
            {
                try { id = Http("GET", "a_network_tcpip.xml", null); } catch { Thread.Sleep(3000); }
            }
            // The read-back uses the same first-Interface rule as the read above.
            int ia = id.IndexOf("<Interface>", StringComparison.Ordinal);
            string now = Sect(Sect(Sect(ia >= 0 ? id.Substring(ia) : id, "TcpipGeneral"), "Dns"), "ServerList");
            Match m2 = Regex.Match(now, "<IpAddress>([^<]*)</IpAddress>");
            // want always has at least one entry here. It came from the PC list, or from the
            // fallback, and was trimmed only to a slot count of 1 or more.
            if (m2.Success && m2.Groups[1].Value.Trim() == want[0])
            {
                note = (wrong.Count > 0 ? "DNS를 이 네트워크 것으로 바꿨어요 (" : "DNS를 넣었어요 (") + string.Join(", ", want.ToArray()) + ").";
                Log.W("예전 화면 DNS " + (wrong.Count > 0 ? "바꿈" : "넣음") + ": " + string.Join(",", wrong.ToArray()) + " → " + string.Join(",", want.ToArray()));
                return null;
            }
            // A failed save still returns null and leaves the manual instruction in note.
            Log.W("예전 화면 DNS 저장 안 됨(코드 " + res + ")"); note = manual;
            return null;
        }

        // ---- 카운터 통지(PSL_AS_REP_REP) -------------------------------------------------
        // slot 칸에 받을 주소를 넣고 첫 일정을 매일로 켠다. 나머지 칸과 일정은 읽은 값을 도로 쓴다.
        private static string RepForm(string cr, string tok, string but, string name, int slot, string to)
        {
            // Builds the whole counter report form from a CounterReport section. slot is the
            // address slot to fill with to, and -1 reposts everything as read.
            MatchCollection rr = Regex.Matches(cr, "<ReportAddress>(.*?)</ReportAddress>", RegexOptions.Singleline);
            // Only Schedule elements that start with an Index are matched here. The per-address
            // <Schedule>true</Schedule> flags are read separately below.
            MatchCollection sched = Regex.Matches(cr, "<Schedule><Index>(.*?)</Schedule>", RegexOptions.Singleline);
            List<string> f = new List<string> { "func", "PSL_AS_REP_REP" };
            if (!string.IsNullOrEmpty(tok)) { f.Add("h_token"); f.Add(tok); }
            f.AddRange(new[] { "AS_REP_H_BUT", but, "AS_REP_T_DVN", name });
            // Two report schedules are always sent.
            for (int j = 1; j <= 2; j++)
            {
                string sc = sched.Count >= j ? sched[j - 1].Value : "";
                string ct = Tag(sc, "CycleType");
                string num = j.ToString();
                // When a slot is being written, schedule 1 is forced to daily every 1. Otherwise
                // each schedule mirrors the one read: Day gives 1, Week gives 2 with its weekday,
                // and anything else, including a missing schedule, gives 3 (monthly).
                if (j == 1 && slot >= 0) f.AddRange(new[] { "AS_REP_R_SCH1", "1", "AS_REP_T_IVD1", "1" });
                else if (ct == "Day") f.AddRange(new[] { "AS_REP_R_SCH" + num, "1", "AS_REP_T_IVD" + num, Or(Tag(sc, "Cycle"), "1") });
                else if (ct == "Week") f.AddRange(new[] { "AS_REP_R_SCH" + num, "2", "AS_REP_T_IVW" + num, Or(Tag(sc, "Cycle"), "1"), "AS_REP_S_DOW" + num, Or(Tag(sc, "DayOfWeek"), "Mon") });
                else f.AddRange(new[] { "AS_REP_R_SCH" + num, "3", "AS_REP_T_IVM" + num, Or(Tag(sc, "Cycle"), "1"), "AS_REP_T_DOM" + num, Or(Tag(sc, "Date"), "1") });
            }
            // Every address slot is resent, so slots other than the chosen one keep their read
            // address.
            for (int i = 0; i < rr.Count; i++)
            {
                string x = rr[i].Value;
                string ch = (i + 1).ToString(); // 주소 칸의 순서
                // Slots are numbered from 1 in page order.
                f.Add("AS_REP_T_ADR" + ch); f.Add(i == slot ? to : Tag(x, "EmailAddress"));
                f.Add("AS_REP_T_ECO" + ch); f.Add(Or(Tag(x, "EcoRelateInfo"), "On"));
                // Each address holds two schedule flags.
                MatchCollection ss = Regex.Matches(x, "<Schedule>([^<]*)</Schedule>");
                for (int j = 0; j < 2; j++)
                {
                    // The chosen slot gets schedule 1 turned on and keeps schedule 2 as read. An
                    // off flag is left out of the form, as an unchecked box would be.
                    bool on = (i == slot && j == 0) || (j < ss.Count && ss[j].Groups[1].Value == "true");
                    if (on) { f.Add("AS_REP_C_NOT" + ch + (j + 1)); f.Add("on"); }
                }
            }
            // F escapes every value. The token is added only when the caller passed one.
            return F(f.ToArray());
        }

        private string PutCounter(string name, string to, string but)
        {
            // 같은 주소가 있는 칸, 없으면 빈 칸을 쓴다 — 다른 받는 주소는 건드리지 않는다.
            string tx = Http("GET", "a_system_report.xml", null), cr = Sect(tx, "CounterReport");
            // The counter report section and its address list must both exist before anything is
            // posted.
            if (cr == "") return "이 복사기에서는 카운터 통지 칸을 찾지 못했어요.";
            MatchCollection rr = Regex.Matches(cr, "<ReportAddress>(.*?)</ReportAddress>", RegexOptions.Singleline);
            if (rr.Count == 0) return "이 복사기에서는 카운터 통지 칸을 찾지 못했어요.";
            int slot = -1;
            // The slot that already holds to is used first, compared case-insensitively. Otherwise
            // the first empty slot is used. For example, [a@x, "", b@x] with to=b@x uses slot 2,
            // and with to=c@x uses slot 1.
            for (int i = 0; i < rr.Count; i++) if (string.Equals(Tag(rr[i].Value, "EmailAddress"), to, StringComparison.OrdinalIgnoreCase)) { slot = i; break; }
            if (slot < 0)
                for (int i = 0; i < rr.Count; i++) if (Tag(rr[i].Value, "EmailAddress") == "") { slot = i; break; }
            // If every slot holds a different address, nothing is posted.
            if (slot < 0) return "카운터 받을 주소 칸이 다 차 있어요. 복사기 화면에서 하나를 비워 주세요.";
            // When the form is unknown the token is still sent (Has is true on null).
            HashSet<string> fr = FormNames(tx, "PSL_AS_REP_REP");
            // The device name goes through AsciiName before it is posted.
            string res = Send("a_user.cgi", RepForm(cr, Has(fr, "h_token") ? Tag(tx, "Token") : "", but, SindohWeb.AsciiName(name), slot, to));
            Thread.Sleep(1500);
            string y = Sect(Http("GET", "a_system_report.xml", null), "CounterReport");
            // Saved means to appears as the text of some element anywhere in the report section,
            // case-insensitively.
            if (y.IndexOf(">" + to + "<", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            Log.W("예전 화면 카운터 통지 저장 안 됨(코드 " + res + ")");
            return "카운터 통지가 저장되지 않았어요." + (res == "" ? "" : " (" + res + ")");
        }

        /// <summary>
        /// The button value also changes whether the device saves the settings or sends a test
        /// mail.
        /// </summary>
        public string SetCounter(string name, string to, bool test) { return PutCounter(name, to, test ? "Send" : "Apply"); } // Apply=저장, Send=시험
        /// 복사기에 이미 다른 이메일 보내기 설정이 있으면 그 설명을, 없거나 우리 설정이면 null.
        public string ExistingMail(string email, out string from)
        {
            // from is always set to the current From value, even when null is returned.
            string ms = Sect(Http("GET", "a_network_send.xml", null), "MailSend");
            string server = Tag(ms, "ServerAddress"), f = Tag(ms, "From");
            from = f;
            if (server == "" || server == "0.0.0.0") return null; // 서버가 없으면 덮을 설정도 없다
            if (string.Equals(server, Whois.SmtpHost, StringComparison.OrdinalIgnoreCase) && (f == "" || string.Equals(f, email, StringComparison.OrdinalIgnoreCase))) return null; // 이미 우리 서버/주소(재실행)
            return "서버 " + server + (f == "" ? "" : " / 보내는 주소 " + f);
        }

        // 세션이 끊기지 않게 가볍게 한 번 읽는다.
        public void Ping()
        {
            // Any failure is ignored. Ping only keeps the session in use.
            try { Http("GET", "a_system_counter.xml", null); }
            catch { }
        }

        // 쿠키가 남아 있어도 장치가 잊기도 한다 — 현재 상태로 직접 묻는다(실패는 false).
        public bool Alive()
        {
            // True only when the counter page still reports Admin login mode.
            try { return Http("GET", "a_system_counter.xml", null).IndexOf("<LoginMode>Admin", StringComparison.Ordinal) >= 0; }
            catch { return false; }
        }
        public string Relogin()
        {
            // The old cookies are dropped so the new login starts a fresh session.
            cookies.Clear();
            loggedIn = false;
            // If UsedPw was never set, Login sends an empty password.
            return Login(UsedPw);
        }

        // 카운터 통지 칸으로 시험 메일을 보낸다. 처음 읽은 카운터 통지는 되돌리기용으로 둔다.
        public string SendTestMail(string to, string token)
        {
            // Reads the counter report before any change so it can be kept for RestoreCounter.
            string tx = Http("GET", "a_system_report.xml", null);
            string cr = Sect(tx, "CounterReport");
            if (cr == "") return "이 복사기에서는 시험 메일을 보내는 칸을 찾지 못했어요.";
            // Only the first read is kept, so repeated test mails still restore the original
            // state.
            if (snapCr == null) snapCr = cr;
            // The name is token if given, else the ASCII model name, else "mail-test".
            return PutCounter(Or(token, Or(SindohWeb.AsciiName(Tag(cr, "ModelName")), "mail-test")), to, "Send");
        }

        /// 처음 읽은 카운터 통지로 되돌린다. 스냅샷이 없으면 손대지 않았으니 통과.
        public string RestoreCounter()
        {
            if (snapCr == null) return null;           // 카운터 통지를 건드리지 않은 실행
            // The page is read fresh for the current token. Every field comes from the snapshot
            // with slot -1, so addresses and schedules are reposted as first read.
            string y = Http("GET", "a_system_report.xml", null);
            // The model name is posted as it stands, without AsciiName.
            string r = Send("a_user.cgi", RepForm(snapCr, Has(FormNames(y, "PSL_AS_REP_REP"), "h_token") ? Tag(y, "Token") : "", "Apply",
                Tag(snapCr, "ModelName"), -1, ""));
            Thread.Sleep(1200);
            string z = Sect(Http("GET", "a_system_report.xml", null), "CounterReport");
            // Only the first EmailAddress of the snapshot and of the new read are compared.
            Match m1 = Regex.Match(snapCr, "<EmailAddress>([^<]*)</EmailAddress>"),
                  m2 = Regex.Match(z, "<EmailAddress>([^<]*)</EmailAddress>");
            // On success the snapshot is cleared, so a later call does nothing and returns null.
            if (m1.Success && m2.Success && m1.Groups[1].Value == m2.Groups[1].Value) { snapCr = null; return null; }
            Log.W("예전 화면 카운터 통지 되돌리기 안 됨(코드 " + r + ")");
            return "카운터 통지 설정을 되돌리지 못했어요.";
        }

        // 공유 주소록에 이메일 주소를 넣는다. 이미 있으면 existed=true로 그냥 돌아간다.
        public string AddEmail(string name, string addr, out bool existed)
        {
            existed = false;
            // The duplicate check looks for addr as element text anywhere in the address book,
            // case-insensitively.
            string book = Http("GET", "abbr.xml", null);
            if (book.IndexOf(">" + addr + "<", StringComparison.OrdinalIgnoreCase) >= 0) { existed = true; return null; }
            // Opens the new-entry screen first, so that the edit page read next describes a new
            // email entry.
            Http("POST", "scan.cgi", F("func", "PSL_C_ABR_NEW", "H_NEW", "new", "S_SMO", "Email", "H_AKI", "Public", "H_FAV", "")); // 새 등록 화면을 연다
            string ed = Http("GET", "abbr_edit.xml", null);
            // The edit page must mention the email form or Email. Otherwise the book is treated as
            // closed to outside entries.
            if (!ed.Contains("PSL_C_A_EML_PTR") && !ed.Contains("Email")) { Log.W("예전 화면 주소록 새 등록 화면을 못 엶"); return "이 복사기는 주소록을 밖에서 넣지 못하게 막혀 있어요. 복사기 화면에서 직접 등록해 주세요."; }
            // When the edit page has a token, H_Kind, B_Name and B_Dest are sent with it. Without
            // a token all four are left out.
            string tok = Tag(ed, "Token"); bool useTok = tok != "";
            string res = Send("scan.cgi", F(
                "func", "PSL_C_A_EML_PTR",
                useTok ? "h_token" : null, tok,
                "H_NUM", "new", "H_AKI", "Public", "H_FAV", "",
                useTok ? "H_Kind" : null, "Email", useTok ? "B_Name" : null, "", useTok ? "B_Dest" : null, "",
                "R_NUM_", "Space", "T_NAM", name, "C_LANG", "", "T_FURI", "", "S_SER", "Abc", "T_ADD", addr,
                "C_WEL", "on", "R_REF", "Level", "S_LEV", "0"));
            // Added means addr now appears in the address book. The returned code is only shown
            // when it did not.
            string after = Http("GET", "abbr.xml", null);
            if (after.IndexOf(">" + addr + "<", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            Log.W("예전 화면 주소록 등록 안 됨(코드 " + res + ")");
            return "복사기가 주소록 등록을 받아 주지 않았어요." + (res == "" ? "" : " (" + res + ")");
        }

        /// 진단 기록용 한 줄 — 지금의 이메일 보내기와 본체 등록 값.
        public string Summary()
        {
            // Reads both pages fresh. Tags that are missing show as empty in the line.
            string ms = Sect(Http("GET", "a_network_send.xml", null), "MailSend"), ad = Http("GET", "a_environment_machine.xml", null);
            return "classic smtp=" + Tag(ms, "ServerAddress") + ":" + Tag(ms, "PortNo") + " enc=" + Tag(ms, "EncryptionSetting")
                 + " from=" + Tag(ms, "From") + " auth=" + Tag(Sect(ms, "Authentication"), "Type")
                 + " user=" + Tag(Sect(ms, "SmtpAuthSetting"), "User") + " pwExist=" + Tag(ms, "PasswordExist")
                 + " | devMail=" + Tag(ad, "DeviceAddress") + " adminMail=" + Tag(Sect(ad, "Admin"), "Address");
        }

        // ---- 되돌리기 --------------------------------------------------------------------
        // 처음 읽은 설정(되돌리기용)과 본체 등록에 쓴 관리자 주소.
        private string snapDev, snapCr, snapMs, adminAddrUsed;

        /// <summary>
        /// Known TCP/IP field names. EnsureDns accepts an AN_TCP_ field only if it equals one of
        /// these or is one of these plus up to two characters (numbered fields).
        /// </summary>
        private static readonly string[] TcpKnown = {
            "func", "h_token", "h_wizard", "h_wizscreen", "AN_TCP_TCP", "AN_TCP_H_CHG", "AN_TCP_H_FRC", "AN_TCP_S_TCP",
            "AN_TCP_S_SPE", "AN_TCP_S_IPD", "AN_TCP_H_AUT", "AN_TCP_C_AUT", "AN_TCP_T_IPA", "AN_TCP_T_SUB", "AN_TCP_T_DEF",
            "AN_TCP_S_IP6", "AN_TCP_S_I6A", "AN_TCP_S_DH6", "AN_TCP_T_I6G", "AN_TCP_T_I6P", "AN_TCP_T_I6T", "AN_TCP_H_RAW",
            "AN_TCP_C_RAW", "AN_TCP_T_RAW", "AN_TCP_T_HOS", "AN_TCP_S_DDN", "AN_TCP_S_LMN", "AN_TCP_S_DAO", "AN_TCP_S_SDAO",
            "AN_TCP_T_DOM", "AN_TCP_S_SAO", "AN_TCP_T_DNS", "AN_TCP_S_I6SAO", "AN_TCP_T_I6DNS", "AN_TCP_T_SIT", "AN_TCP_S_SLP",
            "AN_TCP_S_LPD" };

        /// 처음 읽은 카운터 통지, 이메일 보내기, 본체 등록 값을 돌려준다. 비밀번호는 읽을 수 없어 돌리지 않는다.
        /// 첫 실패 문구를 돌려주고, 모두 되돌렸으면 null.
        public string Rollback()
        {
            // Holds the first failure message. Later failures never replace it because of the ??
            // below.
            string first = null;
            // The counter report is restored first. A thrown error is turned into a message so the
            // other restores still run.
            try { string r0 = RestoreCounter(); if (r0 != null) first = r0; }
            catch (Exception x) { first = x.Message; }
            try
            {
                // Runs only when SetSmtp took a snapshot.
                if (snapMs != null)
                {
                    string ms = snapMs, vs = Sect(ms, "VerificationStrength"), au = Sect(ms, "AuthSystemSetting"), lim = Sect(ms, "ServerLimit");
                    bool sau = Tag(Sect(ms, "Authentication"), "Type") == "SmtpAuthentication";
                    bool pexist = Tag(ms, "PasswordExist") == "true";
                    bool limOn = Tag(lim, "Enable") == "true" && Tag(lim, "LimitSize") != "";
                    // The field list is read once. The body builder below reads the page again
                    // each time for a fresh token.
                    string rec0 = Http("GET", "a_network_send.xml", null);
                    HashSet<string> fnE = FormNames(rec0, "PSL_AN_ESM_SEN");
                    bool ssl = Tag(ms, "EncryptionSetting") == "UserSslTsl";
                    // Builds the SMTP form from the snapshot. auth adds the SMTP-auth fields, and
                    // clearPw marks the password as changed while sending it empty. With SSL the
                    // port goes in the SslTslPortNo field, otherwise in the plain port field.
                    Func<bool, bool, string, string> body = delegate (bool auth, bool clearPw, string user)
                    {
                        string r1 = Http("GET", "a_network_send.xml", null);
                        return F(
                        "func", "PSL_AN_ESM_SEN", TokKey(fnE, Tag(r1, "Token")), Tag(r1, "Token"),
                        "AN_ESM_H_PEX", clearPw ? "true" : "false",
                        Tag(ms, "Enable") == "false" ? null : "AN_ESM_C_ESD", "on",
                        "AN_ESM_S_SSE", Or(Tag(ms, "ScanSending"), "true"),
                        "AN_ESM_S_SNF", Or(Tag(ms, "StatusNotify"), "true"),
                        "AN_ESM_S_TNF", Or(Tag(ms, "TotalCounterNotify"), "true"),
                        "AN_ESM_T_SMP", Or(Tag(ms, "ServerAddress"), "0.0.0.0"),
                        "AN_ESM_S_TSL", Or(Tag(ms, "EncryptionSetting"), "Off"),
                        ssl ? "AN_ESM_T_POS" : "AN_ESM_T_POR", ssl ? Or(Tag(ms, "SslTslPortNo"), "465") : Or(Tag(ms, "PortNo"), "25"),
                        "AN_ESM_S_EXD", Or(Tag(vs, "ExpirationDate"), "On"),
                        "AN_ESM_S_CND", Or(Tag(vs, "CN"), "Off"), "AN_ESM_S_KYD", Or(Tag(vs, "KeyDirections"), "Off"),
                        "AN_ESM_S_CHD", Or(Tag(vs, "Chain"), "Off"), "AN_ESM_S_LCD", Or(Tag(vs, "LapseConfirmation"), "Off"),
                        "AN_ESM_S_TIM", Or(Tag(ms, "TimeOut"), "60"),
                        "AN_ESM_S_MAX", limOn ? "true" : "false",
                        limOn ? "AN_ESM_T_CAP" : null, Tag(lim, "LimitSize"),
                        // 관리자 주소는 처음 읽은 본체 등록의 값으로 돌린다
                        fnE != null && fnE.Contains("AN_ESM_T_ADA") ? "AN_ESM_T_ADA" : null, Tag(Sect(snapDev ?? "", "Admin"), "Address"),
                        "AN_ESM_T_MAI", Tag(ms, "From"),
                        "AN_ESM_S_PBS", "false", "AN_ESM_T_POP", Or(Tag(ms, "PopBeforeSmtpSetting"), "5"),
                        auth ? "AN_ESM_C_SAU" : null, "on",
                        auth ? "AN_ESM_S_AM1" : null, Or(Tag(au, "Kerberos"), "On"), auth ? "AN_ESM_S_AM2" : null, Or(Tag(au, "Ntlm_v1"), "On"),
                        auth ? "AN_ESM_S_AM3" : null, Or(Tag(au, "Digest_Md5"), "On"), auth ? "AN_ESM_S_AM4" : null, Or(Tag(au, "Cram_Md5"), "On"),
                        auth ? "AN_ESM_S_AM5" : null, Or(Tag(au, "Login"), "On"), auth ? "AN_ESM_S_AM6" : null, Or(Tag(au, "Plain"), "On"),
                        "AN_ESM_T_USE", user, clearPw ? "AN_ESM_P_PAS" : null, "", "AN_ESM_T_REA", Tag(Sect(ms, "SmtpAuthSetting"), "Realm")); };
                    // The same original user is sent in both posts.
                    string smtpUser = Tag(Sect(ms, "SmtpAuthSetting"), "User");
                    // The password cannot be read back, so this is the only way to undo a password
                    // that did not exist before. The second post then sets the real auth state.
                    if (!pexist) { Send("a_user.cgi", body(true, true, smtpUser)); Thread.Sleep(1200); } // 원래 비밀번호가 없었으면 먼저 비밀번호를 비운다
                    Send("a_user.cgi", body(sau, false, smtpUser)); // 원래 인증 방식으로 돌린다 — 비밀번호는 손대지 않음
                    Thread.Sleep(1200);
                    // Reads back after a short wait.
                    string c = Sect(Http("GET", "a_network_send.xml", null), "MailSend");
                    // Only ServerAddress and From are compared. On a match the snapshot is
                    // cleared, so a second Rollback skips this part.
                    if (Tag(c, "ServerAddress") != Tag(ms, "ServerAddress") || Tag(c, "From") != Tag(ms, "From")) { Log.W("예전 화면 이메일 설정 되돌리기 안 됨"); first = first ?? "이메일 설정을 되돌리지 못했어요."; }
                    else snapMs = null;
                }
                // Runs only when SetDevice took a snapshot. Every field comes from that snapshot
                // except the token.
                if (snapDev != null)
                {
                    string d = snapDev, adm = Sect(d, "Admin");
                    string a = Http("GET", "a_environment_machine.xml", null);
                    string tok = Tag(a, "Token");
                    // As in SetDevice, Organization and Department go only when the form has them
                    // or the form is unknown.
                    HashSet<string> dv = FormNames(a, "PSL_AV_DIF_DEV");
                    Send("a_user.cgi", F(
                        "func", "PSL_AV_DIF_DEV", TokKey(dv, tok), tok,
                        "AV_DIF_T_PLA", Tag(Sect(d, "UserContact"), "Location"),
                        "AV_DIF_T_ADM", Tag(adm, "Name"), "AV_DIF_T_AML", Tag(adm, "Address"),
                        "AV_DIF_T_INT", Tag(adm, "InternalTelephone"),
                        Has(dv, "AV_DIF_T_ONT") ? "AV_DIF_T_ONT" : null, Tag(adm, "Organization"),
                        Has(dv, "AV_DIF_T_DPT") ? "AV_DIF_T_DPT" : null, Tag(adm, "Department"),
                        "AV_DIF_T_NAM", Tag(d, "DeviceName"), "AV_DIF_T_HML", Tag(d, "DeviceAddress")));
                    Thread.Sleep(1200);
                    // Only DeviceAddress is checked, with an exact, case-sensitive comparison. On
                    // a match the snapshot is cleared.
                    if (Tag(Http("GET", "a_environment_machine.xml", null), "DeviceAddress") != Tag(d, "DeviceAddress"))
                    { Log.W("예전 화면 본체 등록 되돌리기 안 됨"); first = first ?? "본체 등록을 되돌리지 못했어요."; }
                    else snapDev = null;
                }
            } catch (Exception x) { Log.W("예전 화면 되돌리기 오류: " + x.Message); first = first ?? x.Message; }
            // Returns null only when no restore failed or threw.
            return first;
        }
    }
}
