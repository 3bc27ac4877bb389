// Module stand-in, not part of the program: plays the CalibLight module (an Arduino Nano 33 IoT
// firmware) for CalibLight Control, which cannot reach a real one here. It keeps the module's state
// and computes every answer from the frames it receives, over a pseudo-terminal linked as a serial
// port (lines ending in \n) and over WiFi (TCP, one frame per connection; UDP discovery). A 1200-baud
// touch of its port drops it into the board's bootloader, on the next port number, which takes a
// new image from the bossac stand-in (stubs/Bossac.cs).
// Control lines on standard input: unplug, plug (the USB port), silent, answer (WiFi), quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalibLightStub
{
    /// <summary>The module's state and its command set (Lang.cs "HelpText").</summary>
    internal sealed class Module
    {
        public string Version = "1.5.0", Protocol = "3", Description = "CalibLight - Arduino nano 33 IoT";
        public int Mode = 2, OpenAngle = 30, CloseAngle = 150, Position, ServoAngle = 150;
        public double Temperature = 21.5;
        public int MoveMs = 300;
        private readonly object gate = new object();

        // WiFi: its access point, the networks it can see, the router it saved, and where it is now
        public IPAddress Ap, Router;
        public string Mac = "A8:61:0A:4C:00:01", Hostname = "caliblight";
        public readonly List<string[]> Networks = new List<string[]>();  // ssid, password, rssi, channel, enc
        public string SavedSsid = "", SavedPassword = "", StaticIp = "", StaticMask = "", StaticGw = "";
        public int State, Reason;
        /// <summary>Restarts the module (its port and WiFi go away, then come back); set by Program.</summary>
        public Action Restart;
        public IPAddress Current { get { return State != 2 ? Ap : StaticIp.Length > 0 ? IPAddress.Parse(StaticIp) : Router; } }

        /// <summary>At start-up: joins the saved router when it is seen and takes the password, else stays an access point.</summary>
        public void Boot()
        {
            State = 0; Reason = 0;
            if (SavedSsid.Length == 0 || Router == null) return;
            string[] net = Networks.Find(n => n[0] == SavedSsid);
            if (net == null) { State = 3; Reason = 1; }
            else if (net[4] != "0" && net[1] != SavedPassword) { State = 3; Reason = 2; }
            else State = 2;
        }

        /// <summary>A new firmware: the version written in its image (FW_VERSION=x.y.z), and settings erased.</summary>
        public void Install(byte[] image)
        {
            var m = System.Text.RegularExpressions.Regex.Match(Encoding.ASCII.GetString(image), @"FW_VERSION=(\d+(?:\.\d+)*)");
            if (m.Success) Version = m.Groups[1].Value;
            Mode = 2; OpenAngle = 30; CloseAngle = 150; Position = 0;
            SavedSsid = SavedPassword = StaticIp = StaticMask = StaticGw = "";
        }

        /// <summary>The restart comes after the answer has gone out.</summary>
        private void RestartSoon()
        {
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(300); if (Restart != null) Restart(); });
        }

        /// <summary>The WiFi codes came with firmware 1.5.0.</summary>
        private bool HasLocalWifi
        {
            get { System.Version v; return System.Version.TryParse(Version, out v) && v >= new System.Version(1, 5, 0); }
        }

        private static string Hex(string s)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s)) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static string Unhex(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
            return Encoding.UTF8.GetString(bytes);
        }

        private string Wifi(string code, string[] p)
        {
            IPAddress a;
            switch (code)
            {
                case "WGST":
                    string[] net = Networks.Find(n => n[0] == SavedSsid);
                    return ":WGST;" + State + ";" + (State == 0 ? "" : SavedSsid) + ";" + (State == 2 ? Current.ToString() : "0.0.0.0") + ";" +
                        (State == 2 && net != null ? net[2] : "0") + ";" + Ap + ";" + Reason + ";" + (Reason == 1 ? 201 : Reason == 2 ? 15 : 0) + ";" +
                        (StaticIp.Length > 0 ? "1" : "0") + ";" + StaticIp + ";" + StaticGw + ";" + StaticMask + ";#";
                case "WSCN":
                    var list = new StringBuilder(":WSCN;" + Networks.Count + ";");
                    foreach (string[] n in Networks) list.Append(Hex(n[0]) + "," + n[2] + "," + n[3] + "," + n[4] + ";");
                    return list + "#";
                case "WSIP":
                    if (p.Length == 2 && p[1] == "0") { StaticIp = StaticMask = StaticGw = ""; return ":WSIP;OK;#"; }
                    if (p.Length < 4 || !IPAddress.TryParse(p[1], out a) || !IPAddress.TryParse(p[2], out a) || !IPAddress.TryParse(p[3], out a))
                        return ":WSIP;ERR;#";
                    StaticIp = p[1]; StaticMask = p[2]; StaticGw = p[3];
                    return ":WSIP;OK;#";
                case "WSET":
                    try
                    {
                        SavedSsid = Unhex(p[1]);
                        SavedPassword = p.Length > 2 && p[2] != "0" ? Unhex(p[2]) : "";
                    }
                    catch (Exception) { return ":WSET;ERR;#"; }
                    RestartSoon();
                    return ":WSET;OK;#";
                case "WCLR":
                    SavedSsid = SavedPassword = StaticIp = StaticMask = StaticGw = "";
                    RestartSoon();
                    return ":WCLR;OK;#";
            }
            return null;
        }

        /// <summary>The lines sent back for one frame: log lines first, the answer frame last.</summary>
        public List<string> Handle(string frame)
        {
            var output = new List<string>();
            string f = frame.Trim();
            // the firmware ignores frames shorter than 6 characters and anything not starting with ':'
            if (f.Length < 6 || !f.StartsWith(":")) return output;
            string body = f.Substring(1).TrimEnd('#').TrimEnd(';');
            string[] p = body.Split(';');
            lock (gate) output.Add(Answer(p[0], p, output));
            return output;
        }

        private static int? Int(string[] p, int i)
        {
            int v;
            return p.Length > i && int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? (int?)v : null;
        }

        private static bool Allowed(int position, int mode)
        {
            if (position == 2 || position == 3) return mode == 2;
            if (position == 5) return mode == 1;
            return true;
        }

        private void Move(int angle, List<string> log)
        {
            log.Add("servos " + ServoAngle + " -> " + angle);
            Thread.Sleep(MoveMs);
            ServoAngle = angle;
        }

        private string Answer(string code, string[] p, List<string> log)
        {
            int? n = Int(p, 1);
            if (code.Length == 4 && code.StartsWith("FIL") && code[3] >= '0' && code[3] <= '5')
            {
                int pos = code[3] - '0';
                if (!Allowed(pos, Mode)) return ":IMES;position " + pos + " non permise en mode " + Mode + ";#";
                if (pos == 1 && n.HasValue) log.Add("neon " + n.Value + " s");
                Move(pos == 0 ? CloseAngle : OpenAngle, log);
                Position = pos;
                return ":CFIL;" + pos + ";#";
            }
            if (code.StartsWith("W") && HasLocalWifi)
            {
                string answer = Wifi(code, p);
                if (answer != null) return answer;
            }
            switch (code)
            {
                case "CGWI": return ":CRWI;" + SavedSsid + ";" + SavedPassword + ";" + (SavedSsid.Length > 0 ? "1" : "0") + ";#";
                case "CSWI":
                    SavedSsid = p.Length > 1 ? p[1] : "";
                    SavedPassword = p.Length > 2 ? p[2] : "";
                    RestartSoon();
                    return ":IMES;WiFi " + SavedSsid + " enregistre, redemarrage;#";
                case "CFIL": return ":CFIL;" + Position + ";#";
                case "IVE3": return ":WVE3;" + Version + ";" + Protocol + ";#";
                case "IDE3": return ":WDE3;" + Description + ";#";
                case "CTEM": return ":CTEM;" + Temperature.ToString("0.0", CultureInfo.InvariantCulture) + ";#";
                case "CGMO": return ":CRMO;" + Mode + ";#";
                case "CGAO": return ":CRAO;" + OpenAngle.ToString("000") + ";#";
                case "CGAF": return ":CRAF;" + CloseAngle.ToString("000") + ";#";
                case "CSMO":
                    if (n == null || n < 1 || n > 3) return ":IMES;mode NO VALID;#";
                    Mode = n.Value;
                    return ":IMES;mode " + Mode + " enregistre;#";
                case "CSAO":
                case "CSAF":
                    if (n == null || n < 1 || n > 179) return ":IMES;angle NO VALID;#";
                    if (code == "CSAO") OpenAngle = n.Value; else CloseAngle = n.Value;
                    return ":IMES;angle " + (code == "CSAO" ? "ouvert " : "ferme ") + n.Value + " enregistre;#";
                case "CSPO":
                    if (n == null || n < 0 || n > 180) return ":CSPO;NO;" + (p.Length > 1 ? p[1] : "") + ";#";
                    Move(n.Value, log);
                    return ":CSPO;" + n.Value.ToString("000") + ";#";
            }
            return ":IMES;commande inconnue " + code + ";#";
        }
    }

    /// <summary>A USB port: a pseudo-terminal whose slave is linked under the port's name.</summary>
    internal sealed class SerialEnd
    {
        private readonly string link;
        private readonly Func<string, List<string>> handle;
        private int master = -1, slave = -1;
        private volatile bool open, touched;
        private Thread reader;
        /// <summary>The firmware's port: frames at another speed than 115200 are garbage to it.</summary>
        public bool Firmware;
        /// <summary>Called once the program has set the port to 1200 baud (the bootloader request).</summary>
        public Action Touch1200;

        public SerialEnd(string link, Func<string, List<string>> handle) { this.link = link; this.handle = handle; }

        public void Plug()
        {
            if (open) return;
            touched = false;
            master = Libc.posix_openpt(Libc.O_RDWR | Libc.O_NOCTTY);
            if (master < 0 || Libc.grantpt(master) != 0 || Libc.unlockpt(master) != 0) throw new IOException("no pty");
            string name = Marshal.PtrToStringAnsi(Libc.ptsname(master));
            // The stand-in keeps the slave open too (raw, no echo), so the master never sees a hangup
            // when the program closes the port.
            slave = Libc.open(name, Libc.O_RDWR | Libc.O_NOCTTY);
            var tio = new byte[256];
            Libc.tcgetattr(slave, tio); Libc.cfmakeraw(tio); Libc.tcsetattr(slave, 0, tio);
            Libc.unlink(link);
            if (Libc.symlink(name, link) != 0) throw new IOException("cannot link " + link);
            open = true;
            var fd = master;
            reader = new Thread(() => ReadLoop(fd)) { IsBackground = true };
            reader.Start();
            Console.WriteLine("serial: " + link + " -> " + name);
        }

        /// <summary>The port goes away: the program's reads fail as for a pulled cable.</summary>
        public void Unplug()
        {
            if (!open) return;
            open = false;
            Libc.unlink(link);
            if (reader != null) reader.Join(1000);
            Libc.close(master); Libc.close(slave);
            master = slave = -1;
            Console.WriteLine("serial: " + link + " removed");
        }

        private void ReadLoop(int fd)
        {
            var line = new List<byte>();
            var buf = new byte[512];
            var pfd = new Libc.PollFd { fd = fd, events = Libc.POLLIN };
            var tio = new byte[256];
            while (open)
            {
                Libc.tcgetattr(fd, tio);
                uint speed = Libc.cfgetospeed(tio);
                if (speed == Libc.B1200 && Touch1200 != null && !touched)
                {
                    touched = true;
                    ThreadPool.QueueUserWorkItem(_ => Touch1200());
                }
                if (Libc.poll(ref pfd, 1, 100) <= 0 || (pfd.revents & Libc.POLLIN) == 0) continue;
                int n = (int)Libc.read(fd, buf, (IntPtr)buf.Length);
                if (n <= 0) { Thread.Sleep(50); continue; }
                for (int i = 0; i < n; i++)
                {
                    if (buf[i] != (byte)'\n') { line.Add(buf[i]); continue; }
                    string frame = Encoding.UTF8.GetString(line.ToArray()).Trim('\r', ' ');
                    line.Clear();
                    // the firmware runs at 115200 baud: at another speed the port carries garbage
                    Libc.tcgetattr(fd, tio);
                    if (Firmware && Libc.cfgetospeed(tio) != Libc.B115200) continue;
                    foreach (string answer in handle(frame))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(answer + "\r\n");
                        if (open) Libc.write(fd, data, (IntPtr)data.Length);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The WiFi side, on the module's current address: the command frames on TCP (one frame per
    /// connection, answered with the answer frame only) and discovery on UDP 4210; or, for the older
    /// firmware on its router, only ASCOM Alpaca (discovery on UDP 32227 and its HTTP port).
    /// </summary>
    internal sealed class WifiEnd
    {
        private readonly Module module;
        private readonly int port;
        public int AlpacaPort;
        private readonly List<IDisposable> open = new List<IDisposable>();

        public WifiEnd(int port, Module module) { this.port = port; this.module = module; }

        public void Start()
        {
            Stop();
            IPAddress at = module.Current;
            if (at == null) return;
            var l = new TcpListener(at, AlpacaPort > 0 ? AlpacaPort : port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            open.Add(new Closer(l.Stop));
            new Thread(() => AcceptLoop(l)) { IsBackground = true }.Start();
            // a socket on the address answers; one on the subnet's broadcast address hears the searches
            byte[] b = at.GetAddressBytes();
            b[3] = 255;
            UdpClient reply = Udp(at);
            Listen(reply, reply);
            Listen(Udp(new IPAddress(b)), reply);
            Console.WriteLine("wifi: " + at + (AlpacaPort > 0 ? " alpaca " + AlpacaPort : ""));
        }

        /// <summary>Stops answering: connections are refused and searches unanswered until Start.</summary>
        public void Stop()
        {
            foreach (var d in open) d.Dispose();
            open.Clear();
        }

        private sealed class Closer : IDisposable
        {
            private readonly Action close;
            public Closer(Action close) { this.close = close; }
            public void Dispose() { close(); }
        }

        private UdpClient Udp(IPAddress address)
        {
            var u = new UdpClient();
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.Client.Bind(new IPEndPoint(address, AlpacaPort > 0 ? 32227 : 4210));
            open.Add(u);
            return u;
        }

        private void Listen(UdpClient from, UdpClient reply)
        {
            new Thread(() =>
            {
                while (true)
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    string ask;
                    try { ask = Encoding.ASCII.GetString(from.Receive(ref sender)).Trim(); } catch { return; }
                    string answer = null;
                    if (AlpacaPort > 0 && ask == "alpacadiscovery1") answer = "{\"AlpacaPort\":" + AlpacaPort + "}";
                    if (AlpacaPort == 0 && ask == "CALIBLIGHT?")
                        answer = ":CDIS;" + (module.State == 2 ? module.Current.ToString() : "0.0.0.0") + ";" + module.Ap + ";" +
                            module.Version + ";" + module.Mac + ";" + module.Hostname + "#";
                    if (answer == null) continue;
                    byte[] data = Encoding.ASCII.GetBytes(answer);
                    try { reply.Send(data, data.Length, sender); } catch { return; }
                }
            }) { IsBackground = true }.Start();
        }

        private void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    var s = c.GetStream();
                    s.ReadTimeout = 5000;
                    var got = new MemoryStream();
                    int b;
                    while ((b = s.ReadByte()) >= 0 && b != '\n') got.WriteByte((byte)b);
                    string request = Encoding.UTF8.GetString(got.ToArray());
                    string answer;
                    if (AlpacaPort > 0) answer = Alpaca(request);
                    else
                    {
                        List<string> lines = module.Handle(request);
                        if (lines.Count == 0) return;
                        answer = lines[lines.Count - 1] + "\r\n";
                    }
                    byte[] data = Encoding.UTF8.GetBytes(answer);
                    s.Write(data, 0, data.Length);
                }
                catch (IOException) { }
            }
        }

        /// <summary>The Alpaca management API's description; anything else is not found.</summary>
        private string Alpaca(string requestLine)
        {
            if (!requestLine.StartsWith("GET /management/v1/description "))
                return "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
            string json = "{\"Value\":{\"ServerName\":\"CalibLight Alpaca\",\"Manufacturer\":\"CalibLight\",\"ManufacturerVersion\":\"" +
                module.Version + "\",\"Location\":\"\"},\"ClientTransactionID\":0,\"ServerTransactionID\":1,\"ErrorNumber\":0,\"ErrorMessage\":\"\"}";
            return "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) +
                "\r\nConnection: close\r\n\r\n" + json;
        }
    }

    /// <summary>
    /// The board's bootloader, on a port of its own while the firmware is replaced. Lines from the
    /// flasher: I (identify), E (erase), W offset hex (write), V offset length (read back, in hex),
    /// R (reset into the new firmware).
    /// </summary>
    internal sealed class Bootloader
    {
        public const int PageSize = 256;
        private readonly byte[] flash = new byte[256 * 1024];
        private int length;
        public Action<byte[]> Reset;

        public List<string> Handle(string line)
        {
            string[] p = line.Split(' ');
            int offset = 0, count = 0;
            bool span = p.Length > 2 && int.TryParse(p[1], out offset) && offset >= 0;
            switch (p[0])
            {
                case "I": return new List<string> { "CalibLight bootloader SAMD21G18A flash " + flash.Length + " page " + PageSize };
                case "E": Array.Clear(flash, 0, flash.Length); length = 0; return new List<string> { "OK" };
                case "W":
                    if (!span || p[2].Length % 2 != 0 || offset + p[2].Length / 2 > flash.Length) break;
                    for (int i = 0; i < p[2].Length / 2; i++) flash[offset + i] = byte.Parse(p[2].Substring(2 * i, 2), NumberStyles.HexNumber);
                    length = Math.Max(length, offset + p[2].Length / 2);
                    return new List<string> { "OK" };
                case "V":
                    if (!span || !int.TryParse(p[2], out count) || offset + count > flash.Length) break;
                    return new List<string> { BitConverter.ToString(flash, offset, count).Replace("-", "") };
                case "R":
                    byte[] image = new byte[length];
                    Array.Copy(flash, image, length);
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); Reset(image); });
                    return new List<string> { "OK" };
            }
            return new List<string> { "ERR" };
        }
    }

    internal static class Libc
    {
        public const int O_RDWR = 2, O_NOCTTY = 0x100;
        public const short POLLIN = 1;
        public const uint B115200 = 4098, B1200 = 9;
        [StructLayout(LayoutKind.Sequential)]
        public struct PollFd { public int fd; public short events, revents; }
        [DllImport("libc", SetLastError = true)] public static extern int posix_openpt(int flags);
        [DllImport("libc")] public static extern int grantpt(int fd);
        [DllImport("libc")] public static extern int unlockpt(int fd);
        [DllImport("libc")] public static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int open(string path, int flags);
        [DllImport("libc")] public static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] public static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] public static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] public static extern int poll(ref PollFd fds, uint n, int timeoutMs);
        [DllImport("libc")] public static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] public static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] public static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] public static extern uint cfgetospeed(byte[] termios);
        [DllImport("libc")] public static extern int symlink(string target, string link);
        [DllImport("libc")] public static extern int unlink(string path);
    }

    internal static class Program
    {
        /// <summary>
        /// Options: --serial PATH (default /dev/ttyACM0, "none" for no port), --version V,
        /// --description TEXT, --mode N, --move-ms N; WiFi: --ap IP (its access-point address),
        /// --router IP (the address a router gives it), --port N (TCP, default 80), --mac MAC,
        /// --networks "ssid/password/rssi/channel/enc;..." (the networks it sees; enc 0 open),
        /// --saved ssid/password (the router saved in it), --alpaca PORT (the older firmware that
        /// answers only ASCOM Alpaca over WiFi, on that HTTP port).
        /// </summary>
        private static int Main(string[] args)
        {
            var module = new Module();
            string serial = "/dev/ttyACM0";
            int tcpPort = 80, alpaca = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--serial": serial = v; break;
                    case "--ap": module.Ap = IPAddress.Parse(v); break;
                    case "--router": module.Router = IPAddress.Parse(v); break;
                    case "--port": tcpPort = int.Parse(v); break;
                    case "--mac": module.Mac = v; break;
                    case "--networks":
                        module.Networks.Clear();
                        foreach (string n in v.Split(';')) if (n.Length > 0) module.Networks.Add(n.Split('/'));
                        break;
                    case "--saved": module.SavedSsid = v.Split('/')[0]; module.SavedPassword = v.Substring(module.SavedSsid.Length).TrimStart('/'); break;
                    case "--alpaca": alpaca = int.Parse(v); break;
                    case "--version": module.Version = v; break;
                    case "--description": module.Description = v; break;
                    case "--mode": module.Mode = int.Parse(v); break;
                    case "--move-ms": module.MoveMs = int.Parse(v); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            SerialEnd port = serial == "none" ? null : new SerialEnd(serial, module.Handle) { Firmware = true };
            if (port != null) port.Plug();
            module.Boot();
            var wifi = new WifiEnd(tcpPort, module) { AlpacaPort = alpaca };
            wifi.Start();
            // a restart: the USB port is gone for a while; the WiFi is off until the router is joined or not
            module.Restart = () =>
            {
                Console.WriteLine("restarting");
                wifi.Stop();
                if (port != null) port.Unplug();
                module.State = module.SavedSsid.Length > 0 ? 1 : 0;
                Thread.Sleep(2500);
                if (port != null) port.Plug();
                if (module.State == 1) Thread.Sleep(2500);
                module.Boot();
                wifi.Start();
                Console.WriteLine("restarted");
            };
            // 1200 baud on the port: the board drops into its bootloader, on the next port number,
            // until the flasher resets it into the new firmware
            SerialEnd boot = null;
            if (port != null) port.Touch1200 = () =>
            {
                Console.WriteLine("bootloader");
                wifi.Stop();
                port.Unplug();
                Thread.Sleep(500);
                var loader = new Bootloader();
                var m = System.Text.RegularExpressions.Regex.Match(serial, @"(\d+)$");
                boot = new SerialEnd(m.Success ? serial.Substring(0, m.Index) + (int.Parse(m.Value) + 1) : serial + "1", loader.Handle);
                loader.Reset = image =>
                {
                    boot.Unplug();
                    module.Install(image);
                    Thread.Sleep(1000);
                    module.Boot();
                    port.Plug();
                    wifi.Start();
                    Console.WriteLine("firmware " + module.Version);
                };
                boot.Plug();
            };
            Console.WriteLine("ready");
            string cmd;
            while ((cmd = Console.ReadLine()) != null && cmd.Trim() != "quit")
            {
                switch (cmd.Trim())
                {
                    case "unplug": if (port != null) port.Unplug(); break;
                    case "plug": if (port != null) port.Plug(); break;
                    case "silent": wifi.Stop(); break;
                    case "answer": wifi.Start(); break;
                }
                Console.WriteLine("ok " + cmd.Trim());
            }
            if (port != null) port.Unplug();
            if (boot != null) boot.Unplug();
            return 0;
        }
    }
}
