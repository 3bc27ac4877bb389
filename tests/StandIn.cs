/*
 * Runs the module program from stubs/bin as a child process inside the clc-module network
 * namespace and drives it through its standard input and output. The constructor blocks until the
 * program prints 'ready', Control sends a line and waits for its 'ok' echo, and Dispose asks it to
 * quit. A background reader queues output lines, which are consumed only through Expect, so each
 * awaited line is taken once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CalibLightControl.Tests
{
    /// <summary>
    /// The module stand-in (stubs/bin/CalibLightModule.exe, built by stubs/run.sh), started in the
    /// clc-module network namespace that stubs/run.sh made; control lines go to its standard input.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Computed once, by walking up from the test binaries to the first directory that holds a
        /// stubs folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly Process process;
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();

        public StandIn(params string[] args)
        {
            string exe = Path.Combine(Root, "stubs", "bin", "CalibLightModule.exe");
            // Every argument goes through Quote, so network specs containing spaces, '#' or quotes
            // are each passed as one quoted word.
            var psi = new ProcessStartInfo("ip", "netns exec clc-module mono " + Quote(exe) + " " + string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            process = Process.Start(psi);
            // The handler is attached before BeginOutputReadLine so that no line is missed. The
            // null Data that marks end of stream is not queued.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor returns only after the ready line, or throws TimeoutException after
            // 20 s.
            Expect("ready");
        }

        /// <summary>The stand-in's next output line starting with prefix; earlier lines are skipped.</summary>
        public string Expect(string prefix, int timeoutMs = 20000)
        {
            // One deadline covers all skipped lines: the remaining wait shrinks on each pass and
            // is clamped at 0, so TryTake returns at once when the time is spent. Non-matching
            // lines are discarded for good.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            string line;
            while (output.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (line.StartsWith(prefix)) return line;
            throw new TimeoutException("stand-in did not print " + prefix);
        }

        public void Control(string command)
        {
            process.StandardInput.WriteLine(command);
            // The program echoes 'ok' plus the command once it has acted, so callers continue only
            // after the change has taken effect.
            Expect("ok " + command);
        }

        public void Dispose()
        {
            // Writing can throw IOException if the process has already exited. A process still
            // running 5 s after 'quit' is killed.
            try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill();
        }

        /// <summary>
        /// Wraps the text in single quotes and turns each embedded quote into the POSIX shell form
        /// '\''.
        /// </summary>
        private static string Quote(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }

        private static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }
}
