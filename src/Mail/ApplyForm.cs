/*
 * A WinForms dialog that writes an email setup into the copier at `ip` and shows five step rows, a
 * progress gauge and a status line. When the dialog is shown, RunMail starts a background thread
 * that logs in and then sets the sender, SMTP, DNS and a test mail in that order, stopping at the
 * first step that returns an error string. Every screen update from that thread goes back through
 * Ui. If a login fails because a password is needed, the user is asked for admin credentials and
 * RunMail runs again. Once the mail setup succeeds, optional extras (address book entries and a
 * daily counter mail) appear, and the go button saves them through RunExtras on another thread.
 * While `busy` is set, both buttons are disabled and closing is refused.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Text; using System.Threading; using System.Windows.Forms;
namespace Syderio.Mail {
 internal class ApplyForm : Form {
  /// <summary>
  /// adminPw is not readonly: a successful login replaces it with the password the copier accepted,
  /// the prompts overwrite it, and closing sets it to null. Each addrs entry is used as [name,
  /// address].
  /// </summary>
  readonly string ip, email, mailPw; string adminPw; List<string[]> addrs;
  readonly Label msg = new Label(), extraTitle = new Label(), addrMsg = new Label(), cntToL = new Label(), cntNameL = new Label();
  readonly Label[] steps = new Label[5]; readonly Panel gauge = new Panel();
  readonly CheckBox addrCk = new CheckBox(), cnt = new CheckBox();
  readonly TextBox cntTo = new TextBox(), cntName = new TextBox();
  readonly Button go, close, addrBtn; readonly System.Windows.Forms.Timer tick;
  /// <summary>
  /// pct is the gauge fill from 0 to 100. phase moves the shimmer on each tick. knownOnly makes
  /// LoginAny try only the given password. defaultsFailed means a login without a user-given
  /// password already failed, so the next RunMail asks for one first.
  /// </summary>
  int pct, phase; bool mailDone, busy, knownOnly, defaultsFailed;
  string waitText; DateTime waitFrom;
  public bool MailDone { get { return mailDone; } } public bool Finish;
  bool canon; // 캐논이면 번호 확인·문구도 캐논식으로
  bool extrasOk = true, counterOk = true; // 받는 사람 추가·카운터를 주는 기종인지
  string step4; // 마지막 확인 줄 — 연결 확인만 하는 기종이면 그 문구로 바꾼다
  static readonly string[] StepText = { "복사기에 들어가기", "본체 등록 (보내는 사람 주소)", "이메일 보내는 서버", "DNS (인터넷 주소 찾기)", "복사기가 시험 메일 보내기" };
  bool extrasDone; // 끝내기 뒤 추가 저장이 한 번 됐으면 다시 넣지 않게
  bool keptExisting; string keptWhat = ""; string testNote = ""; // 이미 설정돼 있던 것을 그대로 쓰기로 했을 때

  public ApplyForm(string ip, string adminPw, string email, string mailPw, List<string[]> addrs) {
   // A null list becomes empty, so ShowExtras and RunExtras can call Count and Select without a
   // null check.
   this.ip = ip; this.adminPw = adminPw; this.email = email; this.mailPw = mailPw; this.addrs = addrs ?? new List<string[]>();
   Func<int, int> S = EUI.S;
   Text = "Email Tree"; BackColor = EUI.Paper; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
   // If the icon can't be extracted, the form keeps its default icon.
   try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
   ClientSize = new Size(S(640), S(644));
   var head = new Panel { BackColor = EUI.Teal, Location = new Point(0, 0), Size = new Size(ClientSize.Width, S(58)) };
   head.Paint += (s, e) => { using (var hf = EUI.F(14f, true)) TextRenderer.DrawText(e.Graphics, "복사기에 넣기   " + ip, hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
   Controls.Add(head);
   Controls.Add(new Label { Text = "이메일 설정", Font = EUI.F(12.5f, true), ForeColor = EUI.Ink, BackColor = EUI.Paper, AutoSize = true, Location = new Point(S(24), S(70)) });
   for (int i = 0; i < steps.Length; i++) {
    steps[i] = new Label { Font = EUI.F(11.5f, true), BackColor = EUI.Paper, AutoSize = false, AutoEllipsis = true, Location = new Point(S(26), S(102 + i * 30)), Size = new Size(S(592), S(28)) };
    // Mark(i, 0) gives each row the pending circle and grey text before any run starts.
    Controls.Add(steps[i]); Mark(i, 0);
   }
   gauge.Location = new Point(S(22), S(262)); gauge.Size = new Size(S(596), S(14)); gauge.BackColor = EUI.Line;
   gauge.Paint += (s, e) => {
    // The fill width uses integer math, width * pct / 100. For example, pct 40 on a 596-wide gauge
    // fills 238.
    using (var b = new SolidBrush(EUI.Orange)) e.Graphics.FillRectangle(b, 0, 0, gauge.Width * pct / 100, gauge.Height);
    if (busy) { // 실제 진행률이 없는 단계가 있어 빛이 흘러간다 — 멈춰 보이지 않게
     // x = phase*S(14) mod (width+w) - w, so the band starts fully off the left edge and slides
     // right until it leaves the gauge. With S(n)=n, phase 0 gives -90, phase 48 gives 582, and
     // phase 49 wraps back to -90.
     int w = S(90); int x = (phase * S(14)) % (gauge.Width + w) - w;
     using (var b = new SolidBrush(Color.FromArgb(150, 255, 196, 140))) e.Graphics.FillRectangle(b, x, 0, w, gauge.Height);
    }
   };
   Controls.Add(gauge);
   // While busy, each 250 ms tick moves the shimmer and, if a wait text is set, rewrites msg with
   // that text plus the whole seconds elapsed since waitFrom. Idle ticks do nothing.
   tick = new System.Windows.Forms.Timer { Interval = 250 }; tick.Tick += (s, e) => { if (!busy) return; phase++; gauge.Invalidate(); if (waitText != null) { msg.ForeColor = EUI.Good; msg.Text = waitText + "  " + (int)(DateTime.Now - waitFrom).TotalSeconds + "초"; } }; tick.Start();
   FormClosed += (s, e) => { tick.Stop(); tick.Dispose(); };
   msg.Font = EUI.F(10.5f, true); msg.ForeColor = EUI.Sub; msg.BackColor = EUI.Paper; msg.AutoSize = false; msg.Location = new Point(S(24), S(282)); msg.Size = new Size(S(596), S(46)); Controls.Add(msg);
   extraTitle.Text = "원하면 더 넣기 (선택 — 안 해도 끝나요)"; extraTitle.Font = EUI.F(12.5f, true); extraTitle.ForeColor = EUI.Ink; extraTitle.BackColor = EUI.Paper; extraTitle.AutoSize = true; extraTitle.Location = new Point(S(24), S(338));
   addrCk.Text = "주소록에 받는 사람 추가"; addrCk.Font = EUI.F(11.5f, true); addrCk.ForeColor = EUI.Ink; addrCk.BackColor = EUI.Paper; addrCk.AutoSize = true; addrCk.Location = new Point(S(24), S(374));
   // Ticking the box while the list is empty opens the editor at once. If the list is still empty
   // afterwards, EditAddrs unticks the box again.
   addrCk.CheckedChanged += (s, e) => { if (addrCk.Checked && this.addrs.Count == 0) EditAddrs(); ShowExtras(); };
   addrBtn = EUI.Btn("주소 넣기 · 고치기", EUI.Paper, EUI.Teal, 10f); addrBtn.FlatAppearance.BorderSize = 1; addrBtn.FlatAppearance.BorderColor = EUI.Line; addrBtn.Location = new Point(S(444), S(368)); addrBtn.Size = new Size(S(174), S(36));
   addrBtn.Click += (s, e) => { EditAddrs(); ShowExtras(); };
   addrMsg.Font = EUI.F(10f, false); addrMsg.BackColor = EUI.Paper; addrMsg.AutoSize = false; addrMsg.AutoEllipsis = true; addrMsg.Location = new Point(S(46), S(406)); addrMsg.Size = new Size(S(572), S(24));
   cnt.Text = "카운터도 이메일로 받기 (사업자용)"; cnt.Font = EUI.F(11.5f, true); cnt.ForeColor = EUI.Ink; cnt.BackColor = EUI.Paper; cnt.AutoSize = true; cnt.Location = new Point(S(24), S(438));
   cnt.CheckedChanged += (s, e) => ShowExtras();
   cntToL.Text = "받을 주소"; cntToL.Font = EUI.F(10f, true); cntToL.ForeColor = EUI.Sub; cntToL.BackColor = EUI.Paper; cntToL.AutoSize = true; cntToL.Location = new Point(S(48), S(470));
   cntTo.Text = email; cntTo.Font = EUI.F(12.5f, false); cntTo.BorderStyle = BorderStyle.FixedSingle; cntTo.BackColor = EUI.Card; cntTo.Location = new Point(S(46), S(492)); cntTo.Size = new Size(S(310), S(34));
   cntNameL.Text = "업체명 (영문·숫자만)"; cntNameL.Font = EUI.F(10f, true); cntNameL.ForeColor = EUI.Sub; cntNameL.BackColor = EUI.Paper; cntNameL.AutoSize = true; cntNameL.Location = new Point(S(370), S(470));
   cntName.Font = EUI.F(12.5f, false); cntName.BorderStyle = BorderStyle.FixedSingle; cntName.BackColor = EUI.Card; cntName.MaxLength = 30; cntName.Location = new Point(S(366), S(492)); cntName.Size = new Size(S(252), S(34));
   Controls.AddRange(new Control[] { extraTitle, addrCk, addrBtn, addrMsg, cnt, cntToL, cntTo, cntNameL, cntName });

   go = EUI.Btn("다시 넣기", EUI.Orange, Color.White, 15f); go.Location = new Point(S(22), S(578)); go.Size = new Size(S(420), S(52));
   // The same button does three jobs: before mail success it retries RunMail; after success with
   // any extra ticked it runs RunExtras; otherwise it sets Finish and closes.
   go.Click += (s, e) => { if (busy) return; if (!mailDone) RunMail(); else if (addrCk.Checked || cnt.Checked) RunExtras(); else { Finish = true; Close(); } };
   close = EUI.Btn("닫기", EUI.Paper, EUI.Ink, 11f); close.FlatAppearance.BorderSize = 1; close.FlatAppearance.BorderColor = EUI.Line; close.Location = new Point(S(452), S(578)); close.Size = new Size(S(166), S(52));
   close.Click += (s, e) => { if (busy) return; Close(); };
   Controls.Add(go); Controls.Add(close);
   FormClosing += (s, e) => {
    // Closing is refused outright while a worker runs. Before mail success the user must confirm
    // the cancel, and once the close proceeds the admin password is dropped.
    if (busy) { e.Cancel = true; return; }
    if (!mailDone && !EUI.ConfirmClose(this, "이메일 등록을 취소할까요?",
        "아직 복사기에 이메일 설정이 다 들어가지 않았어요.\n지금 닫으면 등록이 취소돼요.")) { e.Cancel = true; return; }
    this.adminPw = null;
   };
   ShowExtras();
   // When EMAILTREE_PREVIEW is set, nothing runs automatically, so PreviewFill can paint the
   // states without a copier.
   Shown += (s, e) => { if (Environment.GetEnvironmentVariable("EMAILTREE_PREVIEW") == null) RunMail(); };
  }

  /// <summary>
  /// The edited list is kept and saved only when the dialog returns OK. Unticking an empty list
  /// fires CheckedChanged, which refreshes the extras again.
  /// </summary>
  void EditAddrs() { using (var f = new AddrForm(addrs)) if (f.ShowDialog(this) == DialogResult.OK) { addrs = f.Result; AddrStore.Save(addrs); } if (addrs.Count == 0) addrCk.Checked = false; }
  void ShowExtras() {
   // Extras show only after mail success, on a model that supports them, and until they have been
   // saved once. The counter controls also need counterOk.
   var on = mailDone && extrasOk && !extrasDone;
   extraTitle.Visible = addrCk.Visible = on;
   cnt.Visible = on && counterOk;
   addrBtn.Visible = addrMsg.Visible = on && addrCk.Checked;
   cntToL.Visible = cntTo.Visible = cntNameL.Visible = cntName.Visible = on && counterOk && cnt.Checked;
   addrMsg.ForeColor = EUI.Good; addrMsg.Text = addrs.Count + "명 · " + string.Join(", ", addrs.Select(a => a[0] + " <" + a[1] + ">").ToArray());
   // The button label is changed only when mail is done and no worker runs, so a running job keeps
   // its disabled label.
   if (mailDone && !busy) go.Text = (addrCk.Checked || cnt.Checked) ? "체크한 것 넣기" : "끝내기";
  }
  void Mark(int i, int state, string extra = null) {
   // States are 0 pending, 1 running, 2 done, 3 failed. Done is shown in the good color, pending
   // in grey, and running or failed in orange.
   string[] pre = { "○  ", "▶  ", "✓  ", "✕  " };
   steps[i].Text = pre[state] + StepLabel(i) + (extra == null || extra == "" ? "" : "  —  " + extra);
   steps[i].ForeColor = state == 2 ? EUI.Good : state == 0 ? Color.FromArgb(160, 150, 138) : EUI.Orange;
  }
  string StepLabel(int i) { return i == 4 && step4 != null ? step4 : StepText[i]; }
  void Say(string t, bool good) { msg.Text = t; msg.ForeColor = good ? EUI.Good : EUI.Orange; }
  /// <summary>
  /// Invoke runs the action on the UI thread. Any exception from it, for example once the form is
  /// gone, is dropped so the worker can still finish.
  /// </summary>
  void Ui(Action a) { try { Invoke(a); } catch { } }
  void Pct(int p) { pct = p; gauge.Invalidate(); }
  /// <summary>
  /// Busy(false) also clears waitText, so the tick handler stops rewriting msg.
  /// </summary>
  void Busy(bool b) { busy = b; if (!b) waitText = null; gauge.Invalidate(); go.Enabled = !b; close.Enabled = !b; addrCk.Enabled = cnt.Enabled = addrBtn.Enabled = cntTo.Enabled = cntName.Enabled = !b; }

  void RunMail() {
   if (busy) return;
   if (!Gate.Ok()) { Say("업체 코드가 있어야 쓸 수 있어요.", false); return; }
   // After the default login has failed with no password held, RunMail asks before starting. A
   // non-null answer from AskAdmin calls RunMail again.
   if (defaultsFailed && adminPw == null) { AskAdmin(); return; }
   Busy(true); for (int i = 0; i < steps.Length; i++) Mark(i, 0);
   Say("복사기에 넣고 있어요. 창을 닫지 말고 기다려 주세요… (2~3분 걸릴 수 있어요)", true); Pct(4);
   // The worker uses copies of adminPw and knownOnly taken here, not fields that a prompt may
   // change later.
   var apw = adminPw; var only = knownOnly; var needPw = false; testNote = "";
   new Thread(() => {
    ICopierMail web = null; string fail = null; string dnsNote = ""; int at = 0;
    // Do marks step i as running and starts its wait text, then runs f. A non-null result is an
    // error: it is stored in fail, the step gets ✕, and Do returns false. A null result gives ✓,
    // with dnsNote on step 3 or testNote on step 4, and sets the gauge to (i+1)*100/5, so step 2
    // gives 60.
    Func<int, Func<string>, bool> Do = (i, f) => {
     at = i; Ui(() => { Mark(i, 1); waitText = StepLabel(i) + " — 하는 중이에요…"; waitFrom = DateTime.Now; });
     var res = f();
     if (res != null) { fail = res; Ui(() => Mark(i, 3)); return false; }
     Ui(() => { Mark(i, 2, i == 3 ? dnsNote : i == 4 ? testNote : null); Pct(((i + 1) * 100) / steps.Length); });
     return true;
    };
    try {
     // Because the steps are joined with &&, the first failure skips all later steps. On success,
     // the login step keeps the working password, sets knownOnly so retries try only that
     // password, reads the capability flags, and renames step 4 for models that only test the
     // connection.
     if (Do(0, () => { web = CopierWeb.LoginAny(ip, apw, only, out var f, out var n); needPw = n; canon = CopierWeb.LastKind == "canon"; if (web != null) { adminPw = web.UsedPw; knownOnly = true; extrasOk = web.SupportsExtras; counterOk = web.SupportsCounter; if (web.ConnectTestOnly) { step4 = "복사기가 메일 서버에 연결해 보기"; Ui(() => Mark(4, 0)); } } return web == null ? f : null; })
      && Do(1, () => web.SetDevice(email))
      && Do(2, () => web.SetSmtp(email, mailPw))
      && Do(3, () => web.EnsureDns(out dnsNote))
      && Do(4, () => CopierTest(web))) { }
    } catch (Exception ex) { Log.W("복사기에 넣기 오류(" + at + "단계): " + ex.Message); fail = "복사기와 이야기하다가 끊겼어요. [다시 넣기]를 눌러 주세요. (" + ex.Message + ")"; Ui(() => Mark(at, 3)); }
    finally { if (web != null) web.Logout(); }
    Log.W("이메일 설정 넣기 " + ip + (fail == null ? " 됨" : " 안 됨(" + at + "단계)"));
    Ui(() => {
     Busy(false);
     // On success the extras are revealed, and the message depends on whether an existing setup
     // was kept or the model only tests the connection.
     if (fail == null) { mailDone = true; Pct(100);
      Say(keptExisting ? "✓ 성공하였습니다 — 이 복사기는 이미 이메일이 돼요. (" + keptWhat + ")\n이대로 [끝내기] 누르면 끝이에요. (아래는 원하면 더)"
       : step4 != null ? "✓ 성공하였습니다 — 복사기에 이메일 설정을 넣었고, 복사기가 메일 서버에 연결되는 것도 확인했어요.\n이대로 [끝내기] 누르면 끝이에요. (아래에서 주소록에 받는 사람을 넣을 수 있어요)"
       : "✓ 성공하였습니다 — 이제 이 복사기로 스캔→이메일이 돼요!\n이대로 [끝내기] 누르면 끝이에요. (아래는 원하면 더)", true);
      ShowExtras(); }
     else { go.Text = "다시 넣기"; Say(fail, false);
      // If the login was not limited to a known password, adminPw is cleared so the prompt reads
      // as "the password was changed" rather than "wrong password".
      if (needPw) { if (!only) { defaultsFailed = true; adminPw = null; } AskAdmin(); } }
    });
   }) { IsBackground = true }.Start();
  }

  /// <summary>
  /// Connect-test-only models send an untagged test and pass if the copier reports no error. Other
  /// models count the inbox first, send a tagged mail and wait for it. Every failing path rolls the
  /// copier settings back before returning the error.
  /// </summary>
  string CopierTest(ICopierMail web) {
   if (web.ConnectTestOnly) {
     Ui(() => { waitText = "복사기가 메일 서버에 연결해 보고 있어요… (1분쯤 걸릴 수 있어요)"; waitFrom = DateTime.Now; });
     var err = web.SendTestMail(email, null); Ui(() => waitText = null);
     Log.W("복사기 연결 확인: " + (err == null ? "됨" : "안 됨"));
     if (err == null) { testNote = "연결됨"; return null; }
     var undo = Undo(web); return err + "\n복사기 설정은 넣기 전으로 되돌렸어요." + (undo == null ? "" : " (" + undo + ")");
    }
   var baseCount = Pop3.CountOf(email, mailPw); // -1이면 POP3가 막혀 읽지 못했다
   // The tag is "ET" plus six digits (100000–999998), which lets HasNew match this specific mail.
   var tag = "ET" + new Random().Next(100000, 999999);
   var err2 = web.SendTestMail(email, tag);
   if (err2 != null) { var undo1 = Undo(web); return "복사기에 시험 메일을 시키지 못했어요. (" + err2 + ")\n복사기 설정은 넣기 전으로 되돌렸어요." + (undo1 == null ? "" : "\n(되돌리는 중 문제가 있었어요: " + undo1 + ")"); }
   bool got = false;
   if (baseCount >= 0) // 도착 확인
    for (int w = 1; w <= 20 && !got; w++) {
     if (w == 1) Ui(() => { waitText = "복사기가 시험 메일을 보냈어요. 메일함에 도착하기를 기다리고 있어요… (보통 1분 안쪽)"; waitFrom = DateTime.Now; });
     // There are at most 20 rounds of 6 s, 120 s in all, which matches the "2분" in the prompt.
     // Ping is called every fourth round, that is every 24 s.
     Thread.Sleep(6000); if (w % 4 == 0) web.Ping();
     got = Pop3.HasNew(email, mailPw, baseCount, email, tag);
    }
   Ui(() => waitText = null);
   bool asked = false;
   if (!got) { // 메일함에서 찾지 못했으면 사람에게 물어본다
    // A one-item array lets the UI-thread lambda hand the answer back. If the dialog throws, the
    // answer stays false and the mail counts as not arrived.
    var ans = new bool[] { false };
    Ui(() => { try { ans[0] = EUI.AskYesNo(this, "복사기가 보낸 메일이 왔나요?",
      (baseCount >= 0 ? "2분 동안 기다렸는데 프로그램이 메일함에서 찾지 못했어요.\n" : "복사기가 방금 시험 메일을 한 통 보냈어요.\n") +
      email + " 받은편지함을 열어 봐 주세요. (스팸함도요)\n\n복사기가 보낸 카운터 알림 메일이 와 있으면 [왔어요],\n1~2분 기다려도 없으면 [안 왔어요]를 눌러 주세요.", "왔어요", "안 왔어요"); } catch { } });
    got = ans[0];
    asked = true;
   }
   // After a wait this long the copier session may no longer be alive. A failed relogin is only
   // logged.
   if (!web.Alive()) {
     var lr = web.Relogin();
     if (lr != null) Log.W("시험 뒤 다시 들어가기 안 됨: " + lr);
   }
   Log.W("복사기 시험 메일: " + (got ? "도착" : "안 옴") + (asked ? "(사람이 확인)" : "(메일함에서 확인)"));
   if (got) {
     // Errors from RestoreCounter are logged only; they never fail the step once the mail has
     // arrived.
     try { var cfail = web.RestoreCounter(); if (cfail != null) Log.W(cfail); }
     catch (Exception e) { Log.W("카운터 되돌리기 오류: " + e.Message); }
     testNote = asked ? "왔다고 확인해 주셨어요" : "도착 확인"; return null;
    }
   var undo2 = Undo(web); return "복사기가 보낸 시험 메일이 오지 않았어요. 그래서 복사기 설정을 넣기 전으로 되돌렸어요." + (undo2 == null ? "" : "\n(되돌리는 중 문제가 있었어요: " + undo2 + ")");
  }

  /// <summary>
  /// Returns null after a clean rollback, otherwise a message. Exceptions are turned into messages
  /// so the callers can append them to their errors.
  /// </summary>
  string Undo(ICopierMail web) { try { return web.Rollback(); } catch (Exception e) { Log.W("되돌리기 오류: " + e.Message); return e.Message; } }

  void AskAdminCanon() {
   var again = adminPw != null ? "관리자 아이디나 비밀번호가 맞지 않아요.\n" : "이 복사기는 관리자 정보를 바꿔서 쓰고 있어요.\n";
   var a = EUI.AskText(this, "복사기 관리자 아이디", again + "캐논 복사기의 관리자 아이디를 적어 주세요.", "관리자 아이디");
   // A blank or cancelled ID skips the password prompt, and both cases end in the "needed"
   // message.
   var p = a == null || a.Trim() == "" ? null : EUI.AskPassword(this, "복사기 관리자 비밀번호", "관리자 비밀번호를 적어 주세요.");
   if (p == null) { adminPw = null; Say("복사기 관리자 아이디와 비밀번호가 있어야 넣을 수 있어요.\n[다시 넣기]를 누르면 다시 물어봐요.", false); }
   else { adminPw = a.Trim() + "/" + p; knownOnly = true; RunMail(); }
  }
  void AskAdmin() {
   // The ID-and-password prompt is used when the login reported the canon kind. In that case
   // adminPw holds the trimmed ID, a slash and the password.
   if (canon) { AskAdminCanon(); return; }
   var again = adminPw != null ? "비밀번호가 맞지 않아요.\n복사기 관리자 비밀번호를 다시 적어 주세요." : "이 복사기는 관리자 비밀번호를 바꿔서 쓰고 있어요.\n복사기 관리자 비밀번호를 적어 주세요.";
   var ans = EUI.AskPassword(this, "복사기 관리자 비밀번호", again);
   if (ans == null) { adminPw = null; Say("복사기 관리자 비밀번호가 있어야 넣을 수 있어요.\n[다시 넣기]를 누르면 다시 물어봐요.", false); }
   else { adminPw = ans; knownOnly = true; RunMail(); }
  }

  void RunExtras() {
   var wantAddr = addrCk.Checked && addrs.Count > 0;
   var wantCnt = cnt.Checked;
   var to = cntTo.Text.Trim();
   // The name must be non-empty and identical to the trimmed input after AsciiName, so any
   // character that AsciiName changes or drops rejects it.
   var name = SindohWeb.AsciiName(cntName.Text);
   if (wantCnt && !Whois.LooksLikeEmail(to)) { Say("카운터 받을 주소를 바르게 적어 주세요.", false); cntTo.Focus(); return; }
   if (wantCnt && (name == "" || name != cntName.Text.Trim())) { Say("업체명은 영문·숫자로 적어 주세요. 한글은 복사기가 받지 않아요. (예: abc-office 1)", false); cntName.Focus(); return; }
   // Nothing to save, so the dialog finishes just like the plain finish path.
   if (!wantAddr && !wantCnt) { Finish = true; Close(); return; }
   Busy(true); Say("복사기에 넣고 있어요. 창을 닫지 말고 기다려 주세요…", true); Pct(5);
   // The worker gets its own copy of the list, so later edits don't affect the run.
   var apw = adminPw; var list = new List<string[]>(addrs);
   new Thread(() => {
    string fail = null; int added = 0, had = 0; bool cntTested = false;
    if (wantAddr) {
     // The address book uses the public login rather than the admin password. Each entry counts as
     // either already there or added, and the first error stops the loop. Progress is 10 +
     // (i+1)*60/count, so three entries give 30, 50 and 70.
     var web = CopierWeb.Create(ip, out var err);
     if (web == null) fail = err; else try {
     fail = web.LoginPublic();
     for (int i = 0; i < list.Count && fail == null; i++) {
      var r = web.AddEmail(list[i][0], list[i][1], out bool had1); if (r != null) fail = r; else if (had1) had++; else added++;
      int p = 10 + (int)((i + 1) * 60.0 / list.Count); Ui(() => Pct(p));
     }
    } catch (Exception e) { Log.W("주소록 넣기 오류: " + e.Message); fail = "복사기와 이야기하다가 끊겼어요. 다시 눌러 주세요. (" + e.Message + ")"; }
     finally { web.Logout(); }
    }
    // The counter step runs only if the address step did not fail. It logs in with the held admin
    // password only.
    if (fail == null && wantCnt) {
     ICopierMail web = null;
     try { web = CopierWeb.LoginAny(ip, apw, true, out var err, out bool needPw); fail = web == null ? err : web.SetCounter(name, to, true); if (web != null) cntTested = web.SendsCounterTest; } catch (Exception e) { Log.W("카운터 넣기 오류: " + e.Message); fail = "복사기와 이야기하다가 끊겼어요. 다시 눌러 주세요. (" + e.Message + ")"; }
     finally { if (web != null) web.Logout(); }
    }
    Log.W("더 넣기 " + ip + (fail == null ? " 됨" : " 안 됨") + " 주소록+" + added + "(있던 것 " + had + ")" + (wantCnt ? " 카운터" : ""));
    Ui(() => {
     Busy(false);
     if (fail != null) { Say(fail, false); return; }
     // Setting extrasDone hides the extras for good, and unticking both boxes turns the button
     // back to "끝내기".
     Pct(100); extrasDone = true; addrCk.Checked = cnt.Checked = false; ShowExtras();
     var sb = new StringBuilder("✓ 성공하였습니다!");
     // The message reports how many addresses were added and how many were already there. The
     // counter line depends on whether the model sends a test counter mail.
     if (wantAddr) sb.Append(added > 0 ? " 주소록에 " + added + "명 넣었어요" + (had > 0 ? " (있던 " + had + "명은 그대로)" : "") + " — 복사기에서 그 이름으로 스캔해 보세요."
                                       : had > 0 ? " 주소록은 이미 있는 이름 그대로예요." : "");
     if (wantCnt) sb.Append(cntTested ? "\n시험 카운터 메일을 보냈어요 → " + to + " 받은편지함을 확인해 주세요."
                                      : "\n카운터는 매일 " + to + " 로 가게 넣었어요. (이 기종은 시험 메일을 따로 보내지 않아요)");
     sb.Append("\n이제 [끝내기] 누르면 끝이에요.");
     Say(sb.ToString(), true);
    });
   }) { IsBackground = true }.Start();
  }

  /// <summary>
  /// The first call paints a run in progress. The second paints a finished run with both extras
  /// ticked, setting mailDone without contacting any copier.
  /// </summary>
  public void PreviewFill(bool second) {
   if (!second) {
    Mark(0, 2); Mark(1, 2); Mark(2, 1); Pct(50);
    Say("복사기에 넣고 있어요. 창을 닫지 말고 기다려 주세요…", true);
    go.Enabled = false; return;
   }
   for (int i = 0; i < steps.Length; i++) Mark(i, 2, i == 3 ? "DNS를 넣었어요 (192.168.0.1, 168.126.63.1)." : i == 4 ? "도착 확인" : null);
   mailDone = true; Pct(100);
   Say("✓ 성공하였습니다 — 이제 이 복사기로 스캔→이메일이 돼요!\n이대로 [끝내기] 누르면 끝이에요. (아래는 원하면 더)", true);
   // 추가 저장줄까지 미리 보고 싶을 때
   addrCk.Checked = true; cnt.Checked = true; cntName.Text = "abc-office 1";
   // The extras become visible because mailDone is now set and extrasOk is still at its initial
   // true.
   ShowExtras();
  }
 }
}
