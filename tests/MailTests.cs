using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Syderio.Mail.Tests
{
    public class MailTests
    {
        static void Type(EmailForm f, string id, string pw)
        {
            Ui.Do(() => { Ui.Field<TextBox>(f, "email").Text = id; Ui.Field<TextBox>(f, "pw").Text = pw; });
        }

        // The account check's errors: no copier, empty id, empty password, a wrong password (the box is
        // cleared) and a domain whose mail is not whoisworks.
        [Fact]
        public void AccountCheckRefusesBadInput()
        {
            Ui.WithMain(f =>
            {
                var pick = Ui.Field<ComboBox>(f, "pick");
                Ui.Do(() => pick.SelectedIndex = -1);
                Type(f, "test1", Lan.Pw1);
                Ui.Click(f, "이메일 설정 넣기");
                Ui.Click(Ui.Window("1번에서 복사기를 골라 주세요", f), "확인");
                Ui.Do(() => pick.SelectedIndex = 0);
                Type(f, "", Lan.Pw1);
                Ui.Click(f, "이메일 설정 넣기");
                Ui.Shows(f, "아이디를 적어 주세요.");
                Type(f, "test1", " ");
                Ui.Click(f, "이메일 설정 넣기");
                Ui.Shows(f, "비밀번호를 적어 주세요.");
                Type(f, "test1", "wrong-password");
                Ui.Click(f, "이메일 설정 넣기");
                Ui.Shows(f, "아이디나 비밀번호가 맞지 않아요", 60);
                Assert.Equal("", Ui.Do(() => Ui.Field<TextBox>(f, "pw").Text));
                Type(f, "scan@other-mail.example", Lan.Pw1);
                Ui.Click(f, "이메일 설정 넣기");
                Ui.Shows(f, "후이즈 메일 계정이 아니에요", 60);
                Assert.Equal(1, Ui.Do(() => Application.OpenForms.Count));   // nothing went to the copier
            });
        }

        // The account check sends a test mail that lands in the mailbox, then ApplyForm
        // sets the classic copier, finds its counter mail, restores the counter and reports success;
        // "끝내기" then closes both windows without asking.
        [Fact]
        public void ClassicCopierGetsTheMailSettings()
        {
            Lan.Reset(Lan.Classic);
            int before = Pop3.CountOf(Lan.User1, Lan.Pw1);
            var first = Lan.Part(Lan.Classic, "report");
            var f = Ui.OpenMain();
            Type(f, "test1", Lan.Pw1);
            Ui.Click(f, "이메일 설정 넣기");
            var a = Ui.Window("복사기에 들어가기", f, 60);
            Ui.Shows(a, "✓ 성공하였습니다 — 이제 이 복사기로 스캔→이메일이 돼요!", 180);
            using (var p = Pop3.Open(Lan.User1, Lan.Pw1))
                Assert.Contains(Enumerable.Range(before + 1, p.Count() - before), n => p.Headers(n).Contains("Subject: =?utf-8?Q?[Email=20Tree]"));
            var dev = Lan.Part(Lan.Classic, "device");
            var mail = Lan.Part(Lan.Classic, "mail");
            var st = Lan.State(Lan.Classic);
            Assert.Equal(Lan.User1, dev["DeviceAddress"]);
            Assert.Equal(new object[] { "true", "smtp.whoisworks.com", "587", "StartTls", Lan.User1, "SmtpAuthentication", Lan.User1, Lan.Pw1 },
                new[] { "Enable", "ServerAddress", "PortNo", "EncryptionSetting", "From", "AuthType", "User", "Password" }.Select(k => mail[k]).ToArray());
            Assert.Equal(Lan.Dns, ((System.Collections.IList)((Dictionary<string, object>)st["tcpip"])["Dns"])[0]);
            var sent = ((System.Collections.IList)st["sent"]).Cast<Dictionary<string, object>>().Single();
            Assert.Matches("^ET\\d{6}$", (string)sent["name"]);
            Assert.Equal("sent", sent["result"]);
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            Assert.Equal(json.Serialize(first["Addresses"]), json.Serialize(Lan.Part(Lan.Classic, "report")["Addresses"]));
            Ui.Click(a, "끝내기");
            Assert.True(Ui.Until(() => f.IsDisposed && a.IsDisposed));
        }
    }
}
