// Stand-in for bossac, not part of the program: the flasher that the Arduino IDE installs cannot be
// had here and needs a real board. This one takes the arguments that CalibLight Control's firmware
// dialog passes (-i -d --port=PORT -U true -i -e -w -v "file" -R), reads the file and writes it to
// the board stand-in's bootloader on that port (stubs/CalibLightModule.cs: lines I, E, W, V, R),
// printing bossac-like progress. It exits non-zero on a bad port, file or answer.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CalibLightStub
{
    internal static class Bossac
    {
        private static int port;

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        private static string Ask(string line)
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\n");
            write(port, data, (IntPtr)data.Length);
            var answer = new StringBuilder();
            var b = new byte[1];
            while ((int)read(port, b, (IntPtr)1) == 1 && b[0] != '\n') answer.Append((char)b[0]);
            return answer.ToString().Trim('\r');
        }

        private static void Progress(int page, int pages)
        {
            int done = pages == 0 ? 100 : page * 100 / pages;
            Console.WriteLine("[" + new string('=', done * 30 / 100).PadRight(30) + "] " + done + "% (" + page + "/" + pages + " pages)");
        }

        private static int Main(string[] args)
        {
            string portName = args.Where(a => a.StartsWith("--port=")).Select(a => a.Substring(7)).FirstOrDefault();
            // The word after -U is skipped when looking for the file and is otherwise ignored, as
            // are -i and -d, which in bossac force USB port mode, print device information and
            // turn on debug output.
            string file = args.Where((a, i) => !a.StartsWith("-") && (i == 0 || args[i - 1] != "-U")).LastOrDefault();
            bool erase = args.Contains("-e"), write = args.Contains("-w"), verify = args.Contains("-v"), reset = args.Contains("-R");
            if (portName == null || file == null) { Console.Error.WriteLine("Usage: bossac -i -d --port=PORT -U true -e -w -v FILE -R"); return 2; }
            byte[] image;
            try { image = File.ReadAllBytes(file); }
            catch (Exception e) { Console.Error.WriteLine("Failed to open " + file + ": " + e.Message); return 1; }
            port = open(portName, 2 | 0x100);  // O_RDWR | O_NOCTTY
            if (port < 0) { Console.Error.WriteLine("No device found on " + portName + " (errno " + Marshal.GetLastWin32Error() + ")"); return 1; }
            try
            {
                string id = Ask("I");
                if (!id.StartsWith("CalibLight bootloader")) { Console.Error.WriteLine("No device found on " + portName); return 1; }
                Console.WriteLine("Device found on " + portName + ": " + id);
                // Pages are a fixed 256 bytes here, whereas bossac takes the page size from the
                // flash it detects; a 4012-byte file gives (4012 + 255) / 256 = 16 pages.
                int page = 256, pages = (image.Length + page - 1) / page;
                if (erase)
                {
                    Console.WriteLine("Erase flash");
                    if (Ask("E") != "OK") { Console.Error.WriteLine("Erase failed"); return 1; }
                }
                if (write)
                {
                    Console.WriteLine("Write " + image.Length + " bytes to flash (" + pages + " pages)");
                    for (int i = 0; i < pages; i++)
                    {
                        int n = Math.Min(page, image.Length - i * page);
                        if (Ask("W " + i * page + " " + BitConverter.ToString(image, i * page, n).Replace("-", "")) != "OK")
                        { Console.Error.WriteLine("Write failed at page " + i); return 1; }
                        Progress(i + 1, pages);
                    }
                }
                if (verify)
                {
                    Console.WriteLine("Verify " + image.Length + " bytes of flash");
                    for (int i = 0; i < pages; i++)
                    {
                        int n = Math.Min(page, image.Length - i * page);
                        if (Ask("V " + i * page + " " + n) != BitConverter.ToString(image, i * page, n).Replace("-", ""))
                        { Console.Error.WriteLine("Verify failed at page " + i); return 1; }
                        Progress(i + 1, pages);
                    }
                    Console.WriteLine("Verify successful");
                }
                if (reset && Ask("R") == "OK") Console.WriteLine("Reset");
            }
            finally { close(port); }
            return 0;
        }
    }
}
