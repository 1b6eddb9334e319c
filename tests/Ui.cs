using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syderio.Mail.Tests
{
    // One UI thread with a message loop, as the program has; the tests drive the forms through it
    // and answer their dialogs the way a person would.
    internal static class Ui
    {
        static Control host;

        static Ui()
        {
            // The thread must not touch this class's statics while this constructor waits for it.
            var ready = new ManualResetEvent(false);
            Control made = null;
            var t = new Thread(() => { made = new Control(); made.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            host = made;
        }

        public static T Do<T>(Func<T> f) { return (T)host.Invoke(f); }
        public static void Do(Action a) { host.Invoke(a); }
        // For what opens a modal dialog: the call returns at once and the dialog runs on the UI thread.
        public static void Post(Action a) { host.BeginInvoke(a); }

        public static bool Until(Func<bool> cond, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end) { if (Do(cond)) return true; Thread.Sleep(100); }
            return false;
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var d in All(k)) yield return d; }
        }
        public static Control Find(Control c, string text) { return All(c).FirstOrDefault(k => k.Text == text); }

        // The open form, other than skip, that shows a control whose text contains part.
        public static Form Window(string part, Form skip = null, int seconds = 20)
        {
            Form found = null;
            Assert.True(Until(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != skip && f.Visible
                && All(f).Any(k => (k.Text ?? "").Contains(part)))) != null, seconds), "no window shows \"" + part + "\"");
            return found;
        }

        // A private field of the program's form, as the test reads or fills it.
        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
        }

        // Waits until some control of f shows text containing part; returns that text.
        public static string Shows(Form f, string part, int seconds = 20)
        {
            string t = null;
            Assert.True(Until(() => (t = All(f).Select(k => k.Text ?? "").FirstOrDefault(x => x.Contains(part))) != null, seconds),
                "the window does not show \"" + part + "\"");
            return t;
        }

        // Types into the dialog's text box and presses 확인.
        public static void Answer(Form d, string text)
        {
            Do(() => All(d).OfType<TextBox>().First().Text = text);
            Click(d, "확인");
        }

        // Opens the main window and waits until its own copier search has listed the LAN.
        public static EmailForm OpenMain()
        {
            var f = Do(() => { var x = new EmailForm(); x.Show(); return x; });
            Shows(f, "대 찾았어요", 30);
            return f;
        }

        // Runs body on a fresh main window, then disposes the window.
        public static void WithMain(Action<EmailForm> body)
        {
            var f = OpenMain();
            try { body(f); }
            finally { Do(() => f.Dispose()); }
        }

        // Clicks the button with this caption in form f (posted, since it may open a dialog).
        public static void Click(Form f, string caption)
        {
            var b = Do(() => Find(f, caption) as Button);
            Assert.NotNull(b);
            Post(() => b.PerformClick());
        }
    }
}
