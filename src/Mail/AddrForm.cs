/*
 * A modal dialog for editing a list of name and email pairs, one row per pair, each row holding a
 * name box, an email box and a remove button. The constructor lays out the controls and fills the
 * rows from the given list. Save reads the rows top to bottom, skips blank rows, checks each
 * address and rejects duplicates. On success it stores the pairs in Result and closes with OK.
 * Cancel closes without touching Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Syderio.Mail
{
    // 내 주소 목록을 엽니다. 이름은 복사기 화면에 보이고, 이메일 주소는 보내는 데 쓰여요.
    internal class AddrForm : Form
    {
        public const int Max = 30;
        private readonly FlowLayoutPanel rows = new FlowLayoutPanel();
        private readonly Label msg = new Label();
        /// <summary>
        /// Each entry is {name, email}. It stays the empty list it starts as unless Save finishes
        /// without an error.
        /// </summary>
        public List<string[]> Result = new List<string[]>();

        public AddrForm(List<string[]> cur)
        {
            // Every coordinate and size below goes through S, so the whole layout scales together.
            Func<int, int> S = EUI.S;
            Text = "Email Tree";
            BackColor = EUI.Paper;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // If icon extraction fails, the error is swallowed so the dialog still opens with the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            ClientSize = new Size(S(620), S(540));

            // The header takes its width from ClientSize, so it must be created after ClientSize
            // is set.
            var head = new Panel { BackColor = EUI.Teal, Location = new Point(0, 0), Size = new Size(ClientSize.Width, S(58)) };
            head.Paint += (s, e) => { using (var hf = EUI.F(14f, true)) TextRenderer.DrawText(e.Graphics, "받는 사람 주소", hf,
                new Rectangle(S(20), 0, head.Width - S(28), head.Height), Color.White, TextFormatFlags.VerticalCenter); };
            Controls.Add(head);

            Controls.Add(new Label { Text = "복사기에서 스캔을 보낼 때 고를 이메일 주소예요. 이름은 복사기 화면에 보여요.",
                Font = EUI.F(10f, true), ForeColor = EUI.Sub, BackColor = EUI.Paper, AutoSize = false,
                Location = new Point(S(22), S(66)), Size = new Size(S(580), S(24)) });
            Controls.Add(new Label { Text = "이름", Font = EUI.F(10f, true), ForeColor = EUI.Sub, BackColor = EUI.Paper,
                AutoSize = true, Location = new Point(S(26), S(96)) });
            Controls.Add(new Label { Text = "이메일 주소", Font = EUI.F(10f, true), ForeColor = EUI.Sub, BackColor = EUI.Paper,
                AutoSize = true, Location = new Point(S(200), S(96)) });

            rows.Location = new Point(S(22), S(120));
            rows.Size = new Size(S(580), S(290));
            rows.AutoScroll = true;
            rows.FlowDirection = FlowDirection.TopDown;
            rows.WrapContents = false;
            rows.BackColor = EUI.Paper;
            Controls.Add(rows);
            // Each entry of cur is read as name at index 0 and email at index 1.
            foreach (var a in cur) AddRow(a[0], a[1]);
            while (rows.Controls.Count < 2) AddRow("", "");

            var add = EUI.Btn("+ 줄 더하기", EUI.Paper, EUI.Teal, 10.5f);
            add.FlatAppearance.BorderSize = 1;
            add.FlatAppearance.BorderColor = EUI.Line;
            add.Location = new Point(S(22), S(418));
            add.Size = new Size(S(150), S(38));
            add.Click += delegate
            {
                // The count includes blank rows, so 30 rows of any kind block further adds.
                if (rows.Controls.Count >= Max) { Say("주소는 " + Max + "개까지 넣을 수 있어요."); return; }
                var p = AddRow("", "");
                rows.ScrollControlIntoView(p);
                // Controls[0] is the name box, by the add order in AddRow.
                p.Controls[0].Focus();
            };
            Controls.Add(add);

            msg.Font = EUI.F(10f, true); msg.ForeColor = EUI.Orange; msg.BackColor = EUI.Paper;
            msg.AutoSize = false; msg.Location = new Point(S(184), S(420)); msg.Size = new Size(S(418), S(36));
            msg.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(msg);

            var save = EUI.Btn("저장", EUI.Orange, Color.White, 13f);
            save.Location = new Point(S(22), S(474)); save.Size = new Size(S(400), S(48));
            save.Click += delegate { Save(); };
            Controls.Add(save);
            var cancel = EUI.Btn("취소", EUI.Paper, EUI.Ink, 11f);
            cancel.FlatAppearance.BorderSize = 1; cancel.FlatAppearance.BorderColor = EUI.Line;
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(S(432), S(474)); cancel.Size = new Size(S(170), S(48));
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private void Say(string t) { msg.Text = t; }

        private Panel AddRow(string name, string mail)
        {
            Func<int, int> S = EUI.S;
            var p = new Panel { Size = new Size(S(552), S(44)), Margin = new Padding(0, 0, 0, S(4)), BackColor = EUI.Paper };
            var en = new TextBox { Text = name, Font = EUI.F(12.5f), BorderStyle = BorderStyle.FixedSingle,
                BackColor = EUI.Card, Location = new Point(S(2), S(4)), Size = new Size(S(166), S(34)), MaxLength = 24 };
            var em = new TextBox { Text = mail, Font = EUI.F(12.5f), BorderStyle = BorderStyle.FixedSingle,
                BackColor = EUI.Card, Location = new Point(S(176), S(4)), Size = new Size(S(296), S(34)), MaxLength = 100 };
            var del = EUI.Btn("빼기", EUI.TealSoft, EUI.Teal, 9.5f);
            del.Location = new Point(S(480), S(4)); del.Size = new Size(S(68), S(34));
            // Removing the last row puts a blank one back, so there is always at least one row to
            // type into.
            del.Click += delegate { rows.Controls.Remove(p); p.Dispose(); if (rows.Controls.Count == 0) AddRow("", ""); };
            // This add order fixes index 0 as the name and index 1 as the email, which Save and
            // the add button rely on.
            p.Controls.Add(en); p.Controls.Add(em); p.Controls.Add(del);
            rows.Controls.Add(p);
            return p;
        }

        private void Save()
        {
            var pairs = new List<string[]>();
            foreach (Control p in rows.Controls)
            {
                string n = p.Controls[0].Text.Trim(), m = p.Controls[1].Text.Trim();
                // A row counts as blank only when both trimmed boxes are empty.
                if (n == "" && m == "") continue;                 // 비어 있는 줄은 무시
                if (!Whois.LooksLikeEmail(m))
                {
                    // A row with a name but no email fails here, and the message names that row.
                    Say("이메일 주소를 바르게 적어 주세요: " + (m == "" ? "(" + n + " 줄이 비어 있어요)" : m));
                    p.Controls[1].Focus();
                    return;
                }
                // Addresses are compared case-insensitively against rows already accepted. The
                // first failure focuses the bad row and returns, so nothing is saved.
                if (pairs.Any(a => string.Equals(a[1], m, StringComparison.OrdinalIgnoreCase)))
                {
                    Say("같은 주소가 두 번 들어 있어요: " + m);
                    p.Controls[1].Focus();
                    return;
                }
                if (n == "") n = m.Substring(0, m.IndexOf('@'));
                pairs.Add(new[] { n, m });
            }
            // Result is replaced only after every row has passed.
            Result = pairs;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
