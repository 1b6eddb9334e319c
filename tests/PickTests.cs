using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Syderio.Mail.Tests
{
    public class PickTests
    {
        // The search lists every copier of the LAN as "name   ip", in address order; none
        // found gives the orange message.
        [Fact]
        public void FindCopiersListsTheLan()
        {
            var found = Net.FindCopiers(null);
            Assert.Equal(new[] { "신도리코   192.168.77.46", "신도리코   192.168.77.47", "캐논   192.168.77.100", "캐논   192.168.77.101" },
                found.Select(c => c.Name + "   " + c.Ip).ToArray());
            Ui.WithMain(f =>
            {
                Ui.Shows(f, "4대 찾았어요");
                var pick = Ui.Field<ComboBox>(f, "pick");
                Assert.Equal(0, Ui.Do(() => pick.SelectedIndex));
                Ui.Do(() => f.ShowCopiers(new List<CopierInfo>()));
                var status = Ui.Field<Label>(f, "status");
                Assert.StartsWith("복사기를 못 찾았어요", Ui.Do(() => status.Text));
                Assert.Equal(EUI.Orange, Ui.Do(() => status.ForeColor));
                Assert.Equal(new[] { "IP 주소 직접 적기…" }, Ui.Do(() => pick.Items.Cast<string>().ToArray()));
            });
        }

        // "IP 주소 직접 적기…" asks for an address; a good one is added and chosen, a bad one
        // gives a message, and cancel restores the earlier choice.
        [Fact]
        public void TypedIpIsAddedAndChosen()
        {
            Ui.WithMain(f =>
            {
                var pick = Ui.Field<ComboBox>(f, "pick");
                Ui.Do(() => pick.SelectedIndex = 2);
                System.Action manual = () => Ui.Post(() => pick.SelectedIndex = pick.Items.Count - 1);
                manual();
                Ui.Click(Ui.Window("복사기의 IP 주소를 적어 주세요", f), "취소");
                Assert.True(Ui.Until(() => pick.SelectedIndex == 2));
                manual();
                Ui.Answer(Ui.Window("복사기의 IP 주소를 적어 주세요", f), "192.168.77");
                Ui.Click(Ui.Window("숫자와 점으로 된 주소를 적어 주세요", f), "확인");
                Assert.True(Ui.Until(() => pick.SelectedIndex == 2));
                manual();
                Ui.Answer(Ui.Window("복사기의 IP 주소를 적어 주세요", f), " 192.168.77.46 ");
                Assert.True(Ui.Until(() => pick.Text == "직접 적은 복사기   192.168.77.46"));
            });
        }

        // "넣을 값 보기" shows the values for the typed account and its buttons copy them;
        // with no id or password it says so instead.
        [Fact]
        public void ValuesToEnterByHand()
        {
            Ui.WithMain(f =>
            {
                Ui.Click(f, "넣을 값 보기");
                Ui.Shows(f, "먼저 아이디와 비밀번호를 적어 주세요.");
                Ui.Do(() => { Ui.Field<TextBox>(f, "email").Text = "test1"; Ui.Field<TextBox>(f, "pw").Text = Lan.Pw1; });
                Ui.Click(f, "넣을 값 보기");
                var v = Ui.Window("복사기 관리자 화면의 이메일(SMTP) 설정에", f);
                Assert.Equal(Whois.SmtpHost, Ui.Do(() => Ui.All(v).ElementAt(Ui.All(v).ToList().FindIndex(c => c.Text == "보내는 메일 서버 (SMTP)") + 1).Text));
                var copies = Ui.Do(() => Ui.All(v).OfType<Button>().Where(b => b.Text == "복사").ToList());
                Assert.Equal(4, copies.Count);
                Ui.Do(() => copies[2].PerformClick());
                Assert.Equal(Lan.User1, Ui.Do(() => Clipboard.GetText()));
                Ui.Do(() => copies[3].PerformClick());
                Assert.Equal(Lan.Pw1, Ui.Do(() => Clipboard.GetText()));
                Assert.Equal("복사됨", Ui.Do(() => copies[3].Text));
                Ui.Click(v, "닫기");
                Assert.True(Ui.Until(() => v.IsDisposed || !v.Visible));
            });
        }
    }
}
