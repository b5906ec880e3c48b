using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

// The forms share static settings (Cfg, L, Theme), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvavex.Tests
{
    /// <summary>MainForm as the program builds it; keys go through its own ProcessCmdKey.</summary>
    class TestForm : MainForm
    {
        public TestForm(string path) : base(path) { }

        public bool Press(Keys k) { Message m = new Message(); return ProcessCmdKey(ref m, k); }

        public T Find<T>() where T : Control
        {
            foreach (Control c in Controls) if (c is T) return (T)c;
            return null;
        }

        /// <summary>A key as the keyboard gives it: the form's own keys first, then the editor's.</summary>
        public void Type(Keys k) { if (!Press(k)) H.Key(Ed, k); }

        /// <summary>Characters typed into the editor.</summary>
        public void Chars(string s)
        {
            foreach (char c in s)
                typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Ed, new object[] { new KeyPressEventArgs(c) });
        }

        public EditorControl Ed { get { return Find<EditorControl>(); } }
        public string[] Lines { get { return Ed.Buf.Lines.ToArray(); } }

        /// <summary>Puts the caret right after the first occurrence of text on the line holding it.</summary>
        public void CaretAfter(string text)
        {
            int ln = Ed.Buf.Lines.FindIndex(s => s.Contains(text));
            Ed.MoveTo(new Pos(ln, Ed.Buf.Lines[ln].IndexOf(text) + text.Length), false);
        }
    }

    static class H
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "vega-tests");

        public const string Config =
            "hostname sw-core1\n!\nvlan 10\n name USERS\n!\nvlan 20\n name VOICE\n!\n" +
            "interface GigabitEthernet1/0/1\n switchport trunk allowed vlan 10,20,99\n channel-group 1 mode active\n!\n" +
            "interface GigabitEthernet1/0/2\n description pc-101 0050.56a1.2b3c\n switchport access vlan 10\n ip access-group USER-IN in\n!\n" +
            "interface Port-channel1\n switchport trunk allowed vlan 10,20,99\n!\n" +
            "interface Vlan10\n ip address 192.168.10.1 255.255.255.0\n ip access-group USER-IN in\n!\n" +
            "interface Vlan99\n ip address 10.99.0.2 255.255.255.0\n!\n" +
            "ip access-list extended USER-IN\n permit ip 192.168.10.0 0.0.0.255 any\n!\n" +
            "access-list 10 permit 10.99.0.0 0.0.0.255\nline vty 0 4\n access-class 10 in\n!\nend\n";

        /// <summary>A path in the test folder; the file is removed first.</summary>
        public static string TestPath(string name)
        {
            Directory.CreateDirectory(Dir);
            string p = Path.Combine(Dir, name);
            if (File.Exists(p)) File.Delete(p);
            return p;
        }

        /// <summary>
        /// Settings as on a first start in English, then the form shown on a file holding bytes,
        /// with the editor focused as after the program's start.
        /// </summary>
        public static TestForm Open(byte[] bytes, string name)
        {
            File.WriteAllText(Cfg.IniPath, "[General]\r\nLanguage=en\r\n");
            Cfg.Load();
            string p = TestPath(name);
            File.WriteAllBytes(p, bytes);
            var f = new TestForm(p);
            f.Show();
            f.Ed.Focus();
            Application.DoEvents();
            return f;
        }

        public static TestForm Open(string text, string name = "t.cfg") { return Open(System.Text.Encoding.UTF8.GetBytes(text), name); }

        /// <summary>
        /// Answers the next modal dialog: a timer started before the key finds the newest open form
        /// other than main and hands it to act on the dialog's own message loop.
        /// </summary>
        public static void Answer(Form main, Action<Form> act)
        {
            var t = new Timer { Interval = 150 };
            t.Tick += delegate
            {
                Form dlg = null;
                foreach (Form f in Application.OpenForms) if (f != main && f.Visible && f.Modal) dlg = f;
                if (dlg == null) return;
                t.Stop(); t.Dispose();
                act(dlg);
            };
            t.Start();
        }

        /// <summary>Clicks the dialog button with that text.</summary>
        public static void Click(Form dlg, string text)
        {
            foreach (Control c in dlg.Controls)
                if (c is Button && c.Text == text) { ((Button)c).PerformClick(); return; }
            throw new InvalidOperationException("no button " + text);
        }

        /// <summary>The context menu the last command opened (Mono keeps every tool strip in a private list).</summary>
        public static ContextMenuStrip Menu()
        {
            var all = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ContextMenuStrip m = null;
            foreach (WeakReference w in all)
                if (w.Target is ContextMenuStrip && ((ContextMenuStrip)w.Target).Visible) m = (ContextMenuStrip)w.Target;
            return m;
        }

        /// <summary>Clicks the last item of the open menu whose text holds text.</summary>
        public static void Choose(string text)
        {
            ToolStripItem it = null;
            foreach (ToolStripItem i in Menu().Items) if (i.Text.Contains(text)) it = i;
            it.PerformClick();
        }

        public static object Field(object o, string name)
        {
            for (Type t = o.GetType(); ; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(o);
            }
        }

        /// <summary>Raises a key on a control, as the keyboard would after the form's own keys.</summary>
        public static void Key(Control c, Keys k)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(k) });
        }
    }
}
