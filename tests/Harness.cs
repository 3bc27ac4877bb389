using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// ApplicationData points at a temporary folder, never at the real settings.
    /// </summary>
    internal static class Ui
    {
        private static SynchronizationContext context;
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "caliblight-tests-" + Guid.NewGuid().ToString("N"));

        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            // The thread must not touch this class's statics while this constructor runs.
            var ready = new ManualResetEventSlim();
            SynchronizationContext created = null;
            var t = new Thread(() =>
            {
                created = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(created);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            context = created;
        }

        public static string SettingsFile { get { return Path.Combine(Config, "CalibLightControl", "settings.ini"); } }

        public static void WriteSettings(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllLines(SettingsFile, lines);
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

        public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
                await Task.Delay(50);
            }
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Clicks later, from the message loop, so a modal box it opens does not block the test.</summary>
        public static void Click(Control c)
        {
            c.BeginInvoke(new Action(() => ((IButtonControl)c).PerformClick()));
        }

        /// <summary>The open message box's text, after answering it with the given result.</summary>
        public static async Task<string> Answer(DialogResult result = DialogResult.OK, int timeoutMs = 15000)
        {
            Form box = null;
            await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null, timeoutMs);
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.DialogResult = result;
            await Until(() => !box.Visible);
            return text;
        }

        public static MainForm NewMainForm()
        {
            var f = new MainForm();
            f.Show();
            return f;
        }

        public static string Console(MainForm f) { return Find<RichTextBox>(f, "rtbConsole").Text; }
    }
}
