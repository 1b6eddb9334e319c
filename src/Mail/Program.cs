/*
 * Starts the mail tool's Windows Forms interface and supplies its shared look, sizing and small
 * modal dialogs. Main reads the EMAILTREE_PREVIEW variable to choose between a prefilled ApplyForm
 * preview and the main EmailForm. EUI works out a DPI factor D and a screen-fit factor K once,
 * hands them to Skin.Init, and every size from S() and font from F() is scaled by K. Each dialog
 * builds a teal header panel painted with its title, a message label and flat buttons, then turns
 * the DialogResult into its return value. ValuesForm stacks read-only value rows through Row, and
 * AddrStore keeps saved addresses as tab-separated lines in Log.Dir.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Linq;

namespace Syderio.Mail {
	static class Program {
		// EMAILTREE_PREVIEW가 있으면 화면만 채워 연다: apply1·apply2는 넣기 창, 그 밖은 메인 창.
		[STAThread]
		static void Main() {
			// Visual styles must be switched on before any control is created, so this comes
			// first.
			Application.EnableVisualStyles();
			string preview = Environment.GetEnvironmentVariable("EMAILTREE_PREVIEW");
			// "apply1" and "apply2" both open the ApplyForm preview with fixed sample values, and
			// PreviewFill gets true only for apply2. Any other non-null value opens the main form
			// prefilled, and with no variable set the main form opens empty.
			if (preview == "apply1" || preview == "apply2") {
				var af = new ApplyForm("192.168.0.46", null, Whois.FullEmail("test1"), "Abcd1234!efgh567",
					new List<string[]> { new[] { "홍길동", Whois.FullEmail("test2") } });
				af.PreviewFill(preview == "apply2");
				Application.Run(af);
				return;
			}
			var f = new EmailForm();
			if (preview != null) f.PreviewFill();
			Application.Run(f);
		}
	}

	// Email Tree palette + scaling. D = Windows DPI scale (so the window opens at the same fixed ratio
	// on every PC); K is further shrunk only if the screen is too small to hold that fixed size.
	// F() picks a font by its size in 96-DPI points.
	internal static class EUI {
		public static readonly Color Paper = Color.FromArgb(251, 246, 239), Ink = Color.FromArgb(43, 42, 40);
		public static readonly Color Sub = Color.FromArgb(90, 80, 70), Teal = Color.FromArgb(15, 118, 110);
		public static readonly Color TealSoft = Color.FromArgb(225, 242, 239), Card = Color.FromArgb(255, 253, 248);
		public static readonly Color Line = Color.FromArgb(234, 223, 207);
		public static readonly Color Orange = Color.FromArgb(228, 87, 12), Good = Color.FromArgb(47, 122, 73);
		/// <summary>
		/// D is declared before K on purpose, because static fields are initialised in textual
		/// order. If FitK ran first it would read D as 0, make want 0, and K would always fall to
		/// the 0.85 floor.
		/// </summary>
		public static readonly float D = Dpi();
		// At least 85%: below that the main screen and the big popups stop fitting.
		public static readonly float K = FitK();
		/// <summary>
		/// The static constructor body runs only after D and K are set, so Skin.Init always
		/// receives their final values.
		/// </summary>
		static EUI() { Skin.Init(Teal, TealSoft, Color.FromArgb(196, 229, 224), K, D, 1f); }
		/// <summary>
		/// This is the screen's vertical DPI divided by 96, with a floor of 1. For example, 144 DPI
		/// gives 1.5, and 96 or less gives 1. If the Graphics call fails, 1 is used.
		/// </summary>
		static float Dpi() { try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1f, g.DpiY / 96f); } catch { return 1f; } }
		// Sized so the window fits the WORKING AREA of the primary screen, leaving margin for the title
		// bar and the taskbar, but never below 85%.
		static float FitK() {
			// The target is 1.3 times the DPI factor. The screen limits come from a 760×640 base
			// layout, and the result is clamped between 0.85 and that target. With D=1 on a
			// 1920×1040 working area, the height limit is (1040−44)/640≈1.56 and the width limit
			// is 1896/760≈2.49, so K=1.3. On a 1366×728 area, the height limit is 684/640≈1.07, so
			// K≈1.07.
			float want = 1.30f * D;
			try {
				Rectangle w = Screen.PrimaryScreen.WorkingArea;
				return Math.Max(0.85f, Math.Min(want, Math.Min((w.Height - 44 * D) / 640f, (w.Width - 24f) / 760f)));
			} catch { return want; }
		}
		/// <summary>
		/// Casting to int truncates, so with K=1.3, S(480) gives 624 and S(22) gives 28.
		/// </summary>
		public static int S(int v) { return (int)(v * K); }
		/// <summary>
		/// GDI+ font points already grow with the screen DPI, so the size is divided by D to avoid
		/// counting DPI twice. With K=1.3 and D=1, an 11pt request becomes 14.3pt. Each call
		/// returns a new Font that the caller owns.
		/// </summary>
		public static Font F(float size, bool bold = false) { return new Font("맑은 고딕", size * K / D, bold ? FontStyle.Bold : FontStyle.Regular); }
		public static Button Btn(string text, Color back, Color fore, float fs) {
			// UseVisualStyleBackColor must be false, or the chosen BackColor would not show on a
			// flat button.
			Button b = new Button { Text = text, Font = F(fs, true), BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
			b.FlatAppearance.BorderSize = 0; return b;
		}
		// Confirmation shown before closing the app.
		public static bool ConfirmClose(IWin32Window owner, string title, string text) {
			// In preview mode the app closes without asking, so preview runs can be shut freely.
			if (Environment.GetEnvironmentVariable("EMAILTREE_PREVIEW") != null) return true;
			using (Form d = new Form { Text = "Email Tree", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
					MinimizeBox = false, MaximizeBox = false, BackColor = Paper, ClientSize = new Size(S(480), S(270)) }) {
				Panel head = new Panel { BackColor = Teal, Location = new Point(0, 0), Size = new Size(d.ClientSize.Width, S(58)) };
				// The title is drawn in white, vertically centred, inset 20 from the left and 8
				// from the right. The header font lives only for the duration of each paint.
				head.Paint += delegate(object s, PaintEventArgs e) { using (Font hf = F(14f, true)) TextRenderer.DrawText(e.Graphics, title, hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
				d.Controls.Add(head);
				d.Controls.Add(new Label { Text = text, Font = F(11f, true), ForeColor = Ink, BackColor = Paper, Location = new Point(S(22), S(74)), Size = new Size(S(436), S(110)) });
				// Keep going (the safe choice — Enter/Esc) and close now. Kept wide enough for its caption.
				Button keep = Btn("계속 하기", Orange, Color.White, 13f);
				keep.DialogResult = DialogResult.Cancel; keep.Location = new Point(S(22), S(202)); keep.Size = new Size(S(256), S(50));
				Button quit = Btn("취소하고 닫기", Paper, Ink, 11f);
				quit.FlatAppearance.BorderSize = 1; quit.FlatAppearance.BorderColor = Line;
				quit.DialogResult = DialogResult.Yes; quit.Location = new Point(S(288), S(202)); quit.Size = new Size(S(170), S(50));
				d.Controls.Add(keep); d.Controls.Add(quit);
				// Enter, Esc and the title-bar close all end as Cancel. Only the quit button
				// returns Yes, which makes the method return true.
				d.AcceptButton = keep; d.CancelButton = keep;
				return d.ShowDialog(owner) == DialogResult.Yes;
			}
		}
		// Paper-styled modal Yes/No, like ConfirmClose — both buttons stay in the tool's typography.
		public static bool AskYesNo(IWin32Window owner, string title, string text, string yes, string no) {
			using (Form d = new Form { Text = "Email Tree", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
					MinimizeBox = false, MaximizeBox = false, ControlBox = false, BackColor = Paper, ClientSize = new Size(S(520), S(320)) }) {
				Panel head = new Panel { BackColor = Teal, Location = new Point(0, 0), Size = new Size(d.ClientSize.Width, S(58)) };
				head.Paint += delegate(object s, PaintEventArgs e) { using (Font hf = F(14f, true)) TextRenderer.DrawText(e.Graphics, title, hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
				d.Controls.Add(head);
				d.Controls.Add(new Label { Text = text, Font = F(11f, true), ForeColor = Ink, BackColor = Paper, Location = new Point(S(22), S(74)), Size = new Size(S(476), S(160)) });
				Button y = Btn(yes, Orange, Color.White, 13f);
				y.DialogResult = DialogResult.Yes; y.Location = new Point(S(22), S(250)); y.Size = new Size(S(250), S(52));
				Button n = Btn(no, Paper, Ink, 12f);
				n.FlatAppearance.BorderSize = 1; n.FlatAppearance.BorderColor = Line;
				n.DialogResult = DialogResult.No; n.Location = new Point(S(282), S(250)); n.Size = new Size(S(216), S(52));
				d.Controls.Add(y); d.Controls.Add(n);
				// Enter picks the yes button. The method returns true only when that button was
				// chosen.
				d.AcceptButton = y;
				return d.ShowDialog(owner) == DialogResult.Yes;
			}
		}

		// Centred paper-styled form with a white box for one short line of input.
		public static string AskText(IWin32Window owner, string title, string text, string hint) {
			using (Form d = new Form { Text = "Email Tree", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
					MinimizeBox = false, MaximizeBox = false, BackColor = Paper, ClientSize = new Size(S(480), S(300)) }) {
				Panel head = new Panel { BackColor = Teal, Location = new Point(0, 0), Size = new Size(d.ClientSize.Width, S(58)) };
				head.Paint += delegate(object s, PaintEventArgs e) { using (Font hf = F(14f, true)) TextRenderer.DrawText(e.Graphics, title, hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
				d.Controls.Add(head);
				d.Controls.Add(new Label { Text = text, Font = F(11f, true), ForeColor = Ink, BackColor = Paper, Location = new Point(S(22), S(72)), Size = new Size(S(436), S(76)) });
				TextBox tb = new TextBox { Font = F(15f, false), BorderStyle = BorderStyle.FixedSingle, BackColor = TealSoft, Location = new Point(S(22), S(152)), Size = new Size(S(436), S(40)) };
				d.Controls.Add(tb);
				d.Controls.Add(new Label { Text = hint, Font = F(9.5f, false), ForeColor = Sub, BackColor = Paper, AutoSize = true, Location = new Point(S(24), S(196)) });
				// 확인 wide so its caption fits; 취소 keeps the close controls' size.
				Button ok = Btn("확인", Orange, Color.White, 13f);
				ok.DialogResult = DialogResult.OK; ok.Location = new Point(S(22), S(234)); ok.Size = new Size(S(256), S(50));
				Button no = Btn("취소", Paper, Ink, 11f);
				no.FlatAppearance.BorderSize = 1; no.FlatAppearance.BorderColor = Line;
				no.DialogResult = DialogResult.Cancel; no.Location = new Point(S(288), S(234)); no.Size = new Size(S(170), S(50));
				d.Controls.Add(ok); d.Controls.Add(no);
				d.AcceptButton = ok; d.CancelButton = no;
				// Putting focus on the box when the dialog appears lets the user type straight
				// away.
				d.Shown += delegate { tb.Focus(); };
				// The text is trimmed, and an all-blank entry counts as cancelled. For example, "
				// abc " returns "abc", while "   " or Cancel returns null.
				return d.ShowDialog(owner) == DialogResult.OK && tb.Text.Trim() != "" ? tb.Text.Trim() : null;
			}
		}
		// A password box: input is masked and nothing prints it.
		public static string AskPassword(IWin32Window owner, string title, string text) {
			using (Form d = new Form { Text = "Email Tree", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
					MinimizeBox = false, MaximizeBox = false, BackColor = Paper, ClientSize = new Size(S(480), S(300)) }) {
				Panel head = new Panel { BackColor = Teal, Location = new Point(0, 0), Size = new Size(d.ClientSize.Width, S(58)) };
				head.Paint += delegate(object s, PaintEventArgs e) { using (Font hf = F(14f, true)) TextRenderer.DrawText(e.Graphics, title, hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
				d.Controls.Add(head);
				d.Controls.Add(new Label { Text = text, Font = F(11f, true), ForeColor = Ink, BackColor = Paper, Location = new Point(S(22), S(72)), Size = new Size(S(436), S(76)) });
				// UseSystemPasswordChar masks each typed character in the box.
				TextBox tb = new TextBox { Font = F(15f, false), BorderStyle = BorderStyle.FixedSingle, BackColor = TealSoft, UseSystemPasswordChar = true, Location = new Point(S(22), S(152)), Size = new Size(S(436), S(40)) };
				d.Controls.Add(tb);
				d.Controls.Add(new Label { Text = "이 PC에서 복사기로만 가요. 어디에도 적어 두지 않아요.", Font = F(9.5f, false), ForeColor = Sub, BackColor = Paper, AutoSize = true, Location = new Point(S(24), S(196)) });
				// 확인 wide so its caption fits; 취소 keeps the close controls' size.
				Button ok = Btn("확인", Orange, Color.White, 13f);
				ok.DialogResult = DialogResult.OK; ok.Location = new Point(S(22), S(234)); ok.Size = new Size(S(256), S(50));
				Button no = Btn("취소", Paper, Ink, 11f);
				no.FlatAppearance.BorderSize = 1; no.FlatAppearance.BorderColor = Line;
				no.DialogResult = DialogResult.Cancel; no.Location = new Point(S(288), S(234)); no.Size = new Size(S(170), S(50));
				d.Controls.Add(ok); d.Controls.Add(no);
				d.AcceptButton = ok; d.CancelButton = no;
				d.Shown += delegate { tb.Focus(); };
				// Unlike AskText, the password is not trimmed, so leading and trailing spaces are
				// kept. An empty box or Cancel returns null.
				return d.ShowDialog(owner) == DialogResult.OK && tb.Text != "" ? tb.Text : null;
			}
		}

		// Centred paper-styled message with a single OK.
		public static void Message(IWin32Window owner, string title, string text) {
			using (Form d = new Form { Text = "Email Tree", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
					MinimizeBox = false, MaximizeBox = false, BackColor = Paper, ClientSize = new Size(S(480), S(300)) }) {
				Panel head = new Panel { BackColor = Teal, Location = new Point(0, 0), Size = new Size(d.ClientSize.Width, S(58)) };
				head.Paint += delegate(object s, PaintEventArgs e) { using (Font hf = F(14f, true)) TextRenderer.DrawText(e.Graphics, title, hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
				d.Controls.Add(head);
				d.Controls.Add(new Label { Text = text, Font = F(11f, true), ForeColor = Ink, BackColor = Paper, Location = new Point(S(22), S(74)), Size = new Size(S(436), S(150)) });
				Button ok = Btn("확인", Orange, Color.White, 13f);
				// The single button spans the full content width, and Enter triggers it. The
				// dialog's result is ignored, so closing it in any way just returns.
				ok.DialogResult = DialogResult.OK; ok.Location = new Point(S(22), S(234)); ok.Size = new Size(S(436), S(48));
				d.Controls.Add(ok);
				d.AcceptButton = ok;
				d.ShowDialog(owner);
			}
		}
	}

	// Read-only view of the copier's values — a paper-styled dialog. Each row is a Panel.
	internal class ValuesForm : Form {
		public ValuesForm(string email, string pw) {
			Func<int, int> S = EUI.S;
			Text = "Email Tree"; BackColor = EUI.Paper;
			FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			// If the icon cannot be read from the executable, the form keeps its default icon.
			try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
			ClientSize = new Size(S(600), S(500));
			Panel head = new Panel { BackColor = EUI.Teal, Location = new Point(0, 0), Size = new Size(ClientSize.Width, S(58)) };
			head.Paint += delegate(object s, PaintEventArgs e) { using (Font hf = EUI.F(14f, true)) TextRenderer.DrawText(e.Graphics, "복사기에 넣을 값", hf, new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
			Controls.Add(head);
			Controls.Add(new Label { Text = "복사기 관리자 화면의 이메일(SMTP) 설정에 아래 값을 넣어 주세요.",
				Font = EUI.F(10.5f, true), ForeColor = EUI.Sub, BackColor = EUI.Paper, AutoSize = false,
				Location = new Point(S(22), S(68)), Size = new Size(S(560), S(24)) });
			// y is kept in unscaled units and S() is applied only when a control is placed. The
			// five rows start at 100, 160, 220, 280 and 340 and leave y at 400. The note below
			// them ends near 426, just above the close button at 436.
			int y = 100;
			y = Row("보내는 메일 서버 (SMTP)", Whois.SmtpHost, Whois.SmtpHost, y);
			y = Row("포트", Whois.SmtpPort.ToString(), Whois.SmtpPort.ToString(), y);
			// The security row passes no copy value, so it gets no copy button.
			y = Row("보안 연결", "STARTTLS  (TLS 시작)", null, y);
			y = Row("인증 아이디 · 보내는 사람 주소", email, email, y);
			// The row shows a fixed hint instead of the password, but its copy button copies the
			// real password. If pw is null, the row has no button.
			y = Row("인증 비밀번호", "넣으신 비밀번호 그대로", pw, y);

			Controls.Add(new Label { Text = "자동으로 넣어 주는 기능은 준비 중이에요. 그때까지는 이 값을 직접 넣어 주세요.",
				Font = EUI.F(9.5f, false), ForeColor = EUI.Sub, BackColor = EUI.Paper, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(S(22), S(y + 2)), Size = new Size(S(560), S(24)) });

			// Close button wide enough for its whole caption.
			Button ok = EUI.Btn("닫기", EUI.Orange, Color.White, 13f);
			ok.DialogResult = DialogResult.OK; ok.Location = new Point(S(22), S(436)); ok.Size = new Size(S(556), S(48));
			Controls.Add(ok);
			// Enter and Esc both close the dialog through this one button.
			AcceptButton = ok; CancelButton = ok;
		}

		// A value row: a Panel card with a caption, the value, and optionally a 복사 (copy) button.
		// The value sits larger (13pt) so the reader can read it and type it in at the copier; each row
		// is 54 tall at a 60 pitch.
		int Row(string label, string shown, string copy, int y) {
			Func<int, int> S = EUI.S;
			// Each row starts at 22 and is 556 wide, so it ends at 578 inside the 600-wide client
			// area. Child positions are relative to the row panel.
			Panel row = new Panel { BackColor = EUI.Card, Location = new Point(S(22), S(y)), Size = new Size(S(556), S(54)) };
			row.Controls.Add(new Label { Text = label, Font = EUI.F(9.5f, true), ForeColor = EUI.Sub, BackColor = EUI.Card, AutoSize = false, Location = new Point(S(12), S(4)), Size = new Size(S(420), S(20)) });
			row.Controls.Add(new Label { Text = shown, Font = EUI.F(13f, true), ForeColor = EUI.Ink, BackColor = EUI.Card, AutoSize = false, Location = new Point(S(12), S(24)), Size = new Size(S(430), S(28)) });
			if (copy != null) {
				Button b = EUI.Btn("복사", EUI.TealSoft, EUI.Teal, 10.5f);
				b.Location = new Point(S(456), S(9)); b.Size = new Size(S(88), S(36));
				// After a successful copy, the caption changes to "복사됨" and stays that way. If the
				// clipboard throws, for example on an empty string or when it is busy, the click
				// does nothing visible.
				b.Click += delegate { try { Clipboard.SetText(copy); b.Text = "복사됨"; } catch { } };
				row.Controls.Add(b);
			}
			Controls.Add(row);
			// Returns the next row's top in unscaled units, 60 below this one, which leaves a gap
			// of 6 under the 54-tall card.
			return y + 60;
		}
	}

	// Saved addresses (name + email), one per line — kept separate from the config.
	internal static class AddrStore {
		static string FilePath { get { return Path.Combine(Log.Dir, "addresses.txt"); } }
		public static List<string[]> Load() {
			List<string[]> v = new List<string[]>();
			// A missing or unreadable file gives an empty list.
			try { foreach (string l in File.ReadAllLines(FilePath, Encoding.UTF8)) {
				// A line is kept only if it splits into exactly two tab-separated fields and the
				// second passes LooksLikeEmail. For example, "name\tmail\textra" has three fields
				// and is dropped. Each kept entry is the split array itself.
				string[] p = l.Split('\t'); if (p.Length == 2 && Whois.LooksLikeEmail(p[1])) v.Add(p); } } catch { }
			return v;
		}
		public static void Save(List<string[]> v) {
			try { Directory.CreateDirectory(Log.Dir);
				// Tabs in the name are turned into spaces so every written line splits back into
				// exactly two fields on Load. The whole file is rewritten each time.
				File.WriteAllLines(FilePath, v.Select(x => x[0].Replace('\t', ' ') + "\t" + x[1]).ToArray(), Encoding.UTF8); }
			catch (Exception e) { Log.W("주소 저장 오류: " + e.Message); }
		}
	}
}
