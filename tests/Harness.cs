using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalibLightControl.Tests
{
    /// <summary>
    /// One UI thread with a message loop for the whole run; tests post async bodies to it, so a
    /// modal dialog or message box opened by the program keeps pumping the test's continuations.
    /// ApplicationData points at a test folder in the build output, never at the real settings.
    /// </summary>
    internal static class Ui
    {
        private static SynchronizationContext context;
        public static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-config");

        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Config, "data"));
            if (Directory.Exists(Config)) Directory.Delete(Config, true);
            CalibLightTcp.DefaultHost = DefaultHost;
            // The thread must not touch this class's statics while this constructor runs.
            var ready = new ManualResetEventSlim();
            SynchronizationContext created = null;
            Exception failed = null;
            var t = new Thread(() =>
            {
                try
                {
                    created = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(created);
                }
                catch (Exception e) { failed = e; }
                ready.Set();
                if (failed == null) Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!ready.Wait(60000) || failed != null) throw new InvalidOperationException("no UI thread (display?)", failed);
            context = created;
        }

        public static string SettingsFile { get { return Path.Combine(Config, "CalibLightControl", "settings.ini"); } }

        /// <summary>The module stand-in's access-point address, never the fixed one the code names.</summary>
        public const string DefaultHost = "10.77.0.15";

        public static void WriteSettings(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllLines(SettingsFile, new[] { "DefaultHost=" + DefaultHost }.Concat(lines));
            File.Delete(Path.Combine(Path.GetDirectoryName(SettingsFile), "wifi.dat"));
        }

        /// <summary>The shortcut menu on screen, if any.</summary>
        public static ContextMenuStrip OpenMenu()
        {
            var strips = (System.Collections.IEnumerable)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return strips.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().FirstOrDefault(m => m.Visible);
        }

        /// <summary>Runs body on the UI thread; fails after the given time.</summary>
        public static void Run(Func<Task> body, int timeoutSeconds = 120)
        {
            var done = new TaskCompletionSource<bool>();
            context.Post(async _ =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            if (!done.Task.Wait(timeoutSeconds * 1000)) throw new TimeoutException("UI test did not finish");
        }

        public static async Task Until(Func<bool> condition, int timeoutMs = 15000, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("not met: " + Path.GetFileName(file) + ":" + line);
                await Task.Delay(50);
            }
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Clicks later, from the message loop, so a modal box it opens does not block the test. The
        /// control's tab is brought to the front first, as a user does.
        /// </summary>
        public static void Click(Control root, string name)
        {
            Control c = Find<Control>(root, name);
            for (Control p = c.Parent; p != null; p = p.Parent)
                if (p is TabPage) ((TabControl)p.Parent).SelectedTab = (TabPage)p;
            Click(c);
        }

        public static void Click(Control c)
        {
            c.BeginInvoke(new Action(() => ((IButtonControl)c).PerformClick()));
        }

        /// <summary>Clicks the main window's button that opens a dialog of type T, and waits for it.</summary>
        public static async Task<Form> Open<T>(MainForm f, string button) where T : Form
        {
            Click(f, button);
            Form d = null;
            await Until(() => (d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x is T && x.Visible)) != null);
            return d;
        }

        public static async Task Close(Form dialog)
        {
            Click(Field<Button>(dialog, "btnClose"));
            await Until(() => !dialog.Visible);
        }

        /// <summary>
        /// Calls a private method of the program, as its event or caller would: on an instance, or on
        /// a type for a static one. Overloads are told apart by their number of parameters.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length)
                .Invoke(target is Type ? null : target, args);
        }

        /// <summary>The open message box's text, after answering it with the given result.</summary>
        public static async Task<string> Answer(DialogResult result = DialogResult.OK, int timeoutMs = 15000, [CallerLineNumber] int line = 0)
        {
            Form box = null;
            await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null, timeoutMs, "box", line);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            await Task.Delay(100);
            box.DialogResult = result;
            await Until(() => !box.Visible, 5000, "box closed", line);
            return text;
        }

        /// <summary>The main window as Program creates it, closed (and its link with it) at the end.</summary>
        public static void WithMainForm(Func<MainForm, Task> body, int timeoutSeconds = 120)
        {
            Run(async () =>
            {
                var f = new MainForm();
                f.Show();
                try { await body(f); }
                finally
                {
                    // a dialog or box left open by a failed test would hold the next ones
                    foreach (Form other in Application.OpenForms.Cast<Form>().Where(o => o != f).ToList()) other.Close();
                    f.Close();
                }
            }, timeoutSeconds);
        }

        /// <summary>Connects with the link saved in settings.ini and waits for the state read.</summary>
        public static async Task Connect(MainForm f)
        {
            int before = Count(Console(f), "< :CFIL;");
            Click(f, "btnConnect");
            await Until(() => Count(Console(f), "< :CFIL;") > before);
        }

        public static int Count(string text, string part)
        {
            int n = 0;
            for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + 1)) n++;
            return n;
        }

        public static string Console(MainForm f) { return Find<RichTextBox>(f, "rtbConsole").Text; }
    }
}
