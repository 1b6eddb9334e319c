using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Syderio.Mail.Tests
{
    public class CopierTests
    {
        static ApplyForm Open(string ip, List<string[]> addrs = null)
        {
            return Ui.Do(() => { var a = new ApplyForm(ip, null, Lan.User1, Lan.Pw1, addrs ?? new List<string[]>()); a.Show(); return a; });
        }
        static void Finish(ApplyForm a)
        {
            Ui.Click(a, "끝내기");
            Assert.True(Ui.Until(() => a.IsDisposed));
            Assert.True(a.Finish);
        }

        // Canon: RSA login, SMTP settings, DNS and applying the network settings, the copier's own
        // connection check, success.
        [Fact]
        public void CanonCopierGetsTheMailSettings()
        {
            Lan.Reset(Lan.Canon);
            var a = Open(Lan.Canon);
            Ui.Shows(a, "복사기가 메일 서버에 연결되는 것도 확인했어요", 120);
            Ui.Shows(a, "DNS를 넣었어요 (192.168.77.53)");
            var st = Lan.State(Lan.Canon);
            var mail = (Dictionary<string, object>)st["mail"];
            Assert.Equal(new object[] { "smtp.whoisworks.com", "587", Lan.User1, "1", Lan.User1, "1" },
                new[] { "SMTP", "SMTPTXPN", "EMAIL", "SmtpAuthUse", "SmtpAuthUrName", "SmtpAuthEncryp" }.Select(k => mail[k]).ToArray());
            Assert.Equal(Lan.Pw1, st["password"]);
            Assert.Equal(Lan.Dns, ((Dictionary<string, object>)st["applied"])["DNS"]);
            Assert.Equal(new object[] { "0" }, ((IList)st["checks"]).Cast<object>().ToArray());
            Finish(a);
        }

        // Where the factory password fails, the program asks (Canon: id, then password);
        // a wrong one asks again, a right one finishes the setup.
        [Fact]
        public void AdminPasswordIsAskedWhereTheFactoryOneFails()
        {
            Lan.Reset(Lan.ClassicChanged);
            var a = Open(Lan.ClassicChanged);
            Ui.Answer(Ui.Window("관리자 비밀번호를 바꿔서 쓰고 있어요", a, 60), "not-this-one");
            Ui.Answer(Ui.Window("비밀번호가 맞지 않아요.", a, 60), Lan.ClassicChangedPw);
            Ui.Shows(a, "✓ 성공하였습니다", 180);
            Assert.Equal(Lan.User1, Lan.Part(Lan.ClassicChanged, "device")["DeviceAddress"]);
            Finish(a);

            Lan.Reset(Lan.CanonChanged);
            a = Open(Lan.CanonChanged);
            Ui.Answer(Ui.Window("캐논 복사기의 관리자 아이디를 적어 주세요", a, 60), Lan.CanonChangedId);
            Ui.Answer(Ui.Window("관리자 비밀번호를 적어 주세요.", a), "0000");
            Ui.Answer(Ui.Window("관리자 아이디나 비밀번호가 맞지 않아요", a, 60), Lan.CanonChangedId);
            Ui.Answer(Ui.Window("관리자 비밀번호를 적어 주세요.", a), Lan.CanonChangedPin);
            Ui.Shows(a, "✓ 성공하였습니다", 120);
            Assert.Equal("smtp.whoisworks.com", Lan.Part(Lan.CanonChanged, "mail")["SMTP"]);
            Finish(a);
        }

        // AddrForm edits the list (rows, 30 at most, bad and duplicate addresses, an empty
        // name becomes the local part), AddrStore keeps it, and "체크한 것 넣기" puts it into the
        // Canon's one-touch book, counting the ones already there.
        [Fact]
        public void RecipientAddresses()
        {
            var f = Ui.Do(() => { var x = new AddrForm(new List<string[]>()); x.Show(); return x; });
            var rows = Ui.Field<FlowLayoutPanel>(f, "rows");
            for (int i = 0; i < 28; i++) Ui.Click(f, "+ 줄 더하기");
            Assert.True(Ui.Until(() => rows.Controls.Count == 30));
            Ui.Click(f, "+ 줄 더하기");
            Ui.Shows(f, "주소는 30개까지 넣을 수 있어요.");
            Ui.Do(() => ((Button)Ui.Find(rows.Controls[29], "빼기")).PerformClick());
            Assert.Equal(29, Ui.Do(() => rows.Controls.Count));
            System.Action<int, string, string> fill = (r, n, m) => Ui.Do(() => { rows.Controls[r].Controls[0].Text = n; rows.Controls[r].Controls[1].Text = m; });
            fill(0, "", Lan.User2);
            fill(1, "홍길동", "info@office");
            Ui.Click(f, "저장");
            Ui.Shows(f, "이메일 주소를 바르게 적어 주세요: info@office");
            fill(1, "홍길동", "TEST2@tree-mail.example");
            Ui.Click(f, "저장");
            Ui.Shows(f, "같은 주소가 두 번 들어 있어요: TEST2@tree-mail.example");
            fill(1, "홍길동", "info@office.example");
            Ui.Click(f, "저장");
            Assert.True(Ui.Until(() => f.IsDisposed));
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.Equal(new[] { "test2|" + Lan.User2, "홍길동|info@office.example" }, f.Result.Select(p => p[0] + "|" + p[1]).ToArray());
            AddrStore.Save(f.Result);
            Assert.Equal(f.Result.Select(p => p[0] + "|" + p[1]), AddrStore.Load().Select(p => p[0] + "|" + p[1]));

            Lan.Reset(Lan.Canon);
            var a = Open(Lan.Canon, AddrStore.Load());
            Ui.Shows(a, "✓ 성공하였습니다", 120);
            Assert.False(Ui.Do(() => Ui.Field<CheckBox>(a, "cnt").Visible));   // Canon has no counter mail
            Ui.Do(() => Ui.Field<CheckBox>(a, "addrCk").Checked = true);
            Ui.Click(a, "체크한 것 넣기");
            Ui.Shows(a, "주소록에 1명 넣었어요 (있던 1명은 그대로)", 60);
            var book = Lan.Part(Lan.Canon, "book");
            Assert.Equal(Lan.User2, ((Dictionary<string, object>)book["2"])["ad"]);
            Assert.Equal("test2", ((Dictionary<string, object>)book["2"])["nm"]);
            Finish(a);
        }

        // Counter mail (and the classic address book): the classic copier mails its counter daily to the
        // given address after checking it and the ASCII company name, and sends one at once.
        [Fact]
        public void ClassicCounterMail()
        {
            Lan.Reset(Lan.Classic);
            int before = Pop3.CountOf(Lan.User2, Lan.Pw2);
            var a = Open(Lan.Classic, new List<string[]> { new[] { "받는 사람", Lan.User2 } });
            Ui.Shows(a, "✓ 성공하였습니다", 180);
            Ui.Do(() => { Ui.Field<CheckBox>(a, "addrCk").Checked = true; Ui.Field<CheckBox>(a, "cnt").Checked = true; });
            Ui.Do(() => { Ui.Field<TextBox>(a, "cntTo").Text = "counter"; Ui.Field<TextBox>(a, "cntName").Text = "abc-office 1"; });
            Ui.Click(a, "체크한 것 넣기");
            Ui.Shows(a, "카운터 받을 주소를 바르게 적어 주세요.");
            Ui.Do(() => { Ui.Field<TextBox>(a, "cntTo").Text = Lan.User2; Ui.Field<TextBox>(a, "cntName").Text = "에이비씨 office"; });
            Ui.Click(a, "체크한 것 넣기");
            Ui.Shows(a, "업체명은 영문·숫자로 적어 주세요.");
            Ui.Do(() => Ui.Field<TextBox>(a, "cntName").Text = "abc-office 1");
            Ui.Click(a, "체크한 것 넣기");
            Ui.Shows(a, "카운터는 매일 " + Lan.User2 + " 로 가게 넣었어요.", 60);
            Ui.Shows(a, "주소록에 1명 넣었어요");
            var st = Lan.State(Lan.Classic);
            var slot = ((IList)((Dictionary<string, object>)st["report"])["Addresses"]).Cast<Dictionary<string, object>>().First();
            Assert.Equal(Lan.User2, slot["EmailAddress"]);
            Assert.Equal(true, ((IList)slot["Schedule"])[0]);
            Assert.Equal(Lan.User2, ((IList)st["abbr"]).Cast<Dictionary<string, object>>().Single()["Address"]);
            Assert.True(Ui.Until(() => Pop3.HasNew(Lan.User2, Lan.Pw2, before, "", "abc-office 1"), 30));
            Assert.Equal("캐논은 카운터 메일 자동 넣기를 아직 못 해요.", new CanonMail(Lan.Canon).SetCounter("abc-office 1", Lan.User2, true));
            Finish(a);
        }
    }
}
