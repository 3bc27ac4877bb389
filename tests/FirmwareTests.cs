using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalibLightControl.Tests
{
    /// <summary>The firmware dialog, opened from the main window, with the bossac and board stand-ins.</summary>
    public class FirmwareTests
    {
        /// <summary>Where the Arduino IDE installs bossac; the bossac stand-in is put there.</summary>
        private static readonly string Bossac = Path.Combine(Ui.Config, "data", "Arduino15", "packages", "arduino", "tools", "bossac", "1.7.0-arduino3", "bossac.exe");

        /// <summary>
        /// Runs once before the first test of the class, so both dialog tests find bossac at the
        /// path the dialog searches; overwrite is true, so a copy already there is replaced. The
        /// flash test moves this file away and back for its F_NoBossac case.
        /// </summary>
        static FirmwareTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Bossac));
            File.Copy(Path.Combine(StandIn.Root, "stubs", "bin", "bossac.exe"), Bossac, true);
        }

        /// <summary>A firmware image in dir, carrying its version as the board stand-in reads it.</summary>
        private static string Image(string dir, string name, string version = null)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            // Version null writes "0". The 500 trailing characters lie above U+007F and take two
            // bytes each in UTF-8, so a file with version "0" is 3000 + 11 + 1 + 1000 = 4012
            // bytes, which the setup test expects to be shown as 3 KB.
            File.WriteAllText(file, new string('\u0017', 3000) + "FW_VERSION=" + (version ?? "0") + new string('\u00a5', 500));
            return file;
        }

        /// <summary>
        /// Both dialog tests reach the dialog through the main window's btnFirmware, whereas the
        /// reflection tests construct FirmwareForm themselves.
        /// </summary>
        private static Task<Form> OpenFirmware(MainForm f) { return Ui.Open<FirmwareForm>(f, "btnFirmware"); }

        [Fact]
        public void SetupChoosesThePort_ProposesTheNewestFile_BrowseNotesANewerOne_FindsBossac()
        {
            // Folder last holds 1.9.0, 1.10.0 and a file of another name. The dialog must propose
            // 1.10.0, so versions compare as numbers (10 > 9), not as text, where "1.10.0" sorts
            // before "1.9.0". CalibLight_v9.9.bin is passed over because VersionOf rejects that
            // name.
            string last = Path.Combine(Ui.Config, "fw-last"), empty = Path.Combine(Ui.Config, "fw-empty");
            // A Firmware folder beside the executable is the fallback once the saved folder is
            // empty; the finally removes it so other tests do not find it.
            string beside = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Firmware");
            Image(last, "Tormerel_4_33_iot_v1.9.0.bin");
            string newest = Image(last, "Tormerel_4_33_iot_v1.10.0.bin");
            Image(last, "CalibLight_v9.9.bin");
            Directory.CreateDirectory(empty);
            try
            {
                string shipped = Image(beside, "Tormerel_4_33_iot_v1.5.0.bin");
                using (new StandIn())
                using (new StandIn("--serial", "/dev/ttyACM3"))
                {
                    // The saved Port must win over the first entry in the list, so ttyACM3 is
                    // expected to be selected.
                    Ui.WriteSettings("Port=/dev/ttyACM3", "FirmwareFolder=" + last);
                    Ui.WithMainForm(async f =>
                    {
                        Form d = await OpenFirmware(f);
                        var ports = Ui.Field<ComboBox>(d, "cboPort");
                        Assert.Equal(new[] { "/dev/ttyACM0", "/dev/ttyACM3" }, ports.Items.Cast<PortInfo>().Select(p => p.Name));
                        Assert.Equal("/dev/ttyACM3", ((PortInfo)ports.SelectedItem).Name);
                        Assert.Equal(newest, Ui.Field<TextBox>(d, "txtFile").Text);
                        Assert.StartsWith("Firmware 1.10.0 - 3 KB - ", Ui.Field<Label>(d, "lblFileInfo").Text);
                        // The log must name the bossac found under the Arduino15 data folder,
                        // where the static constructor copied it.
                        Assert.Contains("bossac : " + Path.Combine(Ui.Config, "data", "Arduino15"), Ui.Field<TextBox>(d, "txtLog").Text);

                        Ui.Click(Ui.Field<Button>(d, "btnBrowse"));
                        Form browse = null;
                        // The browse window is the first visible form whose type is named
                        // DialogForm. Its controls are flattened one level so that the plain
                        // editable ComboBox and the Open button, with its ampersand dropped, can
                        // be reached.
                        await Ui.Until(() => (browse = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "DialogForm" && x.Visible)) != null);
                        var all = browse.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).ToList();
                        all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = Path.Combine(last, "Tormerel_4_33_iot_v1.9.0.bin");
                        Ui.Click(all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open"));
                        // Picking 1.9.0 while 1.10.0 sits in the same folder must log F_Newer with
                        // the newer name, yet the chosen file stays in txtFile.
                        await Ui.Until(() => Ui.Field<TextBox>(d, "txtLog").Text.Contains(Lang.T("F_Newer", "Tormerel_4_33_iot_v1.10.0.bin")));
                        Assert.Equal(Path.Combine(last, "Tormerel_4_33_iot_v1.9.0.bin"), Ui.Field<TextBox>(d, "txtFile").Text);
                        await Ui.Close(d);

                        // Points the private firmwareFolder at an empty folder by reflection; with
                        // nothing there, the dialog must fall back to the image beside the
                        // executable.
                        typeof(MainForm).GetField("firmwareFolder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, empty);
                        d = await OpenFirmware(f);
                        Assert.Equal(shipped, Ui.Field<TextBox>(d, "txtFile").Text);
                        await Ui.Close(d);
                    });
                }
            }
            finally { Directory.Delete(beside, true); }
        }

        /// <summary>
        /// Runs one full flash. The confirmation must name the file and /dev/ttyACM0, and the final
        /// text, awaited for up to 120000 ms, must be F_Done. The whole log serves as the failure
        /// message, so a failed flash shows its steps.
        /// </summary>
        private static async Task<string> Flash(Form d, string file)
        {
            Ui.Field<TextBox>(d, "txtFile").Text = file;
            Ui.Click(Ui.Field<Button>(d, "btnFlash"));
            Assert.Equal(Lang.T("F_Confirm", Path.GetFileName(file), "/dev/ttyACM0"), await Ui.Answer(DialogResult.Yes));
            string done = await Ui.Answer(DialogResult.OK, 120000);
            Assert.True(done == Lang.T("F_Done"), Ui.Field<TextBox>(d, "txtLog").Text);
            return Ui.Field<TextBox>(d, "txtLog").Text;
        }

        [Fact]
        public void ProgramKeepsTheSettings_MainWindowReconnects_MissingThingsGiveTheirBoxes()
        {
            string dir = Path.Combine(Ui.Config, "fw-flash");
            string v160 = Image(dir, "Tormerel_4_33_iot_v1.6.0.bin", "1.6.0"), v141 = Image(dir, "Tormerel_4_33_iot_v1.4.1.bin", "1.4.1");
            using (var module = new StandIn("--mode", "3", "--ap", "10.77.0.15", "--router", "10.77.1.50", "--networks", "home/secret/-48/6/4", "--saved", "home/secret"))
            {
                Ui.WriteSettings("Port=/dev/ttyACM0", "FirmwareFolder=" + dir);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    // Angles 40 and 140 are stored on the module before flashing; the F_Settings
                    // line and the later numOpen check prove they were read before the flash and
                    // written back after it.
                    Ui.Find<NumericUpDown>(f, "numOpen").Value = 40;
                    Ui.Find<NumericUpDown>(f, "numClose").Value = 140;
                    Ui.Click(f, "btnAngles");
                    await Ui.Until(() => Ui.Console(f).Contains("< :CRAF;140;#"));

                    Form d = await OpenFirmware(f);
                    string log = await Flash(d, v160);
                    // The log must show the settings read (mode 3, angles 40 and 140, network
                    // home), the bootloader found on /dev/ttyACM1 while the module had been on
                    // /dev/ttyACM0, the module back on ttyACM0 with 1.6.0, and the mode and
                    // network restored.
                    foreach (string line in new[] { Lang.T("F_Settings", 3, 40, 140, Lang.T("F_SetBox", "home", "")), Lang.T("F_BootPort", "/dev/ttyACM1"),
                        Lang.T("F_OnPort", "/dev/ttyACM0"), Lang.T("F_NewFw", "1.6.0"), Lang.T("F_RestoreMode", 3, ":IMES;mode 3 enregistre;#"),
                        Lang.T("F_RestoreBox", "home", ":WSET;OK;#"), Lang.T("F_RejoinBox") })
                        Assert.Contains(line, log);
                    Assert.Equal(100, Ui.Field<ProgressBar>(d, "progress").Value);
                    module.Expect("restarted");
                    await Ui.Close(d);
                    // Once the dialog closes, the main window must reconnect by itself and show
                    // the new firmware and mode 3.
                    await Ui.Until(() => Ui.Find<Label>(f, "lblDevice").Text.Contains("Firmware 1.6.0") && Ui.Find<Label>(f, "lblMode").Text == Lang.T("Mode3"));
                    await Ui.Until(() => Ui.Find<NumericUpDown>(f, "numOpen").Value == 40);
                    // A direct TCP exchange with the router address checks that the module
                    // rejoined network home.
                    Assert.StartsWith(":WGST;2;home;10.77.1.50;", new CalibLightTcp("10.77.1.50", 80).Exchange(":WGST;#", 3000));

                    d = await OpenFirmware(f);
                    // Going down to 1.4.1, the network comes back through the F_RestoreCswi path,
                    // whose answer announces a restart, instead of the F_RestoreBox path seen with
                    // 1.6.0.
                    Assert.Contains(Lang.T("F_RestoreCswi", "home", ":IMES;WiFi home enregistre, redemarrage;#"), await Flash(d, v141));
                    module.Expect("restarted");
                    Ui.Click(Ui.Field<Button>(d, "btnRefresh"));
                    await Task.Delay(300);

                    // Each case must end in its own box, answered No: a name without a version
                    // gives F_OddName, a missing file F_ChooseBin, bossac moved away F_NoBossac,
                    // and an unplugged module with refreshed ports F_ChoosePort. The unplug comes
                    // last because the module is not plugged back, and bossac is restored right
                    // after its case.
                    foreach (var c in new[] { Tuple.Create(Image(dir, "odd.bin"), "F_OddName"), Tuple.Create(dir + "/none.bin", "F_ChooseBin"), Tuple.Create(v141, "F_NoBossac"), Tuple.Create(v141, "F_ChoosePort") })
                    {
                        if (c.Item2 == "F_NoBossac") File.Move(Bossac, Bossac + ".away");
                        if (c.Item2 == "F_ChoosePort")
                        {
                            module.Control("unplug");
                            Ui.Click(Ui.Field<Button>(d, "btnRefresh"));
                        }
                        Ui.Field<TextBox>(d, "txtFile").Text = c.Item1;
                        Ui.Click(Ui.Field<Button>(d, "btnFlash"));
                        Assert.Equal(Lang.T(c.Item2), await Ui.Answer(DialogResult.No));
                        if (c.Item2 == "F_NoBossac") File.Move(Bossac + ".away", Bossac);
                    }
                    await Ui.Close(d);
                }, 300);
            }
        }

        [Fact]
        public void VersionOf_ReadsTheVersionOfAFirmwareNameOnly()
        {
            // A one-number version such as v7 becomes 7.0. Name and extension match in any case,
            // with other words allowed before the V, while a trailing .bak, another file family or
            // null give null. The null is wrapped in an object array so that it is passed as one
            // argument.
            Assert.Equal(new Version(7, 0), Ui.Call(typeof(FirmwareForm), "VersionOf", "/x/Tormerel_4_33_iot_v7.bin"));
            Assert.Equal(new Version(1, 5, 2), Ui.Call(typeof(FirmwareForm), "VersionOf", "TORMEREL_4_33_IOT_beta_V1.5.2.BIN"));
            Assert.Null(Ui.Call(typeof(FirmwareForm), "VersionOf", "Tormerel_4_33_iot_v1.5.2.bin.bak"));
            Assert.Null(Ui.Call(typeof(FirmwareForm), "VersionOf", "CalibLight_v1.5.2.bin"));
            Assert.Null(Ui.Call(typeof(FirmwareForm), "VersionOf", new object[] { null }));
        }

        [Fact]
        public void WaitForPort_PrefersTheOriginalPort_ThenTheBootloaderOne_ElseNothing()
        {
            using (new StandIn())
            using (new StandIn("--serial", "/dev/ttyACM1"))
                Ui.Run(() =>
                {
                    using (var d = new FirmwareForm(null, null, null))
                    {
                        // The arguments are the original port, the bootloader port and a timeout.
                        // The original is taken when present, else the bootloader one; when
                        // neither appears within 2000 ms, the result is null.
                        Assert.Equal("/dev/ttyACM0", Ui.Call(d, "WaitForPort", "/dev/ttyACM0", "/dev/ttyACM1", 3000));
                        Assert.Equal("/dev/ttyACM1", Ui.Call(d, "WaitForPort", "/dev/ttyACM7", "/dev/ttyACM1", 3000));
                        Assert.Null(Ui.Call(d, "WaitForPort", "/dev/ttyACM7", "/dev/ttyACM8", 2000));
                    }
                    return Task.CompletedTask;
                });
        }

        [Fact]
        public void ReadSettings_SplitsCrwiAtTheFirstSemicolon_TakesTheStaticAddressFromWgst_KeepsNoWifiWithoutARouter()
        {
            // Runs twice: once with a saved network whose password holds a semicolon, plus a
            // static address, and once with no saved network.
            foreach (bool router in new[] { true, false })
                using (new StandIn(router ? new[] { "--saved", "home/pa;ss" } : new string[0]))
                {
                    using (var serial = new CalibLightSerial())
                    {
                        serial.Connect("/dev/ttyACM0", 115200);
                        // The command carries address, mask, gateway, gateway, while the settings
                        // are checked as StaticIp, StaticGw, StaticMask, so each value must land
                        // in its own field whatever the order.
                        if (router) serial.Query(":WSIP;10.77.1.51;255.255.0.0;10.77.1.1;10.77.1.1;#");
                    }
                    Ui.Run(() =>
                    {
                        using (var d = new FirmwareForm(null, null, null))
                        {
                            object st = Ui.Call(d, "ReadSettings", "/dev/ttyACM0");
                            Assert.Equal(router, Ui.Field<bool>(st, "Wifi"));
                            // With no saved network, Wifi is false and all five strings stay null.
                            // "pa;ss" proves the password answer is split only at its first
                            // semicolon. Mode is 2 in both runs, as no --mode is given.
                            Assert.Equal(router ? new[] { "home", "pa;ss", "10.77.1.51", "10.77.1.1", "255.255.0.0" } : new string[5],
                                new[] { "Ssid", "Pwd", "StaticIp", "StaticGw", "StaticMask" }.Select(n => Ui.Field<string>(st, n)));
                            Assert.Equal(2, Ui.Field<int?>(st, "Mode"));
                        }
                        return Task.CompletedTask;
                    });
                }
        }
    }
}
