/*
 * Works with one fixed mail service's accounts. Whois finds a domain's MX hosts through nslookup,
 * checks SMTP credentials by running EHLO, STARTTLS and AUTH LOGIN by hand, and sends a test
 * message to the account itself. Pop3 opens a POP3-over-SSL session, counts messages and fetches
 * message prefixes with TOP. Judge classifies one fetched message, and HasNew runs it over the
 * newest messages. Open, MxOf, TryLogin and SendTest catch their own exceptions and report failure
 * through their return value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Mail
{
    // 보내는 메일 서버(SMTP) 로그인 확인과 시험 메일 보내기.
    internal static class Whois
    {
        public const string SmtpHost = "smtp.whoisworks.com";      // 제출(587, STARTTLS)
        public const int SmtpPort = 587;
        public const string MailDomain = "tree-mail.example";      // 아이디만 적었을 때 붙이는 도메인
        /// <summary>
        /// Input that is empty or already contains @ comes back only trimmed; otherwise the default
        /// domain is appended, so " kim " becomes "kim@tree-mail.example".
        /// </summary>
        public static string FullEmail(string typed)                 // 아이디만 적으면 메일 도메인 붙임
        { typed = (typed ?? "").Trim(); return typed == "" || typed.Contains("@") ? typed : typed + "@" + MailDomain; }
        /// <summary>
        /// Requires exactly one @, no whitespace, and a dot with text on both sides after the @.
        /// Null counts as empty and fails.
        /// </summary>
        public static bool LooksLikeEmail(string s) => Regex.IsMatch(s ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        public static List<string> MxOf(string email)                 // 도메인의 MX 호스트들
        {
            var res = new List<string>();
            try
            {
                // The domain is everything after the first @. With no @, IndexOf gives -1 and the
                // whole string is used.
                string d = email.Substring(email.IndexOf('@') + 1).Trim();
                var psi = new ProcessStartInfo("nslookup", "-type=mx " + d)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    // Standard output is read to the end before waiting, so the 8-second
                    // WaitForExit only bounds the wait after output closes.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(8000);
                    // Each "mail exchanger = host." line yields one host, lowercased and without
                    // the trailing root dot. On any exception, the hosts collected so far are
                    // returned, possibly none.
                    foreach (Match m in Regex.Matches(output, @"mail exchanger\s*=\s*(\S+)", RegexOptions.IgnoreCase))
                        res.Add(m.Groups[1].Value.TrimEnd('.').ToLowerInvariant());
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Plain substring test; MxOf has already lowercased the names.
        /// </summary>
        public static bool IsWhois(IEnumerable<string> mx) => mx.Any(h => h.Contains("whois"));

        public static string TryLogin(string email, string pw)        // null=성공, 아니면 실패 이유(한국어)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    c.ReceiveTimeout = c.SendTimeout = 10000;
                    c.Connect(SmtpHost, SmtpPort);
                    Stream stream = c.GetStream();
                    // Reads bytes up to each newline and keeps only the last line of a reply. A
                    // line whose fourth character is '-' (such as "250-SIZE") continues the reply,
                    // so reading stops at "250 OK". At end of stream it returns the last complete
                    // line, or "".
                    Func<Stream, string> read = st =>
                    {
                        var sb = new StringBuilder(); string line = "";
                        int b;
                        while ((b = st.ReadByte()) >= 0)
                        {
                            if (b == '\n') { line = sb.ToString().TrimEnd('\r'); sb.Length = 0; if (line.Length < 4 || line[3] != '-') break; }
                            else sb.Append((char)b);
                        }
                        return line;
                    };
                    // Each command is ASCII-encoded, terminated with CRLF and flushed at once.
                    Action<Stream, string> send = (st, line) => { var bb = Encoding.ASCII.GetBytes(line + "\r\n"); st.Write(bb, 0, bb.Length); st.Flush(); };
                    read(stream);                                       // greeting
                    send(stream, "EHLO emailtree"); read(stream);
                    send(stream, "STARTTLS");
                    // The TLS handshake only starts after a 220 reply to STARTTLS.
                    if (!read(stream).StartsWith("220")) return "메일 서버가 보안 연결(STARTTLS)을 받아 주지 않았어요";
                    var ssl = new SslStream(stream); ssl.AuthenticateAsClient(SmtpHost);
                    // From here on every command goes over the SslStream. EHLO is repeated because
                    // STARTTLS resets the SMTP session.
                    stream = ssl;
                    send(stream, "EHLO emailtree"); read(stream);
                    send(stream, "AUTH LOGIN"); read(stream);
                    // Replies to AUTH LOGIN and to the username are read but not checked; only the
                    // reply after the password decides the result.
                    send(stream, Convert.ToBase64String(Encoding.UTF8.GetBytes(email))); read(stream);
                    send(stream, Convert.ToBase64String(Encoding.UTF8.GetBytes(pw)));
                    string r = read(stream);
                    try { send(stream, "QUIT"); } catch { }
                    // 235 means the login succeeded. Any other reply, such as 535, is reported as
                    // wrong credentials.
                    return r.StartsWith("235") ? null : "아이디나 비밀번호가 맞지 않아요";
                }
            }
            catch (Exception e) { return "메일 서버에 연결하지 못했어요 (" + e.Message + ")"; }
        }

        // 시험 메일 — 자기 자신에게 보낸다.
        public static string SendTest(string email, string pw)        // null=성공
        {
            try
            {
                // Sender and recipient are both the account's own address.
                using (var m = new MailMessage(email, email))
                using (var cl = new SmtpClient(SmtpHost, SmtpPort))      // 발송: 587 STARTTLS
                {
                    m.Subject = "[Email Tree] 시험 메일이에요"; m.SubjectEncoding = Encoding.UTF8;
                    m.Body = "이 메일이 보이면 보내는 메일 서버가 잘 되는 거예요.\r\n\r\n" +
                             "복사기에 넣을 값\r\n- 보내는 메일 서버(SMTP): " + SmtpHost +
                             "\r\n- 포트: " + SmtpPort + "\r\n- 보안 연결: STARTTLS\r\n- 인증 아이디·보내는 사람 주소: " + email + "\r\n\r\noffice-print.example Email Tree";
                    m.BodyEncoding = Encoding.UTF8;
                    // With port 587, EnableSsl makes SmtpClient upgrade the connection through
                    // STARTTLS rather than use implicit TLS.
                    cl.EnableSsl = true;
                    cl.UseDefaultCredentials = false;
                    cl.Credentials = new NetworkCredential(email, pw);
                    cl.Timeout = 20000;
                    cl.Send(m);
                }
                return null;
            }
            catch (SmtpException e)
            {
                Log.W("시험 메일 안 됨: " + e.StatusCode + " " + e.Message);
                // These two status codes mean the login was refused, so the user is sent back to
                // the account check instead of getting the raw code.
                if (e.StatusCode == SmtpStatusCode.MustIssueStartTlsFirst || e.StatusCode == SmtpStatusCode.ClientNotPermitted)
                    return "보내는 서버가 로그인을 받아 주지 않았어요. [계정 확인]을 다시 눌러 주세요.";
                return "메일 서버가 받아 주지 않았어요 (" + e.StatusCode + ")";
            }
            catch (Exception e) { Log.W("시험 메일 오류: " + e.Message); return "시험 메일을 보내지 못했어요 (" + e.Message + ")"; }
        }
    }

    internal sealed class Pop3 : IDisposable
    {
        public const string Host = "pop.whoisworks.com";   // 받은 메일함 읽기(POP3 over SSL)
        public const int Port = 995;
        /// <summary>
        /// All three are set only by Open. s is the SslStream, and r reads reply lines from it.
        /// </summary>
        TcpClient c; Stream s; StreamReader r;

        public static Pop3 Open(string email, string pw)
        {
            var p = new Pop3();
            try
            {
                p.c = new TcpClient { ReceiveTimeout = 15000, SendTimeout = 15000 };
                p.c.Connect(Host, Port);
                var ssl = new SslStream(p.c.GetStream()); ssl.AuthenticateAsClient(Host);
                // Code page 28591 maps each byte to one char, so reply and header lines keep their
                // raw bytes.
                p.s = ssl; p.r = new StreamReader(ssl, Encoding.GetEncoding(28591));
                if (!(p.r.ReadLine() ?? "").StartsWith("+OK")) throw new Exception("인사말 없음");
                // PASS is sent only if USER got +OK, because || stops at the first failure. Either
                // refusal disposes the session and returns null.
                if (!p.Cmd("USER " + email).StartsWith("+OK") || !p.Cmd("PASS " + pw).StartsWith("+OK"))
                { Log.W("메일함 열기: 로그인 안 됨(POP 사용이 꺼져 있을 수 있음)"); p.Dispose(); return null; }
                return p;
            }
            catch (Exception e) { Log.W("메일함 열기 안 됨: " + e.Message); p.Dispose(); return null; }
        }
        /// <summary>
        /// Sends one command and returns only the first reply line. Callers expecting a multi-line
        /// reply read the rest through r.
        /// </summary>
        string Cmd(string line)
        {
            var b = Encoding.UTF8.GetBytes(line + "\r\n");
            s.Write(b, 0, b.Length); s.Flush();
            return r.ReadLine() ?? "";
        }
        public int Count()                                            // -1=읽기 실패
        {
            // "+OK 5 1234" gives 5. An -ERR reply or any other format gives -1.
            var m = Regex.Match(Cmd("STAT"), @"^\+OK (\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : -1;
        }
        public string Headers(int n)                                  // 메일 하나의 헤더(TOP n 0)
        {
            if (!Cmd("TOP " + n + " 0").StartsWith("+OK")) return "";
            var sb = new StringBuilder(); string ln;
            while ((ln = r.ReadLine()) != null && ln != ".") sb.AppendLine(ln);
            return sb.ToString();
        }
        public void Dispose()
        {
            // Each step has its own guard, so Dispose also works on an instance that Open left
            // half-built.
            try { if (s != null) Cmd("QUIT"); } catch { }
            try { if (c != null) c.Close(); } catch { }
        }
        public static int CountOf(string email, string pw)            // 받은 메일 개수(모른다=-1)
        {
            // A null from Open skips Dispose under using and returns -1.
            using (var p = Open(email, pw)) return p == null ? -1 : p.Count();
        }
        public string Top(int n, int lines)
        {
            // Asks for the headers plus the first lines of the body. Collecting stops at the lone
            // "." line that ends the reply.
            if (!Cmd("TOP " + n + " " + lines).StartsWith("+OK")) return "";
            var sb = new StringBuilder(); string ln;
            while ((ln = r.ReadLine()) != null && ln != ".") sb.AppendLine(ln);
            return sb.ToString();
        }

        // 받은 메일 판정: -1=우리가 보낸 시험 메일(Email Tree 제목), 1=토큰(원문·제목·본문 base64 복호) 또는 보낸 사람 일치, 0=그 밖.
        // 제목은 RFC 2047이라 복호해 본다. 본문 base64는 여러 줄이라 이어 붙인 뒤 디코드한다.
        public static int Judge(string t, string from, string token)
        {
            // Headers end at the first blank line. If there is none, the whole text counts as
            // headers and the body is empty.
            int bi = t.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string headers = bi > 0 ? t.Substring(0, bi) : t;
            string body = bi > 0 ? t.Substring(bi) : "";
            // Takes the Subject line together with its folded continuation lines.
            var subj = Regex.Match(headers, @"^Subject:.*(\r?\n[ \t].*)*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Returns before the token and sender checks, so a test message from SendTest never
            // counts as a match.
            if (subj.Value.IndexOf("Email Tree", StringComparison.OrdinalIgnoreCase) >= 0
                || subj.Value.IndexOf("W0VtYWlsIFRyZWVd", StringComparison.Ordinal) >= 0) return -1;   // W0VtYWlsIFRyZWVd = base64로 적힌 "[Email Tree"
            if (!string.IsNullOrEmpty(token))
            {
                if (t.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return 1;             // 원문에 그대로 있음
                var plain = new StringBuilder();
                // Decodes each RFC 2047 B-encoded word found in the headers. Malformed pieces are
                // skipped.
                foreach (Match m in Regex.Matches(headers, @"=\?[^?]+\?[Bb]\?([A-Za-z0-9+/=]+)\?="))
                {
                    try { plain.Append(Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value))).Append(' '); } catch { }
                }
                var run = new StringBuilder();
                Action flush = () =>
                {
                    string x = run.ToString(); run.Length = 0;
                    // A run shorter than 12 characters is dropped.
                    if (x.Length < 12) return;                                                       // 짧은 조각은 제외
                    // Cuts the run to a multiple of 4 characters. A 15-character run decodes only
                    // its first 12.
                    x = x.Substring(0, x.Length - x.Length % 4);
                    try
                    {
                        var b = Convert.FromBase64String(x);
                        // Decodes the same bytes as UTF-8 and as code page 949, so the token is
                        // found under either encoding.
                        plain.Append(Encoding.UTF8.GetString(b)).Append(' ').Append(Encoding.GetEncoding(949).GetString(b)).Append(' ');
                    }
                    catch { }
                };
                foreach (string ln in body.Split('\n'))                                              // base64로 보이는 본문 줄을 이어 붙임
                {
                    string x = ln.Trim();
                    // Consecutive base64-looking lines are joined into one run. A line ending in
                    // padding closes the run, and any other line flushes what came before it.
                    if (x.Length >= 4 && Regex.IsMatch(x, @"^[A-Za-z0-9+/]+={0,2}$")) { run.Append(x); if (x.EndsWith("=")) flush(); }
                    else flush();
                }
                flush();
                if (plain.ToString().IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            }
            var fromLine = Regex.Match(headers, @"^From:.*(\r?\n[ \t].*)*", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Matches when the From line, including folded lines, contains the given sender. An
            // empty sender never matches.
            return fromLine.Success && !string.IsNullOrEmpty(from) && fromLine.Value.IndexOf(from, StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
        }

        // 새로 온 메일(기준 개수 이후, 최대 최근 13통) 중 판정이 1인 것이 있는지.
        public static bool HasNew(string email, string pw, int baseline, string from, string token)
        {
            using (var p = Open(email, pw))
            {
                if (p == null) return false;
                int n = p.Count();
                if (n <= 0) return false;
                // If the count passed the baseline, checking starts just after it. Otherwise only
                // the last three messages are checked.
                int oldest = n > baseline ? baseline + 1 : Math.Max(1, n - 2);   // 새 메일이 없으면 맨 끝들만
                // Walks from newest to oldest, over at most 13 messages. With n=30 and baseline 5,
                // it checks 30 down to 18. With n=20 and baseline 20, it checks 20 down to 18.
                for (int i = n; i >= Math.Max(oldest, n - 12); i--)
                {
                    string t = p.Top(i, 60);
                    // An empty result means TOP failed for that message, so it is skipped.
                    if (t == "") continue;
                    if (Judge(t, from, token) == 1) return true;
                }
                return false;
            }
        }
    }
}
