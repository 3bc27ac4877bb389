/*
 * Finds and talks to a CalibLight device over a serial port or over TCP, and finds modules and
 * Alpaca servers on the local network. Both link classes turn a loose command into a frame with
 * Normalize, send it, and return one matching answer line, or null on timeout. The serial link has
 * a reader thread that splits incoming bytes into lines and queues them, and Query takes its
 * answer from that queue. The TCP link opens a new connection for each exchange and drops the link
 * after repeated failed queries. The static helpers decode fields of ":KEY;a;b;#" frames and parse
 * discovery replies.
 */
using System;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;

namespace CalibLightControl
{
    /// <summary>
    /// Outcome of one background job: the returned value, or the exception that ended it.
    /// </summary>
    internal sealed class BackgroundResult<T>
    {
        public T Value;
        public Exception Error;
        /// <summary>
        /// True only when the job finished without throwing; Value stays at default(T) otherwise.
        /// </summary>
        public bool Ok { get { return Error == null; } }
    }

    /// <summary>
    /// Runs work on the thread pool and puts any exception into the result, so callers check Ok
    /// instead of catching on await.
    /// </summary>
    internal static class Background
    {
        /// <summary>
        /// Exceptions thrown by work are caught inside the task and stored in Error, so the
        /// returned task itself completes normally.
        /// </summary>
        public static System.Threading.Tasks.Task<BackgroundResult<T>> Run<T>(Func<T> work)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                var r = new BackgroundResult<T>();
                try { r.Value = work(); }
                catch (Exception ex) { r.Error = ex; }
                return r;
            });
        }

        public static System.Threading.Tasks.Task<BackgroundResult<bool>> Run(Action work)
        {
            // The action form wraps the action so it returns true and reuses the generic path; a
            // true Value just means it did not throw.
            return Run(() => { work(); return true; });
        }
    }

    /// <summary>
    /// A serial port name paired with the friendly device name from Windows, if one was found.
    /// </summary>
    public sealed class PortInfo
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool IsArduino { get; private set; }

        public PortInfo(string name, string description)
        {
            Name = name;
            // A null description becomes empty, so the upper-casing below and ToString never see
            // null.
            Description = description ?? "";
            var d = Description.ToUpperInvariant();
            // The test is a case-insensitive substring match on the description, including the "
            // [Arduino]" tag that ListAvailablePorts adds for vendor 2341.
            IsArduino = d.Contains("ARDUINO") || d.Contains("VID_2341") || d.Contains("NANO 33");
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Description)) return Name;
            // Removes the repeated port name, e.g. name "COM3" with description "USB Serial Device
            // (COM3)" gives "COM3 - USB Serial Device".
            string d = Description.Replace("(" + Name + ")", "").Trim();
            return Name + " - " + d;
        }
    }

    public sealed class CalibLightSerial : ICalibLink, IDisposable
    {
        /// <summary>
        /// Connect does not apply this on its own; callers pass it in as baudRate.
        /// </summary>
        public const int DefaultBaudRate = 115200;

        private SerialPort port;
        /// <summary>
        /// Bytes of the line being built; shared by the reader thread and Disconnect, so both lock
        /// on it.
        /// </summary>
        private readonly List<byte> rxBuffer = new List<byte>();
        /// <summary>
        /// Complete lines from the reader thread, waiting for Query to take them.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private Thread reader;
        /// <summary>
        /// Set before the port is closed, so the reader loop exits and does not report its own
        /// close as a lost connection.
        /// </summary>
        private volatile bool stopReader;
        /// <summary>
        /// Held for a whole send-and-wait in Query, so two callers cannot take each other's
        /// answers.
        /// </summary>
        private readonly object ioLock = new object();

        public event Action<string> LineReceived;
        public event Action<string> CommandSent;
        public event Action<string> ConnectionLost;

        public bool IsConnected { get { return port != null && port.IsOpen; } }
        public string PortName { get; private set; }
        public string Name { get { return PortName; } }
        public bool IsWifi { get { return false; } }
        public int BaudRate { get; private set; }

        public static List<PortInfo> ListAvailablePorts()
        {
            // Duplicate names are removed without regard to case before they are matched to
            // descriptions.
            var names = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var descr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Asks WMI for every plug-and-play device whose display name holds "(COM", which
                // is how Windows labels serial ports.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = Convert.ToString(obj["Name"]);
                        string pnp = Convert.ToString(obj["PNPDeviceID"]);
                        // The last "(COM" is used, so a device name that holds brackets of its own
                        // still gives the port id at its end.
                        int open = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                        if (open < 0) continue;
                        int close = name.IndexOf(')', open);
                        if (close < 0) continue;
                        // Takes the text inside the brackets, e.g. "USB Serial Device (COM7)"
                        // yields "COM7", which is the key used below.
                        string id = name.Substring(open + 1, close - open - 1);
                        // Devices with USB vendor id 2341 whose name lacks "Arduino" get a tag, so
                        // PortInfo still marks them as Arduino.
                        if (pnp != null && pnp.ToUpperInvariant().Contains("VID_2341") &&
                            !name.ToUpperInvariant().Contains("ARDUINO"))
                            name = name + " [Arduino]";
                        descr[id] = name;
                    }
                }
            }
            catch { }

            // Sorted by port number, so COM10 comes after COM9 and not after COM1 as a plain text
            // sort would put it.
            return names
                .OrderBy(n => PortNumber(n))
                .Select(n => new PortInfo(n, descr.ContainsKey(n) ? descr[n] : ""))
                .ToList();
        }

        /// <summary>
        /// Sort key: all digits in the name joined together, e.g. "COM12" gives 12; a name with no
        /// digits, or too many for an int, gives 9999 and goes last.
        /// </summary>
        private static int PortNumber(string name)
        {
            int n;
            string digits = new string(name.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out n) ? n : 9999;
        }

        /// <summary>
        /// Any earlier connection is closed first, so a second Connect replaces the first one.
        /// </summary>
        public void Connect(string portName, int baudRate)
        {
            Disconnect();
            var p = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                ReadTimeout = 500,
                WriteTimeout = 1000,
                NewLine = "\n",
                Encoding = Encoding.UTF8
            };
            // Open throws if the port is missing or busy; in that case no state has changed yet,
            // and the object stays disconnected.
            p.Open();
            port = p;
            PortName = portName;
            BaudRate = baudRate;
            stopReader = false;
            // The reader gets this port object, not the field, so it keeps reading its own port
            // even after the field is cleared or replaced.
            reader = new Thread(() => ReadLoop(p)) { IsBackground = true, Name = "CalibLight serial reader" };
            reader.Start();
            // give the device 500 ms to settle, then drop anything that came out of it
            Thread.Sleep(500);
            Drain();
        }

        /// <summary>
        /// Safe to call when not connected and more than once; the second call finds a null port
        /// and returns early.
        /// </summary>
        public void Disconnect()
        {
            SerialPort p = port;
            // The field is cleared first, so IsConnected reports false at once and Query refuses
            // new exchanges.
            port = null;
            stopReader = true;
            if (p == null) return;
            try { if (p.IsOpen) p.Close(); } catch { }
            try { p.Dispose(); } catch { }
            // wait for the reader thread, otherwise it can read into a closed port
            Thread r = reader;
            reader = null;
            // The join is skipped on the reader thread itself, e.g. when a ConnectionLost handler
            // calls Disconnect, since a thread cannot wait for itself; otherwise it waits at most
            // one second.
            if (r != null && r != Thread.CurrentThread) r.Join(1000);
            // A half-received line from this session must not become the start of the first line
            // of the next one.
            lock (rxBuffer) rxBuffer.Clear();
            Drain();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Runs on the background thread until stopReader is set or a read fails; the 500 ms
        /// ReadTimeout makes Read return often enough to check the flag.
        /// </summary>
        private void ReadLoop(SerialPort p)
        {
            byte[] buf = new byte[512];
            while (!stopReader)
            {
                int n;
                try { n = p.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch (Exception ex)
                {
                    // A read error after stopReader was set comes from Disconnect closing the
                    // port, so no ConnectionLost is raised for it.
                    if (stopReader) return; // we closed the port ourselves
                    var lost = ConnectionLost;
                    if (lost != null) lost(ex.Message);
                    return;
                }
                // Each chunk is split at '\n'; the text before it is decoded, trimmed and queued,
                // and blank lines are dropped.
                if (n <= 0) continue;

                var emitted = new List<string>();
                lock (rxBuffer)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] == (byte)'\n')
                        {
                            // The line is decoded only once all its bytes are in, so a multi-byte
                            // UTF-8 character split across two reads still decodes correctly.
                            string s = Encoding.UTF8.GetString(rxBuffer.ToArray())
                                .Trim(new[] { '\r', '\n', ' ', '\0' });
                            rxBuffer.Clear();
                            if (s.Length > 0) emitted.Add(s);
                        }
                        else if (rxBuffer.Count < 4096)
                        {
                            rxBuffer.Add(buf[i]);
                        }
                    }
                }
                // The queue is filled and LineReceived raised outside the buffer lock, so a slow
                // handler does not hold up Disconnect clearing the buffer; handlers run on the
                // reader thread.
                foreach (string line in emitted)
                {
                    lines.Add(line);
                    var ev = LineReceived;
                    if (ev != null) ev(line);
                }
            }
        }

        /// <summary>
        /// Throws away all queued lines without blocking.
        /// </summary>
        private void Drain()
        {
            string s;
            while (lines.TryTake(out s)) { }
        }

        // ------------------------------------------------------------------
        // command helpers

        public static string Normalize(string command)
        {
            // Builds the canonical frame: a leading ':', a ";#" end, and an upper-case code; null
            // or blank input gives "".
            string c = (command ?? "").Trim();
            if (c.Length == 0) return c;
            if (!c.StartsWith(":")) c = ":" + c;
            // Examples: "cgmo" gives ":CGMO;#", "CSMO;3" gives ":CSMO;3;#", and ":csmo;3#" gives
            // ":CSMO;3;#"; extra ';' before the end collapse into one.
            if (!c.EndsWith("#"))
                c = c.TrimEnd(';') + ";#";
            else if (!c.EndsWith(";#"))
                c = c.Substring(0, c.Length - 1).TrimEnd(';') + ";#";
            // the command code is sent uppercased
            int sep = c.IndexOf(';');
            if (sep < 0) sep = c.Length;
            // Only the text between ':' and the first ';' is upper-cased; parameters are left as
            // typed.
            return ":" + c.Substring(1, sep - 1).ToUpperInvariant() + c.Substring(sep);
        }

        /// <summary>The 4-letter code of a command, without the leading ':'.</summary>
        public static string CodeOf(string command)
        {
            // Example: "csmo;3" normalises to ":CSMO;3;#", and the text between ':' and the first
            // ';' is "CSMO".
            string c = Normalize(command);
            int sep = c.IndexOf(';');
            return sep > 1 ? c.Substring(1, sep - 1) : c.TrimStart(':');
        }

        /// <summary>The answer prefix a command is expected to produce.</summary>
        public static string ExpectedPrefix(string code)
        {
            // Every code that starts with FIL, and CFIL too, is answered with a CFIL frame.
            if (code.StartsWith("FIL") || code == "CFIL") return ":CFIL;";
            switch (code)
            {
                // Getter codes are answered with a matching reply key; the CS setter codes get an
                // IMES message frame back instead.
                case "CGMO": return ":CRMO;";
                case "CGAO": return ":CRAO;";
                case "CGAF": return ":CRAF;";
                case "CSPO": return ":CSPO;";
                case "CTEM": return ":CTEM;";
                case "IVE3": return ":WVE3;";
                case "IDE3": return ":WDE3;";
                case "CGWI": return ":CRWI;";
                case "CSLV": return ":CSLV;";
                case "CSMO": case "CSAO": case "CSAF": case "CSWI": return ":IMES;";
                case "WGST": return ":WGST;";
                case "WSCN": return ":WSCN;";
                case "WSET": return ":WSET;";
                case "WCLR": return ":WCLR;";
                case "WSIP": return ":WSIP;";
            }
            // Null means no prefix is known, and Query then takes the first frame that starts with
            // ':'.
            return null;
        }

        /// <summary>
        /// Serial waits in milliseconds: CSPO and FIL commands get 4 s, a WSCN scan 15 s, and all
        /// others 2 s.
        /// </summary>
        public static int TimeoutFor(string code)
        {
            if (code == "CSPO") return 4000;
            if (code == "WSCN") return 15000;
            if (code.StartsWith("FIL")) return 4000;
            return 2000;
        }

        /// <summary>
        /// Send one command and wait for its answer. With silent = true the traffic is
        /// not logged.
        /// </summary>
        public string Query(string command, int timeoutMs = 0, bool silent = false)
        {
            // Unlike the TCP link, the serial link does not raise LineReceived here; the reader
            // thread raises it for every line, whatever the silent flag says.
            string cmd = Normalize(command);
            // A normalised frame shorter than six characters, e.g. ":AB;#", cannot carry a command
            // code and is rejected before anything is sent.
            if (cmd.Length < 6) throw new ArgumentException(Lang.T("E_TooShort", cmd));
            string code = CodeOf(cmd);
            string expect = ExpectedPrefix(code);
            // A timeout of zero or less picks the value for the command code from TimeoutFor.
            if (timeoutMs <= 0) timeoutMs = TimeoutFor(code);

            // serialise whole exchanges (and discard leftovers from an earlier attempt)
            lock (ioLock)
            {
                SerialPort p = port;
                if (p == null || !p.IsOpen) throw new InvalidOperationException(Lang.T("E_SerialNotConnected"));
                // Drained inside the lock, so a line queued before this command was written cannot
                // be taken as its answer.
                Drain();

                var sent = CommandSent;
                if (sent != null && !silent) sent(cmd);
                byte[] data = Encoding.UTF8.GetBytes(cmd + "\n");
                p.Write(data, 0, data.Length);

                // The deadline is fixed once, so skipped lines use up the same time budget instead
                // of restarting it.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    // A timeout gives null, not an exception; callers have to check for it.
                    if (remaining <= 0) return null;
                    string line;
                    // Blocks on the queue for at most the time left, so the wait ends as soon as a
                    // line arrives.
                    if (!lines.TryTake(out line, remaining)) return null;
                    if (!line.StartsWith(":")) continue; // stray log line, ignore
                    if (expect == null) return line;
                    if (line.StartsWith(expect, StringComparison.OrdinalIgnoreCase)) return line;
                    // an error frame is accepted as the answer too
                    if (line.StartsWith(":IMES;", StringComparison.OrdinalIgnoreCase)) return line;
                    // anything else (e.g. a late answer to an earlier command): drop it
                }
            }
        }

        // ------------------------------------------------------------------
        // frame decoding  :KEY;a;b;...#

        /// <summary>Field 0 is the first parameter after the key (":CRMO").</summary>
        public static string Field(string frame, int index)
        {
            // Field 0 is the text after the first ';', with the trailing '#' removed first.
            if (string.IsNullOrEmpty(frame)) return null;
            string body = frame.Trim();
            if (body.EndsWith("#")) body = body.Substring(0, body.Length - 1);
            string[] parts = body.Split(';');
            // Example: for ":CRMO;1;25#" the parts are ":CRMO", "1" and "25", so index 0 gives
            // "1", index 1 gives "25", and index 2 gives null.
            return index + 1 < parts.Length ? parts[index + 1].Trim() : null;
        }

        public static int? IntField(string frame, int index)
        {
            int v;
            // Null when the field is missing or not a whole number.
            return int.TryParse(Field(frame, index), out v) ? (int?)v : null;
        }

        public static string Message(string frame)
        {
            // ":IMES;<key>;#" -> key
            if (frame == null || !frame.StartsWith(":IMES;", StringComparison.OrdinalIgnoreCase)) return null;
            // Returns null for any frame that is not an IMES frame.
            return Field(frame, 0);
        }
    }
    /// <summary>TCP transport: the same command frames over the network.</summary>
    // One short-lived connection per exchange.
    public sealed class CalibLightTcp : ICalibLink, IDisposable
    {
        /// <summary>The module's access-point address; settings.ini's DefaultHost replaces it.</summary>
        public static string DefaultHost = "192.168.4.15";
        /// <summary>
        /// Name leaves this port out, so a host on port 80 is shown with no ":80".
        /// </summary>
        public const int DefaultPort = 80;
        /// <summary>
        /// UDP port that Discover sends its CALIBLIGHT? probe to.
        /// </summary>
        public const int DiscoveryPort = 4210;

        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// Only a flag: no socket stays open between exchanges, so "connected" means the last check
        /// passed and not too many queries in a row failed.
        /// </summary>
        private volatile bool connected;

        public bool IsConnected { get { return connected; } }

        public string Name { get { return Port == DefaultPort ? Host : Host + ":" + Port; } }
        public bool IsWifi { get { return true; } }

        public event Action<string> LineReceived;
        public event Action<string> CommandSent;
        public event Action<string> ConnectionLost;

        private readonly object ioLock = new object();
        /// <summary>
        /// Count of failed Query calls in a row, each of which may have tried twice; reset by any
        /// answer and by Connect.
        /// </summary>
        private int failures;

        public CalibLightTcp(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Connect()
        {
            // Set before the version check, so the flag is true only if the check passes; the
            // catch and the prefix test below set it back on failure.
            connected = true;
            failures = 0;
            string ver;
            try { ver = Exchange(":IVE3;#", 3000); }
            catch { connected = false; throw; }
            // A reply without the version key means something else is listening at that address;
            // the error shows at most 60 characters of its first line.
            if (!ver.StartsWith(":WVE3;"))
            {
                connected = false;
                string head = ver.Split('\n')[0].Trim();
                throw new IOException(Lang.T("E_NotCalibLight", head.Length > 60 ? head.Substring(0, 60) : head));
            }
            return ver;
        }

        public void Disconnect()
        {
            // Nothing to close, since each Exchange opens and disposes its own connection.
            connected = false;
        }

        public void Dispose() { Disconnect(); }

        /// <summary>
        /// TCP waits in milliseconds: CSPO and FIL commands 6 s, all others 3 s.
        /// </summary>
        public static int TimeoutFor(string code)
        {
            if (code == "CSPO" || code.StartsWith("FIL")) return 6000;
            return 3000;
        }

        public string Query(string command, int timeoutMs = 0, bool silent = false)
        {
            // Unlike the serial Query, the frame length is not checked here, and the module is
            // left to answer a short one.
            if (!connected) throw new InvalidOperationException(Lang.T("E_NotConnected"));
            string cmd = CalibLightSerial.Normalize(command);
            if (timeoutMs <= 0) timeoutMs = TimeoutFor(CalibLightSerial.CodeOf(cmd));

            // The lock serialises exchanges and guards the failures counter.
            lock (ioLock)
            {
                if (!silent) { var sent = CommandSent; if (sent != null) sent(cmd); }

                string answer = null;
                Exception lastError = null;
                // one transparent retry
                for (int attempt = 0; attempt < 2 && answer == null; attempt++)
                {
                    try { answer = Exchange(cmd, timeoutMs); }
                    catch (Exception e) { lastError = e; Thread.Sleep(200); }
                }
                if (answer == null)
                {
                    // don't drop the link on a single bad exchange - only after
                    // several in a row
                    if (++failures >= 3 && connected)
                    {
                        connected = false;
                        var lost = ConnectionLost;
                        if (lost != null) lost(Lang.T("E_NoMoreAnswer", Name) + (lastError != null ? " (" + lastError.Message + ")" : ""));
                    }
                    return null;
                }
                failures = 0;

                // With silent set, neither the sent command nor the answer reaches the log events.
                if (!silent) { var rx = LineReceived; if (rx != null) rx(answer); }
                return answer;
            }
        }

        /// <summary>One short-lived TCP exchange.</summary>
        public string Exchange(string command, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                client.NoDelay = true;
                var connect = client.BeginConnect(Host, Port, null, null);
                // The connect wait is capped at 4 s, even if the exchange timeout is longer.
                if (!connect.AsyncWaitHandle.WaitOne(Math.Min(timeoutMs, 4000)))
                {
                    try { client.Close(); } catch { }
                    throw new TimeoutException(Lang.T("E_Timeout"));
                }
                client.EndConnect(connect);

                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = timeoutMs;
                    stream.WriteTimeout = timeoutMs;
                    // The frame ends with CRLF; the module's answer is read up to its '#'.
                    byte[] data = Encoding.UTF8.GetBytes(command + "\r\n");
                    stream.Write(data, 0, data.Length);
                    stream.Flush();

                    // read until the closing '#' (or until the socket is closed)
                    var collected = new MemoryStream();
                    byte[] buf = new byte[512];
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    // Each read is also bounded by ReadTimeout, and the deadline is checked only
                    // between reads.
                    while (DateTime.UtcNow < deadline)
                    {
                        int n;
                        try { n = stream.Read(buf, 0, buf.Length); }
                        catch (IOException) { if (collected.Length > 0) break; throw; }
                        // Zero bytes means the module closed the socket, which also ends an
                        // answer.
                        if (n <= 0) break;
                        collected.Write(buf, 0, n);
                        if (Array.IndexOf(buf, (byte)'#', 0, n) >= 0) break;
                    }
                    string text = Encoding.UTF8.GetString(collected.ToArray()).Trim('\r', '\n', ' ', '\0');
                    int hash = text.IndexOf('#');
                    // Text after the first '#' is cut off, so a trailing newline or a second frame
                    // is not returned.
                    if (hash >= 0) text = text.Substring(0, hash + 1);
                    // An empty reply is an error, so Query counts it as a failed attempt.
                    if (text.Length == 0) throw new IOException(Lang.T("E_Empty"));
                    return text;
                }
            }
        }

        /// <summary>
        /// Asks the network for CalibLight modules: a broadcast on the discovery port,
        /// plus a unicast to the default address and any address the caller already
        /// knows about.
        /// Returns every answer that was kept (deduplicated by MAC; an answer from the
        /// module's local address wins over one from its access point address).
        /// </summary>
        public static List<DiscoveredModule> Discover(int timeoutMs, params string[] alsoAsk)
        {
            // The probe goes to every broadcast address plus each IPv4 literal in DefaultHost and
            // alsoAsk; hostnames and non-IPv4 entries are skipped.
            var targets = BroadcastAddresses();
            var extra = new List<string> { DefaultHost };
            if (alsoAsk != null) extra.AddRange(alsoAsk);
            foreach (var host in extra)
            {
                IPAddress a;
                if (!string.IsNullOrEmpty(host) && IPAddress.TryParse(host.Trim(), out a) &&
                    a.AddressFamily == AddressFamily.InterNetwork && !targets.Contains(a))
                    targets.Add(a);
            }

            var found = new Dictionary<string, DiscoveredModule>(StringComparer.OrdinalIgnoreCase);
            byte[] data = Encoding.ASCII.GetBytes("CALIBLIGHT?");
            // Port 0 lets the system pick a local port, and replies come back to it.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = true;
                // sent twice, each round waiting half the timeout for answers
                for (int sweep = 0; sweep < 2; sweep++)
                {
                    foreach (var target in targets)
                    {
                        try { udp.Send(data, data.Length, new IPEndPoint(target, DiscoveryPort)); } catch { }
                    }
                    // Each of the two sweeps listens for half of timeoutMs, e.g. 3000 gives two
                    // windows of 1500 ms, so a probe lost in the first sweep gets a second chance.
                    DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs / 2);
                    while (true)
                    {
                        int waitMs = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                        if (waitMs <= 0) break;
                        // Poll takes microseconds, hence the factor of 1000; no datagram before
                        // the deadline ends the sweep.
                        if (!udp.Client.Poll(waitMs * 1000, SelectMode.SelectRead)) break;
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] buf;
                        try { buf = udp.Receive(ref from); }
                        catch (SocketException) { continue; }
                        var module = DiscoveredModule.TryParse(Encoding.ASCII.GetString(buf), from.Address.ToString());
                        if (module == null) continue;
                        DiscoveredModule existing;
                        // A new MAC is added; a known one is replaced only when the stored answer
                        // came via the access point and the new one did not.
                        if (!found.TryGetValue(module.Mac, out existing) || (existing.ViaAccessPoint && !module.ViaAccessPoint))
                            found[module.Mac] = module;
                    }
                }
            }
            return new List<DiscoveredModule>(found.Values);
        }

        /// <summary>
        /// ASCOM Alpaca discovery (UDP 32227): answered by any Alpaca server on the
        /// subnet. The server name is read from the management API.
        /// </summary>
        public static List<AlpacaDevice> DiscoverAlpaca(int timeoutMs)
        {
            var found = new List<AlpacaDevice>();
            byte[] data = Encoding.ASCII.GetBytes("alpacadiscovery1");
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = true;
                foreach (var target in BroadcastAddresses())
                {
                    // A single send to each broadcast address on the Alpaca discovery port, with
                    // no second sweep.
                    try { udp.Send(data, data.Length, new IPEndPoint(target, 32227)); } catch { }
                }
                DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    int waitMs = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (waitMs <= 0 || !udp.Client.Poll(waitMs * 1000, SelectMode.SelectRead)) break;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] buf;
                    try { buf = udp.Receive(ref from); }
                    catch (SocketException) { continue; }
                    string reply = Encoding.ASCII.GetString(buf);
                    // Only replies that name AlpacaPort count; the first reply from each address
                    // is kept and later ones are ignored.
                    if (reply.IndexOf("AlpacaPort", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string addr = from.Address.ToString();
                    if (found.Exists(d => d.Address == addr)) continue;
                    var m = System.Text.RegularExpressions.Regex.Match(reply, "\"AlpacaPort\"\\s*:\\s*(\\d+)",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // If the port cannot be read from the reply, DefaultPort is used.
                    found.Add(new AlpacaDevice { Address = addr,
                        Port = m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : DefaultPort });
                }
            }
            // Names are fetched one after another after listening ends, and each fetch may take up
            // to 2 s.
            foreach (var d in found) d.ServerName = AlpacaServerName(d.Address, d.Port);
            return found;
        }

        private static string AlpacaServerName(string host, int port)
        {
            try
            {
                // Proxy is set to null so the request goes straight to the device and not through
                // a system proxy.
                var req = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port + "/management/v1/description");
                req.Timeout = 2000; req.ReadWriteTimeout = 2000; req.Proxy = null;
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    var m = System.Text.RegularExpressions.Regex.Match(json, "\"ServerName\"\\s*:\\s*\"([^\"]*)\"");
                    // The name is taken from the JSON text with a regex; any failure, including an
                    // HTTP error, gives null.
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Limited broadcast plus the subnet-directed broadcast of every active IPv4
        /// interface.
        /// </summary>
        private static List<IPAddress> BroadcastAddresses()
        {
            // Starts with the limited broadcast address; the per-interface addresses follow, with
            // duplicates left out.
            var targets = new List<IPAddress> { IPAddress.Broadcast };
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        byte[] ip = ua.Address.GetAddressBytes(), mask = ua.IPv4Mask.GetAddressBytes();
                        var bcast = new byte[4];
                        // Each octet is ip OR NOT mask: an octet where the mask is 255 is kept as
                        // it is, and one where the mask is 0 becomes 255.
                        for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~mask[i]);
                        var addr = new IPAddress(bcast);
                        if (!targets.Contains(addr)) targets.Add(addr);
                    }
                }
            }
            catch { }
            return targets;
        }

        /// <summary>
        /// If no local IPv4 address shares the module's first three octets, returns the
        /// IPv4 addresses this PC does have - so the caller can tell the user what to do.
        /// </summary>
        public static string OtherSubnet(string host)
        {
            try
            {
                IPAddress module;
                // Null for input that is not an IPv4 literal.
                if (!IPAddress.TryParse(host, out module) || module.AddressFamily != AddressFamily.InterNetwork) return null;
                var want = module.GetAddressBytes();
                var subnets = new List<string>();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte[] mine = ua.Address.GetAddressBytes();
                        // Only the first three octets are compared, whatever the interface's real
                        // mask is; one match anywhere gives null.
                        if (mine[0] == want[0] && mine[1] == want[1] && mine[2] == want[2]) return null;
                        subnets.Add(ua.Address.ToString());
                    }
                }
                // Null also when the PC has no active IPv4 address other than loopback.
                return subnets.Count == 0 ? null : string.Join(", ", subnets.ToArray());
            }
            catch { return null; }
        }

        /// <summary>
        /// Two upper-case hex digits per UTF-8 byte, e.g. "A" gives "41"; null is treated as "".
        /// </summary>
        public static string ToHex(string s)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? "")) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string FromHex(string hex)
        {
            // An odd length cannot be split into byte pairs; a pair that is not hex makes
            // Byte.Parse throw a FormatException as well.
            if (hex.Length % 2 != 0) throw new FormatException("hex");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>One ASCOM Alpaca server found by UDP discovery (any port, not only CalibLight).</summary>
    public sealed class AlpacaDevice
    {
        /// <summary>
        /// Address the discovery reply came from.
        /// </summary>
        public string Address;
        /// <summary>
        /// Alpaca port from the reply, or DefaultPort if it could not be read.
        /// </summary>
        public int Port;
        /// <summary>ServerName from the Alpaca management API; null when unreachable.</summary>
        public string ServerName;
        /// <summary>
        /// True when the server name holds "CalibLight" in any case; false when the name could not
        /// be fetched.
        /// </summary>
        public bool IsCalibLight { get { return ServerName != null && ServerName.IndexOf("CalibLight", StringComparison.OrdinalIgnoreCase) >= 0; } }
        /// <summary>
        /// Leaves out the port when it is DefaultPort, and shows "?" when there is no server name.
        /// </summary>
        public override string ToString() { return Address + (Port != CalibLightTcp.DefaultPort ? ":" + Port : "") + " (" + (ServerName ?? "?") + ")"; }
    }

    /// <summary>
    /// One answer to the CALIBLIGHT? discovery broadcast:
    /// :CDIS;&lt;localIp&gt;;&lt;apIp&gt;;&lt;version&gt;;&lt;mac&gt;;&lt;hostname&gt;#
    /// </summary>
    public sealed class DiscoveredModule
    {
        /// <summary>Where the answer came from - the address to connect to.</summary>
        public string Address;
        /// <summary>
        /// Address the module reports on the local network.
        /// </summary>
        public string LocalIp;
        /// <summary>
        /// Address the module reports for its own access point.
        /// </summary>
        public string ApIp;
        public string Version;
        /// <summary>
        /// Key used by Discover to merge answers from the same module.
        /// </summary>
        public string Mac;
        public string Hostname;

        /// <summary>
        /// True when the reply came from the module's access-point address, i.e. the PC is on the
        /// module's own network.
        /// </summary>
        public bool ViaAccessPoint { get { return Address == ApIp; } }

        public static DiscoveredModule TryParse(string reply, string fromAddress)
        {
            try
            {
                string body = reply.Trim();
                // Only CDIS replies are parsed; others give null, and Discover skips them.
                if (!body.StartsWith(":CDIS;")) return null;
                // After the ':' is dropped, f[0] is "CDIS", so the data fields start at f[1].
                string[] f = body.Substring(1).TrimEnd('#').Split(';');
                // At least four data fields are needed: local address, access-point address,
                // version and MAC; the hostname is optional.
                if (f.Length < 5) return null;
                return new DiscoveredModule
                {
                    Address   = fromAddress,
                    LocalIp   = f[1].Trim(),
                    ApIp      = f[2].Trim(),
                    Version   = f[3].Trim(),
                    Mac       = f[4].Trim(),
                    Hostname  = f.Length > 5 && f[5].Trim().Length > 0 ? f[5].Trim() : "caliblight",
                };
            }
            catch { return null; }
        }

        public override string ToString()
        {
            // The label tells a connection through the module's own access point apart from one
            // through the router.
            return Address + "  (" + (ViaAccessPoint ? "WiFi TORMEREL" : Lang.T("Router")) + ", firmware " + Version + ")";
        }
    }
}
