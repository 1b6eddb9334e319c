/*
 * These tests drive the mail setup program's windows through the single UI thread in Ui and check
 * what a person would see. They cover the main window's step rail and its finished copier search,
 * the question asked on an early close, the preview-filled screens, and the lines the log gains.
 * Tests run one after another on one message loop, so those that open windows close or dispose
 * them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Syderio.Mail.Tests
{
    public class StartTests
    {
        // The main window opens with its rail (the current step marked) and searches by itself.
        [Fact]
        public void MainWindowOpensWithRailAndSearches()
        {
            Ui.WithMain(f =>
            {
                var rail = Ui.Field<BufPanel>(f, "rail");
                // The rail is drawn off-screen on the UI thread, which owns the control; the
                // bitmap comes back to the test thread and is disposed by using.
                using (var b = Ui.Do(() => { var bmp = new Bitmap(rail.Width, rail.Height); rail.DrawToBitmap(bmp, new Rectangle(Point.Empty, rail.Size)); return bmp; }))
                {
                    bool orange = false;
                    // Sampling every second pixel in each direction quarters the work, so this
                    // assumes the orange mark is at least two pixels wide and tall.
                    for (int x = 0; x < b.Width && !orange; x += 2)
                        for (int y = 0; y < b.Height && !orange; y += 2) orange = b.GetPixel(x, y).ToArgb() == Skin.Orange.ToArgb();
                    Assert.True(orange, "the rail marks no current step");
                }
                // The combo box text is a vendor name, three spaces and Lan.Classic, which shows
                // that the search filled it without help.
                Assert.Equal("신도리코   " + Lan.Classic, Ui.Do(() => Ui.Field<ComboBox>(f, "pick").Text));
            });
        }

        // Closing before the settings went in asks first; "계속 하기" keeps the window.
        [Fact]
        public void ClosingBeforeSetupAsksFirst()
        {
            var f = Ui.OpenMain();
            // Close is posted because the confirmation is modal and would block Invoke; Window
            // then finds that question while skipping f itself.
            Ui.Post(() => f.Close());
            Ui.Click(Ui.Window("지금 닫으면 등록이 취소돼요", f), "계속 하기");
            // Once the question is gone, only the main window stays open; host is a plain Control,
            // not a Form, so it is not counted.
            Assert.True(Ui.Until(() => Application.OpenForms.Count == 1));
            Assert.True(Ui.Do(() => f.Visible));
            Ui.Post(() => f.Close());
            Ui.Click(Ui.Window("지금 닫으면 등록이 취소돼요", f), "취소하고 닫기");
            // The second answer lets the close go through, and a form opened with Show is disposed
            // when it closes.
            Assert.True(Ui.Until(() => f.IsDisposed));
        }

        // With EMAILTREE_PREVIEW the screens open filled by PreviewFill and search nothing.
        [Fact]
        public void PreviewFillsTheScreens()
        {
            // Environment variables are process-wide, so the finally block clears them to keep
            // later tests searching for real.
            Environment.SetEnvironmentVariable("EMAILTREE_PREVIEW", "1");
            Environment.SetEnvironmentVariable("EMAILTREE_PREVIEW_EYE", "1");
            try
            {
                var f = Ui.Do(() => { var x = new EmailForm(); x.PreviewFill(); x.Show(); return x; });
                Ui.Shows(f, "2대 찾았어요");
                Assert.Equal("신도리코 D320   192.168.0.46", Ui.Do(() => Ui.Field<ComboBox>(f, "pick").Text));
                Assert.False(Ui.Do(() => Ui.Field<TextBox>(f, "pw").UseSystemPasswordChar));
                Ui.Do(() => f.Close());   // no question in preview
                // This is checked right after the synchronous Close, without Until, because a
                // preview closes without asking.
                Assert.True(f.IsDisposed);
                var a = Ui.Do(() => { var x = new ApplyForm("192.168.0.46", null, "test1@tree-mail.example", "pw", new System.Collections.Generic.List<string[]> { new[] { "a", "a@b.example" } }); x.PreviewFill(true); x.Show(); return x; });
                Ui.Shows(a, "✓ 성공하였습니다");
                Assert.Equal("체크한 것 넣기", Ui.Do(() => Ui.Find(a, "체크한 것 넣기")?.Text));
                Ui.Do(() => a.Close());
            }
            finally
            {
                Environment.SetEnvironmentVariable("EMAILTREE_PREVIEW", null);
                Environment.SetEnvironmentVariable("EMAILTREE_PREVIEW_EYE", null);
            }
        }

        // Each step appends its timestamped line to log.txt in the application-data folder.
        [Fact]
        public void StepsAreLogged()
        {
            string file = Path.Combine(Log.Dir, "log.txt");
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.GetDirectoryName(Log.Dir));
            // Counting existing lines first means only the lines this call appends are checked.
            int before = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
            // Create returns null for Lan.Dns and writes err; the log must gain a timestamped line
            // in yyyy-MM-dd HH:mm:ss form for the failed screen check and one ending with that
            // host.
            Assert.Null(CopierWeb.Create(Lan.Dns, out string err));
            var added = File.ReadAllLines(file).Skip(before).ToList();
            Assert.Contains(added, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d 캐논 화면 확인 안 됨"));
            Assert.Contains(added, l => l.EndsWith("복사기 화면 없음: " + Lan.Dns));
        }
    }
}
