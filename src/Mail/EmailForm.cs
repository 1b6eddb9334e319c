/*
 * Runs a Windows Forms dialog that takes the user from choosing a copier by IP, through entering a
 * mailbox id and password, to an account check, and then hands off to ApplyForm. Copier discovery
 * (Find) and the account check (Apply, which calls VerifyAccount) each run on a background thread
 * and return their results through Invoke, so controls are only touched on the UI thread. The pick
 * drop-down holds the found copiers, an optional typed IP and a trailing manual-entry item.
 * FillPick rebuilds that list and PickChanged reacts to selections, and the picking flag stops
 * each from re-entering the other. StepNow works out the sidebar step from the current control
 * values, so the rail is repainted whenever those values change; running blocks a second check
 * while one is in flight, and registered turns off the close prompt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Syderio.Mail
{
    // 이메일 설정 — 복사기 1대 ↔ 여러 이메일 (IP가 주인)
    // 플로우: ① 복사기 찾기 → ② IP 고르기 → ③ 후이즈 계정 검증(시험 메일)
    //         → ④ 이메일 설정 넣기
    internal class EmailForm : Form
    {
        /// <summary>
        /// The apply button shows other text during a check, and this text is put back when the
        /// check ends.
        /// </summary>
        private const string ApplyText = "이메일 설정 넣기";
        /// <summary>
        /// Shown at start and again when ApplyForm closes without the mail setup being done.
        /// </summary>
        private const string Hint = "누르면 먼저 계정이 맞는지 봐요(시험 메일 한 통). 맞으면 바로 복사기에 끝까지 넣어요.\n비밀번호는 이 PC와 복사기에만 들어가요. 저희 서버로는 보내지 않아요.";
        /// <summary>
        /// Always the last entry in pick, and recognised by plain string equality in PickChanged
        /// and FillPick.
        /// </summary>
        private const string ManualItem = "IP 주소 직접 적기…";
        /// <summary>
        /// Passed to Skin.PaintRail together with StepNow, which picks the highlighted entry.
        /// </summary>
        private static readonly string[] StepNames = new[] { "복사기 고르기", "메일 계정", "설정 넣기" };
        private readonly TextBox email = new TextBox(), pw = new TextBox();
        private readonly ComboBox pick = new ComboBox();
        private readonly Label acctMsg = new Label(), status = new Label();
        /// <summary>
        /// Handed to ApplyForm and reloaded after it closes.
        /// </summary>
        private List<string[]> addrs = AddrStore.Load();
        private readonly Button find, apply, showValues;
        /// <summary>
        /// Emptied by Find and replaced as a whole by ShowCopiers.
        /// </summary>
        private List<CopierInfo> found = new List<CopierInfo>();
        private bool running, registered;
        private BufPanel rail;
        private Bitmap railIcon;
        /// <summary>
        /// At most one typed IP is kept; entering another replaces it.
        /// </summary>
        private string manualIp;
        /// <summary>
        /// Index to go back to when manual entry is cancelled or invalid; -1 means nothing
        /// selected.
        /// </summary>
        private int lastPick = -1;
        /// <summary>
        /// True while code is changing pick, so SelectedIndexChanged does not treat the change as a
        /// user choice.
        /// </summary>
        private bool picking;

        // 1 복사기 · 2 메일 계정 · 3 설정 넣기 (4 = 등록 끝)
        private int StepNow()
        {
            if (registered) return 4;
            if (!Regex.IsMatch(pick.Text ?? "", @"(\d{1,3}\.){3}\d{1,3}")) return 1;
            // The password is not trimmed here, so one made only of spaces reaches step 3 in the
            // rail but is still refused by Apply after trimming.
            return Whois.LooksLikeEmail(Whois.FullEmail(email.Text)) && pw.Text != ""
                ? 3 : 2;
        }

        public EmailForm()
        {
            FormClosing += (s, e) =>
            {
                // Only a user close before registration asks for confirmation; other close reasons
                // go straight through.
                if (registered || e.CloseReason != CloseReason.UserClosing) return;
                // Declining the confirmation cancels the close and keeps the form open.
                if (!EUI.ConfirmClose(this, "이메일 등록을 취소할까요?",
                    "아직 복사기에 이메일 설정이 들어가지 않았어요.\n지금 닫으면 등록이 취소돼요."))
                    e.Cancel = true;
            };
            Text = "copier.example Email Tree";
            BackColor = EUI.Paper;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // 실행 파일의 아이콘을 창 아이콘으로
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            // All sizes go through EUI.S; S below is only a shorter name for it.
            ClientSize = new Size(EUI.S(760), EUI.S(640));
            Func<int, int> S = EUI.S;

            // ─── 왼쪽 사이드바 = 현재 단계 ───
            rail = new BufPanel
            {
                BackColor = EUI.Teal,
                Location = new Point(0, 0),
                Size = new Size(S(196), ClientSize.Height),
            };
            // If the icon cannot be built, railIcon is left null and passed to PaintRail as it is.
            try { railIcon = Skin.BigIcon(128); } catch { }
            // StepNow is evaluated on every paint, so each handler that changes pick, email or pw
            // calls rail.Invalidate to move the step marker.
            rail.Paint += (s, e) => Skin.PaintRail(e.Graphics, rail.Width, rail.Height,
                railIcon, "Email", "Tree", "복사기에서 스캔을\n이메일로 바로",
                StepNames, StepNow());

            // 메인
            var main = new Panel
            {
                BackColor = EUI.Paper,
                Location = new Point(S(196), 0),
                Size = new Size(ClientSize.Width - S(196), ClientSize.Height),
            };
            // The rail fills the left 196 scaled px, and main starts exactly at that x and takes
            // the rest of the width.
            Controls.Add(rail);
            Controls.Add(main);
            main.Controls.Add(new Label
            {
                Text = "복사기 고르기",
                Font = EUI.F(15, true), ForeColor = EUI.Ink, AutoSize = true,
                Location = new Point(S(24), S(22)),
            });
            find = new RoundButton
            {
                Text = "복사기 찾기", Font = EUI.F(10, true),
                ForeColor = EUI.Teal, BackColor = Skin.Ivory, Border = Skin.TintLine,
                Radius = 9, Location = new Point(S(428), S(20)), Size = new Size(S(108), S(34)),
            };
            find.Click += (s, e) => Find();
            status.Font = EUI.F(11, true);
            status.ForeColor = EUI.Sub;
            status.AutoSize = false;
            status.Location = new Point(S(28), S(62));
            status.Size = new Size(S(508), S(24));
            pick.Font = EUI.F(13, true);
            // With DropDownList, pick.Text is always the selected row's text, which StepNow and
            // Apply read the IP from.
            pick.DropDownStyle = ComboBoxStyle.DropDownList;
            pick.FlatStyle = FlatStyle.Flat;
            pick.BackColor = Skin.Ivory;
            pick.ForeColor = EUI.Ink;
            pick.Location = new Point(S(28), S(92));
            pick.Size = new Size(S(508), S(38));
            // PickChanged runs first, so a typed IP is already in the list when the rail repaints.
            pick.SelectedIndexChanged += (s, e) => { PickChanged(); rail.Invalidate(); };
            main.Controls.Add(new Label
            {
                Text = "목록에 없으면 맨 아래 \"IP 주소 직접 적기…\"를 골라 주세요.",
                Font = EUI.F(10, true), ForeColor = EUI.Sub, AutoSize = false,
                Location = new Point(S(28), S(136)), Size = new Size(S(508), S(24)),
            });
            main.Controls.AddRange(new Control[] { find, status, pick });
            // The divider stays at least 1 px tall even if scaling rounds S(1) down to 0.
            main.Controls.Add(new Panel
            {
                BackColor = EUI.Line, Location = new Point(S(28), S(170)),
                Size = new Size(S(508), Math.Max(1, S(1))),
            });

            // ─── 후이즈 이메일 계정 (도메인은 고정, 아이디만 받음) ───
            main.Controls.Add(new Label
            {
                Text = "후이즈 이메일 계정",
                Font = EUI.F(15, true), ForeColor = EUI.Ink, AutoSize = true,
                Location = new Point(S(24), S(182)),
            });
            main.Controls.Add(new Label
            {
                Text = "받으신 아이디만 적으면 돼요. 뒤의 @mail.example 는 붙어 있어요.",
                Font = EUI.F(10.5f, true), ForeColor = EUI.Orange, AutoSize = false,
                Location = new Point(S(28), S(218)), Size = new Size(S(508), S(24)),
            });
            main.Controls.Add(new Label
            {
                Text = "아이디",
                Font = EUI.F(10.5f, true), ForeColor = EUI.Sub, AutoSize = true,
                Location = new Point(S(28), S(248)),
            });
            main.Controls.Add(new Label
            {
                Text = "비밀번호",
                Font = EUI.F(10.5f, true), ForeColor = EUI.Sub, AutoSize = true,
                Location = new Point(S(28), S(326)),
            });
            // 입력 상자
            var emailBox = new RoundBox
            {
                Location = new Point(S(24), S(268)),
                Size = new Size(S(208), S(54)),
                Cursor = Cursors.IBeam,
            };
            main.Controls.Add(new Label
            {
                Text = "@mail.example", Font = EUI.F(17, true), ForeColor = EUI.Ink,
                AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(S(234), S(268)), Size = new Size(S(300), S(54)),
            });
            email.Font = EUI.F(17, true);
            email.BorderStyle = BorderStyle.None;
            email.BackColor = Skin.Ivory;
            email.ForeColor = EUI.Ink;
            // The text box lives inside the rounded box, and clicking the box's padding moves
            // focus into it.
            emailBox.Box = email;
            emailBox.Controls.Add(email);
            emailBox.Click += (s, e) => email.Focus();
            var pwBox = new RoundBox
            {
                Location = new Point(S(24), S(346)),
                Size = new Size(S(516), S(54)),
                Cursor = Cursors.IBeam,
            };
            pw.Font = EUI.F(17, true);
            pw.BorderStyle = BorderStyle.None;
            pw.BackColor = Skin.Ivory;
            pw.ForeColor = EUI.Ink;
            pw.UseSystemPasswordChar = true;
            pwBox.Box = pw;
            pwBox.Controls.Add(pw);
            pwBox.Click += (s, e) => pw.Focus();
            // Keeps text clear of the eye panel, which sits 52 scaled px in from the right edge of
            // pwBox.
            pwBox.RightPad = S(34); // 눈 단추 자리 비움
            // 눈 아이콘: 가운데 점(•) + 위·아래 호로 된 타원
            var eye = new BufPanel
            {
                BackColor = Skin.Ivory, Cursor = Cursors.Hand,
                Size = new Size(S(40), S(34)),
                Location = new Point(S(516) - S(52), S(10)),
            };
            eye.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The eye is "open" while the password characters are visible; it is then drawn
                // orange, and grey with a slash otherwise.
                bool open = !pw.UseSystemPasswordChar; // 보이는 중 = 주황
                float w = eye.Width, h = eye.Height, cx = w / 2f, cy = h / 2f;
                // At 100% scale the eye panel is 40×34, so ex = 16 and ey = 10.2 and the outline
                // runs from x = 4 to x = 36 around centre (20, 17).
                float ex = w * 0.4f, ey = h * 0.30f;  // 타원 반폭/반높이
                // The stroke width follows Skin.K but never drops below 1.8.
                using (var p = new Pen(open ? Skin.Orange : EUI.Sub, Math.Max(1.8f, Skin.K * 2.1f))
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                })
                using (var ell = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // 위쪽 호 + 아래쪽 호 = 타원 전체
                    ell.AddBezier(cx - ex, cy, cx - ex * 0.45f, cy - ey * 1.45f,
                        cx + ex * 0.45f, cy - ey * 1.45f, cx + ex, cy);
                    ell.AddBezier(cx + ex, cy, cx + ex * 0.45f, cy + ey * 1.45f,
                        cx - ex * 0.45f, cy + ey * 1.45f, cx - ex, cy);
                    g.DrawPath(p, ell);
                    // The pupil radius is 0.62·ey, about 6.3 px at 100% scale, filled in the
                    // stroke colour.
                    float rr = ey * 0.62f;
                    using (var fill = new SolidBrush(p.Color))
                        g.FillEllipse(fill, cx - rr, cy - rr, rr * 2, rr * 2);
                    // The slash is drawn only while the password is hidden.
                    if (!open) g.DrawLine(p, cx - ex * 0.78f, cy + ey * 1.25f,
                        cx + ex * 0.78f, cy - ey * 1.25f); // ／ 빗금 = 안 보임
                }
            };
            eye.Click += (s, e) =>
            {
                // After toggling, the eye is repainted to match, and focus with the caret at the
                // end goes back to the password so typing can continue.
                pw.UseSystemPasswordChar = !pw.UseSystemPasswordChar;
                eye.Invalidate();
                pw.Focus();
                pw.SelectionStart = pw.Text.Length;
            };
            pwBox.Controls.Add(eye);
            // Keeps the eye drawn above the password text box that shares pwBox.
            eye.BringToFront();
            acctMsg.Font = EUI.F(10.5f, true);
            acctMsg.ForeColor = EUI.Sub;
            acctMsg.AutoSize = false;
            acctMsg.Location = new Point(S(28), S(404));
            acctMsg.Size = new Size(S(508), S(92));
            acctMsg.Text = Hint;
            main.Controls.AddRange(new Control[] { emailBox, pwBox, acctMsg });
            // Enter in the password box runs the same Apply as the button; SuppressKeyPress keeps
            // the key from reaching the text box.
            pw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Apply(); } };
            // The rail must be repainted because StepNow depends on both fields.
            email.TextChanged += (s, e) => rail.Invalidate(); // 단계 표시 갱신
            pw.TextChanged += (s, e) => rail.Invalidate();
            // ─── 설정 넣기 단계 ───
            main.Controls.Add(new Label
            {
                Text = "이메일 설정이 들어간 다음에, 주소록 추가와 카운터 받기를 고를 수 있어요.",
                Font = EUI.F(10, true), ForeColor = EUI.Sub, AutoSize = false,
                Location = new Point(S(28), S(498)), Size = new Size(S(508), S(42)),
            });
            apply = new RoundButton
            {
                Text = ApplyText, Font = EUI.F(16, true), ForeColor = Color.White,
                BackColor = Skin.Orange, Edge = Skin.OrangeD, Radius = 14,
                Location = new Point(S(28), S(548)), Size = new Size(S(344), S(64)),
            };
            apply.Click += (s, e) => Apply();
            main.Controls.Add(apply);
            showValues = new RoundButton
            {
                Text = "넣을 값 보기", Font = EUI.F(11, true),
                ForeColor = EUI.Teal, BackColor = Skin.Ivory, Border = EUI.Line,
                Radius = 14, Location = new Point(S(382), S(548)),
                Size = new Size(S(154), S(60)),
            };
            showValues.Click += (s, e) =>
            {
                // Same test as step 3 in StepNow; ValuesForm gets the full address and the trimmed
                // password, the same values Apply would use.
                if (!Whois.LooksLikeEmail(Whois.FullEmail(email.Text)) || pw.Text == "")
                { Say(acctMsg, "먼저 아이디와 비밀번호를 적어 주세요.", false); return; }
                using (var f = new ValuesForm(Whois.FullEmail(email.Text), pw.Text.Trim()))
                    f.ShowDialog(this);
            };
            main.Controls.Add(showValues);

            // 시작하면 복사기부터 찾는다 (이메일은 IP가 주인)
            Shown += (s, e) =>
            {
                email.Focus();
                // When EMAILTREE_PREVIEW is set, no network search starts when the form opens.
                if (Environment.GetEnvironmentVariable("EMAILTREE_PREVIEW") == null) Find();
            };
        }

        // "직접 적기"를 고르면 IP 주소를 물어 목록에 넣는다
        private void PickChanged()
        {
            // Selection changes made by FillPick, or by this method itself, return here with no
            // effect.
            if (picking) return;
            // Every ordinary selection, including -1, is remembered so a failed manual entry can
            // go back to it.
            if (pick.SelectedItem as string != ManualItem)
            {
                lastPick = pick.SelectedIndex;
                return;
            }
            // A null answer is handled below without an error message; only a non-null answer that
            // fails the pattern gets one.
            string ip = EUI.AskText(this, "복사기 IP 주소",
                "복사기의 IP 주소를 적어 주세요.\n복사기 화면의 네트워크 설정에서 볼 수 있어요.",
                "예: 192.168.0.50");
            var m = Regex.Match(ip ?? "", @"^\s*((\d{1,3}\.){3}\d{1,3})\s*$");
            picking = true;
            try
            {
                // FillPick adds the typed IP as a row and selects it, replacing any earlier typed
                // IP.
                if (m.Success) { manualIp = m.Groups[1].Value; FillPick(); }
                else
                {
                    if (ip != null)
                        EUI.Message(this, "IP 주소를 다시 봐 주세요",
                            "숫자와 점으로 된 주소를 적어 주세요.\n(예: 192.168.0.50)");
                    // lastPick is restored only if it is a real row and not the trailing manual
                    // item. With two copiers the list has 3 items, so lastPick 1 is restored and
                    // lastPick 2 becomes -1.
                    pick.SelectedIndex = lastPick >= 0 && lastPick < pick.Items.Count - 1
                        ? lastPick : -1;
                }
            }
            finally { picking = false; }
        }

        // IP가 주인 — 찾은 복사기 + 직접 적은 IP를 고를 목록으로 채운다.
        // 맨 아래 = 언제나 "직접 적기". 목록에 안 뜨는 복사기도 IP를 적어 고를 수 있다.
        private void FillPick()
        {
            // The caller's picking value is saved and restored, so when PickChanged calls this the
            // guard stays on until PickChanged's own finally.
            bool keep = picking; picking = true;
            try
            {
                string cur = pick.SelectedItem as string;
                pick.Items.Clear();
                // The name and IP are joined with three spaces; the IP is later found in that text
                // with a regex, not read from found.
                foreach (var c in found) pick.Items.Add(c.Name + "   " + c.Ip);
                if (manualIp != null) pick.Items.Add("직접 적은 복사기" + "   " + manualIp);
                pick.Items.Add(ManualItem);
                // A typed IP always wins and sits second to last. Otherwise the earlier row is
                // looked up again by its text, and if it is gone IndexOf gives -1.
                int sel = manualIp != null ? pick.Items.Count - 2
                    : cur != null && cur != ManualItem
                    ? pick.Items.IndexOf(cur) : -1;
                // Falls back to the first row, but only if a real row exists; a list holding only
                // the manual item stays unselected.
                if (sel < 0 && pick.Items.Count > 1) sel = 0;
                pick.SelectedIndex = sel;
                // lastPick is set here because the SelectedIndexChanged handler returns early
                // while picking is true.
                lastPick = sel;
            }
            finally { picking = keep; }
        }

        /// <summary>
        /// Good messages are shown in EUI.Good, all others in orange.
        /// </summary>
        private static void Say(Label l, string t, bool good)
        {
            l.Text = t;
            l.ForeColor = good ? EUI.Good : EUI.Orange;
        }

        // 후이즈 계정 검증: ① 후이즈 MX인지 보고 계정으로 실제 접속
        //   ② 시험 메일 1통 발송 — 보내지면 계정 확인 끝
        // 반환: null=통과, 문자열=못 쓰는 이유(복사기에는 넣지 않음)
        private static string VerifyAccount(string em, string pass, Action<string> progress)
        {
            // Runs on the worker thread from Apply; it returns null on success and otherwise a
            // message to show, and progress must marshal to the UI itself.
            var mx = Whois.MxOf(em);
            // With no MX records, a failed login gives this method's own message instead of the
            // one TryLogin returned; a successful login goes on to the test mail.
            if (mx.Count == 0)
            {
                // MX를 못 찾으면 접속만 시험해 본다
                if (Whois.TryLogin(em, pass) != null)
                    return "이 주소의 메일 서버를 찾지 못했어요. 주소를 다시 확인해 주세요.";
            }
            else
            {
                // When MX records exist but Whois.IsWhois rejects them, the check stops before any
                // login is tried.
                if (!Whois.IsWhois(mx))
                    return "후이즈 메일 계정이 아니에요. 이메일트리는 후이즈 계정으로만 돼요.";
                string loginFail = Whois.TryLogin(em, pass);
                if (loginFail != null) return loginFail;
            }
            // Called only after the login step passed, from the worker thread.
            progress("계정은 맞아요. 시험 메일을 보내 보고 있어요…");
            string send = Whois.SendTest(em, pass);
            // A send failure keeps the message from SendTest and adds a sentence to it.
            return send == null ? null : send + " 메일이 보내져야 복사기에 넣을 수 있어요.";
        }

        // ① 복사기 찾기 — 네트워크에서 복사기 검색
        private void Find()
        {
            // The button stays disabled until ShowCopiers runs, so searches cannot overlap.
            find.Enabled = false;
            status.ForeColor = EUI.Sub;
            status.Text = "복사기를 찾고 있어요…";
            // The list is emptied at once, but pick keeps its old rows until the results arrive.
            found.Clear();
            new Thread(() =>
            {
                List<CopierInfo> r;
                // Any exception becomes an empty result, so ShowCopiers still runs and the find
                // button comes back.
                try { r = Net.FindCopiers(null); }
                catch (Exception e) { Log.W("찾기 오류: " + e.Message); r = new List<CopierInfo>(); }
                // Invoke fails if the form is already gone; that is ignored, and as a background
                // thread this worker does not keep the process alive.
                try { Invoke((Action)(() => ShowCopiers(r))); } catch { }
            }) { IsBackground = true }.Start();
        }

        public void ShowCopiers(List<CopierInfo> r)
        {
            // A null result is treated as an empty list.
            found = r ?? new List<CopierInfo>();
            // Rebuilding keeps a typed IP selected, so a search finishing after manual entry does
            // not undo it.
            FillPick();
            status.ForeColor = found.Count > 0 ? EUI.Good : EUI.Orange;
            status.Text = found.Count > 0
                ? found.Count + "대 찾았어요. 넣을 복사기를 골라 주세요."
                : "복사기를 못 찾았어요. 켜져 있는지 보고 다시 찾거나, 아래 칸에서 \"IP 주소 직접 적기…\"를 골라 주세요.";
            find.Enabled = true;
        }

        // ④ 설정 넣기 — 계정을 먼저 확인하고, 맞으면 넣기 창을 연다
        private void Apply()
        {
            if (running) return;
            var m = Regex.Match(pick.Text ?? "", @"(\d{1,3}\.){3}\d{1,3}");
            if (!m.Success)
            { EUI.Message(this, "복사기를 골라 주세요",
                "1번에서 복사기를 골라 주세요.\n목록에 없으면 맨 아래 \"IP 주소 직접 적기…\"를 고르면 돼요."); pick.Focus(); return; }
            // Checks run in order copier, id, password, and each failure puts focus on the field
            // to fix.
            string em = Whois.FullEmail(email.Text);
            string pass = pw.Text.Trim();
            string ip = m.Value;
            if (!Whois.LooksLikeEmail(em))
            { Say(acctMsg, "아이디를 적어 주세요. (예: test1)", false); email.Focus(); return; }
            if (pass == "")
            { Say(acctMsg, "비밀번호를 적어 주세요.", false); pw.Focus(); return; }
            // The flag and the disabled inputs are set before the thread starts, so a second click
            // or Enter returns early and the values cannot change during the check.
            running = true;
            apply.Enabled = showValues.Enabled = false;
            pick.Enabled = pw.Enabled = email.Enabled = false;
            apply.Text = "계정을 확인하고 있어요…";
            // Greyed background while the check runs; the orange is put back at the end.
            apply.BackColor = Color.FromArgb(0xC8, 0xD6, 0xD3);
            Say(acctMsg, "계정을 확인하고 있어요…", true);
            new Thread(() =>
            {
                // why stays null only when VerifyAccount passes; any exception becomes a general
                // message, so the UI is always restored below.
                string why;
                try
                {
                    // em, pass and ip were read before the thread started, so the worker never
                    // touches controls directly.
                    why = VerifyAccount(em, pass, t =>
                    {
                        // Progress text is marshalled to the UI thread; if the form has closed,
                        // the update is skipped.
                        try { Invoke((Action)(() => Say(acctMsg, t, true))); } catch { }
                    });
                }
                catch (Exception e)
                { Log.W("계정 확인 오류: " + e.Message); why = "계정을 확인하지 못했어요. 인터넷을 확인하고 다시 해 주세요."; }
                try
                {
                    Invoke((Action)(() =>
                    {
                        // Runs for both outcomes, so the form is usable again before any message
                        // or ApplyForm appears.
                        running = false;
                        apply.Enabled = showValues.Enabled = true;
                        pick.Enabled = email.Enabled = pw.Enabled = true;
                        apply.Text = ApplyText; apply.BackColor = Skin.Orange;
                        if (why != null)
                        {
                            Log.W("계정 확인 안 됨 → 멈춤");
                            // On failure the password is cleared so it must be typed again.
                            pw.Text = "";
                            Say(acctMsg, why + "\n복사기에는 아무것도 넣지 않았어요. 이메일 주소를 한 번 더 보고, 비밀번호를 다시 넣어 주세요.", false);
                            pw.Focus();
                        }
                        else
                        {
                            Say(acctMsg, "계정이 맞아요(시험 메일도 보내졌어요). 복사기에 넣을게요.", true);
                            // ApplyForm opens modally on the UI thread with the checked address,
                            // password, IP and the current address book.
                            using (var af = new ApplyForm(ip, null, em, pass, addrs))
                            {
                                af.ShowDialog(this);
                                addrs = AddrStore.Load(); // 넣기 창이 주소록을 저장했을 수 있음
                                if (af.MailDone)
                                {
                                    registered = true;   // 등록 완료 → 닫을 때 묻지 않음
                                    rail.Invalidate();   // 레일 = 등록 끝 표시
                                }
                                // If ApplyForm asks to finish, the form closes; otherwise the
                                // message shows whether the mail setup went in.
                                if (af.Finish) Close();
                                else if (af.MailDone)
                                    Say(acctMsg, "이메일 설정이 복사기에 들어가 있어요. 다른 복사기에도 넣으려면 1번에서 고르고 다시 눌러 주세요.", true);
                                else
                                    Say(acctMsg, Hint, true);
                            }
                        }
                    }));
                }
                catch { } // 창이 닫혔으면 그냥 끝
            }) { IsBackground = true }.Start();
        }

        // 화면 시험용: 계정칸에 값을 두고 복사기 두 대를 보여준다
        public void PreviewFill()
        {
            // Fills the fields and shows two copiers without any network call; it has to run on
            // the UI thread since it touches controls directly.
            email.Text = "test1";
            pw.Text = "Abcd1234!efgh567";
            // 비밀번호를 보이는 상태로 미리보기
            if (Environment.GetEnvironmentVariable("EMAILTREE_PREVIEW_EYE") == "1")
                pw.UseSystemPasswordChar = false;
            // Goes through ShowCopiers, so the list, selection and status look as they would after
            // a real search.
            ShowCopiers(new List<CopierInfo> {
                new CopierInfo { Ip = "192.168.0.46", Maker = "sindoh", Model = "D320" },
                new CopierInfo { Ip = "192.168.0.100", Maker = "canon", Model = "iR-ADV C3926" },
            });
        }
    }
}
