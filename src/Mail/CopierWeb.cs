using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Syderio.Mail
{
    // 복사기 한 대의 웹 화면 — 예전 화면(ClassicWeb)과 캐논(CanonMail)이 같은 모양으로 다룬다.
    // 실패는 한국어 문구(string), 성공은 null.
    internal interface ICopierMail
    {
        string UsedPw { get; set; }                 // 들어가는 데 통한 관리자 비밀번호(다시 들어가기에 씀)
        bool WrongPassword { get; }
        string[] FactoryPws { get; }
        bool SupportsExtras { get; }
        bool SupportsCounter { get; }
        bool ConnectTestOnly { get; }               // 시험 메일 대신 복사기의 연결 확인만 하는 기종
        bool SendsCounterTest { get; }
        string Login(string adminPw);
        string LoginPublic();
        void Logout();
        string SetDevice(string email);
        string SetSmtp(string email, string pw);
        string EnsureDns(out string note);
        string SendTestMail(string to, string token);
        void Ping();
        bool Alive();
        string Relogin();
        string RestoreCounter();
        string Rollback();
        string AddEmail(string name, string addr, out bool existed);
        string SetCounter(string name, string to, bool test);
    }

    // IP에서 어떤 복사기 화면이 답하는지 보고, 관리자로 들어간다.
    internal static class CopierWeb
    {
        public static string LastKind;              // "canon" / "classic" — 마지막으로 알아본 기종

        public static ICopierMail Create(string ip, out string err)
        {
            err = null;
            var canon = new CanonMail(ip);
            if (canon.IsCanon()) { LastKind = "canon"; return canon; }
            var classic = new ClassicWeb(ip);
            if (classic.IsClassic()) { LastKind = "classic"; return classic; }
            LastKind = null;
            Log.W("복사기 화면 없음: " + ip);
            err = "이 IP(" + ip + ")에서 복사기 관리 화면이 열리지 않아요. 복사기가 켜져 있는지, IP 주소가 맞는지 봐 주세요.";
            return null;
        }

        // 적은 비밀번호 → (knownOnly가 아니면) 공장 비밀번호 순서로 들어가 본다.
        // 모두 틀렸으면 needPw = true, fail = 복사기의 문구.
        public static ICopierMail LoginAny(string ip, string pw, bool knownOnly, out string fail, out bool needPw)
        {
            needPw = false;
            var web = Create(ip, out fail);
            if (web == null) return null;
            var tries = new List<string>();
            if (pw != null) tries.Add(pw);
            if (!knownOnly) tries.AddRange(web.FactoryPws.Where(f => f != pw));
            fail = "복사기 관리자 비밀번호가 있어야 들어갈 수 있어요.";
            foreach (string p in tries)
            {
                fail = web.Login(p);
                if (fail == null) { web.UsedPw = p; return web; }
                web.Logout();
                if (!web.WrongPassword) return null;   // 비밀번호 말고 다른 문제 — 더 해 보지 않는다
            }
            needPw = true;
            return null;
        }
    }

    // 예전 화면 복사기의 공용 도우미.
    internal static class SindohWeb
    {
        public static readonly string[] AdminDefaults = { "1234567812345678", "12345678" };   // 공장 관리자 비밀번호
        static readonly object lk = new object();
        static DateTime knocked = DateTime.MinValue;

        /// <summary>
        /// Keeps the printable ASCII of the name, trimmed: "abc-office 1" stays, Hangul is dropped.
        /// </summary>
        public static string AsciiName(string s)
        {
            return new string((s ?? "").Where(c => c >= ' ' && c <= '~').ToArray()).Trim();
        }

        // 복사기 세션을 열거나 닫은 때를 적어 둔다.
        public static void Knocked() { lock (lk) knocked = DateTime.Now; }

        // 복사기가 앞 세션을 다 닫을 수 있게, 마지막 노크 뒤 2초가 지날 때까지 기다린다.
        public static void Pace()
        {
            TimeSpan wait;
            lock (lk) wait = knocked.AddSeconds(2) - DateTime.Now;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }

    // 쿠키를 지니는 HTTP — 오류 상태도 본문을 돌려주고, 답이 없으면 예외.
    internal class Web
    {
        readonly CookieContainer jar = new CookieContainer();
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public string Get(string url, int timeoutMs) { return Call("GET", url, null, null, timeoutMs); }
        public string Post(string url, string body, string contentType, int timeoutMs) { return Call("POST", url, body, contentType, timeoutMs); }

        string Call(string method, string url, string body, string contentType, int timeoutMs)
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            q.Method = method;
            q.Timeout = q.ReadWriteTimeout = timeoutMs;
            q.Proxy = null;
            q.CookieContainer = jar;
            q.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) EmailTree";
            q.ServicePoint.Expect100Continue = false;
            foreach (var kv in Headers)
                if (kv.Key == "Referer") q.Referer = kv.Value; else q.Headers[kv.Key] = kv.Value;
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                q.ContentType = contentType;
                q.ContentLength = b.Length;
                using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse r;
            try { r = (HttpWebResponse)q.GetResponse(); }
            catch (WebException x) { r = x.Response as HttpWebResponse; if (r == null) throw; }
            using (r)
            using (var rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd();
        }

        public static string Form(Dictionary<string, string> f)
        {
            return string.Join("&", f.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")).ToArray());
        }
    }
}
