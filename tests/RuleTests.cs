using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Syderio.Mail.Tests
{
    // The rules the copier setups rest on, against the copier stand-ins.
    public class RuleTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        [Fact]
        public void LoginAnyTriesPasswordsInTurn()
        {
            Lan.Reset(Lan.Classic); Lan.Reset(Lan.ClassicChanged); Lan.Reset(Lan.CanonChanged);
            // The first factory password is wrong on .46; the second one works and is kept.
            var web = CopierWeb.LoginAny(Lan.Classic, null, false, out string fail, out bool needPw);
            // With pw null the tries are only the factory list in order; the first fails as a
            // wrong password, so LoginAny logs out and goes on, and the second is kept in UsedPw.
            Assert.Equal("12345678", web.UsedPw);
            Assert.Equal("classic", CopierWeb.LastKind);
            // While that session holds the admin seat, another login stops with the copier's reason.
            Assert.Null(CopierWeb.LoginAny(Lan.Classic, null, false, out fail, out needPw));
            Assert.StartsWith("지금 다른 곳", fail);
            Assert.False(needPw);
            // Frees the admin seat before the next login to a copier.
            web.Logout();
            // Every factory password is wrong: the program must ask.
            Assert.Null(CopierWeb.LoginAny(Lan.ClassicChanged, null, false, out fail, out needPw));
            // Every try failed as a wrong password, so the loop ends, needPw is set and fail holds
            // the last Login message.
            Assert.True(needPw);
            Assert.Equal("복사기 관리자 비밀번호가 맞지 않아요. 다시 확인해 주세요.", fail);
            // knownOnly tries the given password alone.
            Assert.Null(CopierWeb.LoginAny(Lan.ClassicChanged, "12345678", true, out fail, out needPw));
            Assert.True(needPw);
            web = CopierWeb.LoginAny(Lan.ClassicChanged, Lan.ClassicChangedPw, true, out fail, out needPw);
            Assert.Equal(Lan.ClassicChangedPw, web.UsedPw);
            web.Logout();
            // No copier answers at the mail server's address.
            Assert.Null(CopierWeb.LoginAny("192.168.77.25", null, false, out fail, out needPw));
            Assert.Contains("복사기 관리 화면이 열리지 않아요", fail);
            Assert.False(needPw);
            // Canon: the PIN goes RSA-encrypted with the challenge; a wrong PIN is a wrong password.
            Assert.Null(CopierWeb.LoginAny(Lan.CanonChanged, Lan.CanonChangedId + "/1111", true, out fail, out needPw));
            Assert.True(needPw);
            // LastKind is set by Create, so it names the kind even when the login fails.
            Assert.Equal("canon", CopierWeb.LastKind);
            web = CopierWeb.LoginAny(Lan.CanonChanged, Lan.CanonChangedId + "/" + Lan.CanonChangedPin, true, out fail, out needPw);
            Assert.NotNull(web);
            web.Logout();
        }

        [Fact]
        public void AsciiNameKeepsPrintableAscii()
        {
            Assert.Equal("abc-office 1", SindohWeb.AsciiName("abc-office 1"));
            Assert.Equal("abc", SindohWeb.AsciiName(" 한글abc\t"));
            Assert.Equal("", SindohWeb.AsciiName("한글"));
        }

        [Fact]
        public void ClassicDnsIsPutKeptOrReplaced()
        {
            Lan.Reset(Lan.Classic); Lan.Reset(Lan.ClassicChanged);
            var web = CopierWeb.LoginAny(Lan.Classic, null, false, out _, out _);
            // The first call puts the DNS in; the second sees it already matches and keeps it,
            // both returning null.
            Assert.Null(web.EnsureDns(out string note));
            Assert.Equal("DNS를 넣었어요 (192.168.77.53).", note);
            Assert.Null(web.EnsureDns(out note));
            Assert.Equal("DNS가 이 네트워크와 맞아서 그대로 뒀어요.", note);
            web.Logout();
            web = CopierWeb.LoginAny(Lan.ClassicChanged, Lan.ClassicChangedPw, true, out _, out _);
            Assert.Null(web.EnsureDns(out note));
            Assert.Equal("DNS를 이 네트워크 것으로 바꿨어요 (192.168.77.53).", note);
            web.Logout();
            Assert.Equal(new[] { Lan.Dns, "0.0.0.0" }, ((IList)Lan.Part(Lan.ClassicChanged, "tcpip")["Dns"]).Cast<string>().ToArray());
        }

        [Fact]
        public void ClassicRollbackPutsBackTheFirstSettings()
        {
            Lan.Reset(Lan.ClassicChanged);
            // A snapshot taken before any change; the rollback is judged against it.
            var first = Lan.State(Lan.ClassicChanged);
            var web = CopierWeb.LoginAny(Lan.ClassicChanged, Lan.ClassicChangedPw, true, out _, out _);
            Assert.Null(web.SetDevice(Lan.User1));
            Assert.Null(web.SetSmtp(Lan.User1, Lan.Pw1));
            Assert.Null(web.SendTestMail(Lan.User1, "ET100001"));
            // Proves the setup really changed the mail part, or the comparison after Rollback
            // would pass without restoring anything.
            Assert.NotEqual(Json.Serialize(first["mail"]), Json.Serialize(Lan.Part(Lan.ClassicChanged, "mail")));
            Assert.Null(web.Rollback());
            web.Logout();
            var now = Lan.State(Lan.ClassicChanged);
            Assert.Equal(Json.Serialize(first["device"]), Json.Serialize(now["device"]));
            Assert.Equal(Json.Serialize(first["mail"]), Json.Serialize(now["mail"]));
            // Only the report's Addresses are compared, not the whole report part.
            Assert.Equal(Json.Serialize(((Dictionary<string, object>)first["report"])["Addresses"]),
                Json.Serialize(((Dictionary<string, object>)now["report"])["Addresses"]));
        }

        // The counter goes into the slot that holds the address, else the first empty one, and
        // never over another address.
        [Fact]
        public void CounterSlotChoice()
        {
            Lan.Reset(Lan.ClassicChanged);
            var web = CopierWeb.LoginAny(Lan.ClassicChanged, Lan.ClassicChangedPw, true, out _, out _);
            Assert.Null(web.SetCounter("office", Lan.User2, false));
            Assert.Null(web.SetCounter("office", Lan.User1, false));
            Assert.Null(web.SetCounter("office", "c@office.example", false));
            Assert.Equal("카운터 받을 주소 칸이 다 차 있어요. 복사기 화면에서 하나를 비워 주세요.", web.SetCounter("office", "d@office.example", false));
            web.Logout();
            var slots = ((IList)Lan.Part(Lan.ClassicChanged, "report")["Addresses"]).Cast<Dictionary<string, object>>().Select(s => s["EmailAddress"]);
            Assert.Equal(new[] { Lan.User2, Lan.User1, "c@office.example" }, slots.ToArray());
        }

        // The connection check's codes name the fault; Rollback puts back the first mail settings.
        [Fact]
        public void CanonConnectionCheckAndRollback()
        {
            Lan.Reset(Lan.CanonChanged);
            var first = Lan.Part(Lan.CanonChanged, "mail");
            var web = CopierWeb.LoginAny(Lan.CanonChanged, Lan.CanonChangedId + "/" + Lan.CanonChangedPin, true, out _, out _);
            // The wrong password is set on purpose: the first test mail fails on name lookup, and
            // only after EnsureDns does the failure move on to the login, so these steps must stay
            // in this order.
            Assert.Null(web.SetSmtp(Lan.User1, "not-the-password"));
            Assert.Equal("복사기가 메일 서버를 찾지 못했어요. 복사기의 DNS 설정을 확인해 주세요.", web.SendTestMail(Lan.User1, null));
            Assert.Null(web.EnsureDns(out _));
            Assert.Equal("복사기가 메일 서버에 로그인하지 못했어요. 메일 아이디나 비밀번호를 확인해 주세요.", web.SendTestMail(Lan.User1, null));
            // Rollback answers with a note instead of null because the earlier mail password
            // cannot be put back; the mail part is still expected to match the snapshot.
            Assert.Equal("넣기 전에 있던 메일 비밀번호는 다시 넣어 주셔야 해요.", web.Rollback());
            web.Logout();
            Assert.Equal(Json.Serialize(first), Json.Serialize(Lan.Part(Lan.CanonChanged, "mail")));
        }

        // A new one-touch entry takes the lowest free slot; an address already there is counted.
        [Fact]
        public void CanonOneTouchTakesTheFreeSlot()
        {
            Lan.Reset(Lan.CanonChanged);
            // Instead of LoginAny, UsedPw is set by hand and Relogin logs in with it.
            var web = CopierWeb.Create(Lan.CanonChanged, out _);
            web.UsedPw = Lan.CanonChangedId + "/" + Lan.CanonChangedPin;
            Assert.Null(web.Relogin());
            // With an empty name the entry is stored under "new.one", the part of the address
            // before the @, in slot "3".
            Assert.Null(web.AddEmail("", "new.one@office.example", out bool had));
            Assert.False(had);
            // An address already in the book sets existed to true and still returns null.
            Assert.Null(web.AddEmail("누구", Lan.User2, out had));
            Assert.True(had);
            web.Logout();
            var book = Lan.Part(Lan.CanonChanged, "book");
            Assert.Equal("new.one", ((Dictionary<string, object>)book["3"])["nm"]);
        }

        // The mailbox check: our own test mail is ruled out, the tag is found even in a base64 body.
        [Fact]
        public void MailboxJudge()
        {
            // Judge returns -1 for the program's own test mail, 1 when the tag given as the third
            // argument is found, and 0 when it is not.
            Assert.Equal(-1, Pop3.Judge("Subject: =?utf-8?B?W0VtYWlsIFRyZWVdIOyLnA==?=\r\n\r\nET123456", "", "ET123456"));
            string b64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes("카운터 보고 ET123456 끝"));
            // The tag appears only inside the base64 body, and Judge still finds it.
            Assert.Equal(1, Pop3.Judge("Subject: Counter\r\nFrom: x@y.example\r\n\r\n" + b64 + "\r\n", "", "ET123456"));
            Assert.Equal(0, Pop3.Judge("Subject: Counter\r\nFrom: x@y.example\r\n\r\nnothing\r\n", "", "ET123456"));
        }
    }
}
