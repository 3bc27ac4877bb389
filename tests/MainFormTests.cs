using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalibLightControl.Tests
{
    /// <summary>The main window's jobs, driven as a user does, against the module stand-in.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Settings lines for a USB port, the WiFi link and the module's access-point address.
        /// </summary>
        private const string Usb = "Port=/dev/ttyACM0", Wifi = "Link=WiFi", Host = "Host=10.77.0.15";

        [Fact]
        public void StartsWithThreeTabsInTheSavedLanguage()
        {
            // Each entry is a language code followed by the three tab titles expected in that
            // language.
            foreach (var lang in new[] { new[] { "en", "Control", "Connection", "Settings" }, new[] { "fr", "Contrôle", "Connexion", "Configuration" } })
            {
                Ui.WriteSettings("Lang=" + lang[0]);
                Ui.WithMainForm(async f =>
                {
                    await Task.Delay(100);
                    var tabs = Ui.Find<TabControl>(f, "tabMain").TabPages.Cast<TabPage>().Select(t => t.Text).ToArray();
                    Assert.Equal(lang.Skip(1).ToArray(), tabs);
                    Assert.Equal("CalibLight Control V1.3.3", f.Text);
                    Assert.Contains("CalibLight Control V1.3.3", Ui.Console(f));
                });
            }
            // Resets the language so that later tests compare English texts.
            Lang.Set("en");
        }

        [Fact]
        public void RefreshSortsPortsByNumber_KeepsTheChoice_SaysWhenThereIsNone()
        {
            Ui.WriteSettings();
            // Created outside a using block because the test disposes them itself midway, to make
            // the ports vanish.
            var nine = new StandIn("--serial", "/dev/ttyACM9");
            var ten = new StandIn("--serial", "/dev/ttyACM10");
            Ui.WithMainForm(async f =>
            {
                var ports = Ui.Find<ComboBox>(f, "cboPort");
                // Sorted by number, ttyACM9 comes before ttyACM10; plain text order would put
                // ttyACM10 first, since "1" sorts before "9".
                Assert.Equal(new[] { "/dev/ttyACM9", "/dev/ttyACM10" }, ports.Items.Cast<PortInfo>().Select(p => p.Name));
                // Selecting the second port before a refresh checks that the choice survives the
                // rebuilt list.
                ports.SelectedIndex = 1;
                Ui.Click(f, "btnRefresh");
                await Task.Delay(300);
                Assert.Equal("/dev/ttyACM10", ((PortInfo)ports.SelectedItem).Name);
                nine.Dispose(); ten.Dispose();
                Ui.Click(f, "btnRefresh");
                await Ui.Until(() => Ui.Console(f).Contains(Lang.T("NoComPort")));
                Assert.Empty(ports.Items);
            });
        }

        [Fact]
        public void UsbConnectReadsTheState_SilentPortSaysSo_UnopenablePortGivesTheBox()
        {
            using (var module = new StandIn("--mode", "1"))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    string log = Ui.Console(f);
                    int at = 0;
                    // Each IndexOf starts where the previous command was found, so the six
                    // commands must appear in this order, not merely all appear.
                    foreach (string sent in new[] { ":IVE3;#", ":IDE3;#", ":CGMO;#", ":CGAO;#", ":CGAF;#", ":CFIL;#" })
                        Assert.True((at = log.IndexOf("> " + sent, at)) > 0, sent);
                    Assert.Contains(Lang.T("ConnectedToBaud", "/dev/ttyACM0", 115200), log);
                    Assert.Equal("CalibLight - Arduino nano 33 IoT  -  Firmware 1.5.0 (protocol 3)", Ui.Find<Label>(f, "lblDevice").Text);
                    Assert.Equal(Lang.T("Mode1"), Ui.Find<Label>(f, "lblMode").Text);
                    // Angles 30 and 150 and the bold position 0 are the module's state as read on
                    // connect.
                    Assert.Equal(30, Ui.Find<NumericUpDown>(f, "numOpen").Value);
                    Assert.Equal(150, Ui.Find<NumericUpDown>(f, "numClose").Value);
                    Assert.True(Ui.Find<Button>(f, "btnFil0").Font.Bold);

                    Ui.Click(f, "btnConnect");
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("Disconnected")));
                    // At 9600 baud the window must log UsbNoAnswer within 10000 ms, yet stay
                    // connected, with its button still reading Disconnect.
                    Ui.Find<ComboBox>(f, "cboBaud").SelectedItem = 9600;
                    Ui.Click(f, "btnConnect");
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("UsbNoAnswer")), 10000);
                    Assert.Equal(Lang.T("Disconnect"), Ui.Find<Button>(f, "btnConnect").Text);

                    // Disconnects first, then unplugs, so the next connect finds the port gone and
                    // must show the CannotOpen box and leave the button at Connect.
                    Ui.Click(f, "btnConnect");
                    module.Control("unplug");
                    await Task.Delay(300);
                    Ui.Click(f, "btnConnect");
                    // Only the first 20 characters are compared, because the shown message carries
                    // an error text that the expected one lacks.
                    Assert.StartsWith(Lang.T("CannotOpen", "/dev/ttyACM0", "").Substring(0, 20), await Ui.Answer());
                    Assert.Equal(Lang.T("Connect"), Ui.Find<Button>(f, "btnConnect").Text);
                });
            }
        }

        [Fact]
        public void WifiConnectChecksTheModule_ThenPollsThePosition()
        {
            Ui.WriteSettings(Wifi, Host);
            // There is no serial port, only an access-point address and a description, so the
            // window must connect over WiFi and recognise the description as a Tormerel 4.
            using (new StandIn("--serial", "none", "--ap", "10.77.0.15", "--description", "Tormerel 4 - Calibration module"))
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    string log = Ui.Console(f);
                    Assert.Contains(Lang.T("ConnectedWifi", "10.77.0.15"), log);
                    Assert.Contains("< :WVE3;1.5.0;3;#", log);
                    Assert.Contains(Lang.T("IsTormerel4"), log);
                    Assert.Equal(Lang.T("Mode2"), Ui.Find<Label>(f, "lblMode").Text);

                    // a position changed outside the program shows up with the 5 s poll
                    Assert.Equal(":CFIL;4;#", new CalibLightTcp("10.77.0.15", 80).Exchange(":FIL4;#", 3000));
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("CurrentPosition", 4)), 8000);
                    Assert.True(Ui.Find<Button>(f, "btnFil4").Font.Bold);
                });
        }

        /// <summary>
        /// Switches to WiFi, sets the host and connects; the result is the text of the failure box,
        /// answered OK and awaited for up to 30000 ms.
        /// </summary>
        private static async Task<string> FailedConnect(MainForm f, string host)
        {
            Ui.Find<RadioButton>(f, "rbWifi").Checked = true;
            Ui.Find<TextBox>(f, "txtHost").Text = host;
            Ui.Click(f, "btnConnect");
            return await Ui.Answer(DialogResult.OK, 30000);
        }

        [Fact]
        public void FailedWifiConnectGivesTheDiagnosis()
        {
            Ui.WriteSettings();
            Ui.WithMainForm(async f =>
            {
                Assert.Equal(Lang.T("UnreachableMsg", Ui.DefaultHost, Lang.T("DiagAp", "")), await FailedConnect(f, Ui.DefaultHost));
                Assert.EndsWith(Lang.T("DiagOtherNet", "10.77.0.1, 10.77.1.10", "10.99.0.5"), await FailedConnect(f, "10.99.0.5"));
                Assert.EndsWith(Lang.T("DiagCheck"), await FailedConnect(f, "10.77.1.99"));
                using (new StandIn("--serial", "none", "--ap", "10.77.0.15", "--router", "10.77.1.50",
                    "--networks", "home/secret/-50/6/3", "--saved", "home/secret", "--alpaca", "11111"))
                    Assert.EndsWith(Lang.T("DiagAlpaca", "10.77.1.50:11111 (CalibLight Alpaca)"), await FailedConnect(f, "10.77.1.50"));
                using (new StandIn("--serial", "none", "--ap", "10.77.0.15"))
                    Assert.EndsWith(Lang.T("DiagFound", "10.77.0.15"), await FailedConnect(f, "10.77.1.99"));
                Assert.Equal("10.77.0.15", Ui.Find<TextBox>(f, "txtHost").Text);
            }, 180);
        }

        [Fact]
        public void SearchFillsTheAddress_OffersAMenuForSeveral_SaysWhenNone()
        {
            Ui.WriteSettings(Wifi);
            Ui.WithMainForm(async f =>
            {
                // Three searches are made: one with no module, one with a single module that fills
                // txtHost directly, and one with two modules (the outer one stays up) that offers
                // a menu.
                var status = Ui.Find<Label>(f, "lblStatus");
                Ui.Click(f, "btnSearch");
                await Ui.Until(() => status.Text == Lang.T("NoneFound"));
                using (new StandIn("--serial", "none", "--ap", "10.77.0.15"))
                {
                    Ui.Click(f, "btnSearch");
                    await Ui.Until(() => status.Text.StartsWith(Lang.T("FoundOne", "")));
                    Assert.Equal("10.77.0.15", Ui.Find<TextBox>(f, "txtHost").Text);
                    using (new StandIn("--serial", "none", "--ap", "10.77.0.16", "--router", "10.77.1.51", "--mac", "B0:00:00:00:00:02",
                        "--networks", "home/secret/-50/6/3", "--saved", "home/secret"))
                    {
                        Ui.Click(f, "btnSearch");
                        ContextMenuStrip menu = null;
                        await Ui.Until(() => (menu = Ui.OpenMenu()) != null);
                        Assert.Equal(Lang.T("FoundMany", 2), status.Text);
                        Assert.Equal(2, menu.Items.Count);
                        menu.Items.Cast<ToolStripItem>().Single(i => i.Text.Contains("B0:00:00:00:00:02")).PerformClick();
                        Assert.Equal("10.77.1.51", Ui.Find<TextBox>(f, "txtHost").Text);
                        Assert.StartsWith(Lang.T("Chosen", "10.77.1.51"), status.Text);
                    }
                }
            });
        }

        [Fact]
        public void DisconnectAndLostLinks()
        {
            using (var module = new StandIn("--ap", "10.77.0.15"))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Ui.Click(f, "btnConnect");
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("Disconnected")));
                    // Position buttons are disabled once the window is disconnected.
                    Assert.False(Ui.Find<Button>(f, "btnFil0").Enabled);

                    await Ui.Connect(f);
                    // Unplugging while connected must be noticed without any user action, logging
                    // UsbLost and resetting the button.
                    module.Control("unplug");
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("UsbLost", "")));
                    Assert.Equal(Lang.T("Connect"), Ui.Find<Button>(f, "btnConnect").Text);
                    module.Control("plug");

                    Ui.Find<RadioButton>(f, "rbWifi").Checked = true;
                    Ui.Find<TextBox>(f, "txtHost").Text = "10.77.0.15";
                    await Ui.Connect(f);
                    // With the module silent, three queries 1.5 s apart fail in turn. The third
                    // failed query drops the WiFi link, matching the transport's rule, and the log
                    // names E_NoMoreAnswer with the address.
                    module.Control("silent");
                    for (int i = 0; i < 3; i++)
                    {
                        Ui.Click(f, "btnQTemp");
                        await Task.Delay(1500);
                    }
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("WifiLost", Lang.T("E_NoMoreAnswer", "10.77.0.15"))));
                    Assert.Equal(Lang.T("Connect"), Ui.Find<Button>(f, "btnConnect").Text);
                });
            }
        }

        [Fact]
        public void PositionsFollowTheMode_HighlightTheCurrentOne_AndAreNotResent()
        {
            using (new StandIn())
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Assert.True(Ui.Find<Button>(f, "btnFil2").Enabled && Ui.Find<Button>(f, "btnFil3").Enabled);
                    Assert.False(Ui.Find<Button>(f, "btnFil5").Enabled);
                    Ui.Click(f, "btnFil2");
                    await Ui.Until(() => Ui.Console(f).Contains("< :CFIL;2;#"));
                    Assert.True(Ui.Find<Button>(f, "btnFil2").Font.Bold);
                    Assert.False(Ui.Find<Button>(f, "btnFil0").Font.Bold);
                    // A second click on the current position must log AlreadyAt and send nothing,
                    // so FIL2 is sent only once.
                    Ui.Click(f, "btnFil2");
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("AlreadyAt", 2)));
                    Assert.Equal(1, Ui.Count(Ui.Console(f), "> :FIL2;#"));
                });
            }
        }

        [Fact]
        public void ChangeModeIsReadBack()
        {
            using (new StandIn())
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    // Index 0 of cboMode is mode 1, sent as CSMO;1 and read back into lblMode.
                    Ui.Find<ComboBox>(f, "cboMode").SelectedIndex = 0;
                    Ui.Click(f, "btnMode");
                    await Ui.Until(() => Ui.Find<Label>(f, "lblMode").Text == Lang.T("Mode1"));
                    Assert.Contains("> :CSMO;1;#", Ui.Console(f));
                    Assert.True(Ui.Find<Button>(f, "btnFil5").Enabled);
                    Assert.False(Ui.Find<Button>(f, "btnFil2").Enabled);
                });
            }
        }

        [Fact]
        public void MoveServos_ARefusedAngleIsSaid()
        {
            using (new StandIn())
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    var angle = Ui.Find<NumericUpDown>(f, "numAngle");
                    angle.Value = 45;
                    Ui.Click(f, "btnPosition");
                    // The angle goes out as three digits: 45 becomes 045.
                    await Ui.Until(() => Ui.Console(f).Contains("< :CSPO;045;#"));
                    // the window stops at 180; a wider box lets an angle reach the module's own check
                    angle.Maximum = 200;
                    angle.Value = 200;
                    Ui.Click(f, "btnPosition");
                    // The module refuses 200, and the window must report AngleRefused with that
                    // value.
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("AngleRefused", 200)));
                });
            }
        }

        [Fact]
        public void SaveAnglesAndReadThemBack()
        {
            using (new StandIn())
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    NumericUpDown open = Ui.Find<NumericUpDown>(f, "numOpen"), close = Ui.Find<NumericUpDown>(f, "numClose");
                    open.Value = 40; close.Value = 140;
                    // ServoConfig is logged once the closing-angle answer :CRAF;140 arrives.
                    // Setting both boxes to 1 afterwards makes the read-back visible.
                    Ui.Click(f, "btnAngles");
                    await Ui.Until(() => Ui.Console(f).Contains("< :CRAF;140;#"));
                    Assert.Contains(Lang.T("ServoConfig", 40, 140), Ui.Console(f));
                    open.Value = 1; close.Value = 1;
                    Ui.Click(f, "btnReadAngles");
                    await Ui.Until(() => open.Value == 40 && close.Value == 140);
                });
            }
        }

        [Fact]
        public void CustomCommands_SendOrEnter_EmptyGivesTheBox_WifiCommandsAsk()
        {
            using (new StandIn())
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    var text = Ui.Find<TextBox>(f, "txtCommand");
                    // Lower-case text is sent as the framed, upper-cased :CGMO;#, and the box is
                    // emptied after sending.
                    text.Text = "cgmo";
                    Ui.Click(f, "btnSend");
                    await Ui.Until(() => Ui.Console(f).Contains("> :CGMO;#") && text.Text == "");
                    text.Text = "ctem";
                    // Return in the box sends just as the button does; the key handler is called
                    // by reflection with a Return key event.
                    Ui.Call(f, "txtCommand_KeyDown", text, new KeyEventArgs(Keys.Return));
                    await Ui.Until(() => Ui.Console(f).Contains("< :CTEM;21.5;#"));
                    // Blank input is not sent; it gives the EnterCommand box instead.
                    text.Text = "  ";
                    Ui.Click(f, "btnSend");
                    Assert.Equal(Lang.T("EnterCommand"), await Ui.Answer());
                    // A WiFi command asks first; answering Cancel must send nothing and keep the
                    // text in the box.
                    text.Text = "wclr";
                    Ui.Click(f, "btnSend");
                    Assert.Equal(Lang.T("WifiCmdWarn"), await Ui.Answer(DialogResult.Cancel));
                    await Task.Delay(300);
                    Assert.DoesNotContain(":WCLR", Ui.Console(f));
                    Assert.Equal("wclr", text.Text);
                });
            }
        }

        [Fact]
        public void InformationButtonsUpdateTheirLabels()
        {
            using (new StandIn("--ap", "10.77.0.15"))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    // changed by another client, then read with the buttons
                    var other = new CalibLightTcp("10.77.0.15", 80);
                    other.Exchange(":CSMO;1;#", 3000);
                    other.Exchange(":FIL5;#", 6000);
                    Ui.Find<Label>(f, "lblDevice").Text = "";
                    foreach (string b in new[] { "btnQVersion", "btnQDescription", "btnQPosition", "btnQMode", "btnQTemp" })
                    {
                        Ui.Click(f, b);
                        await Task.Delay(400);
                    }
                    // The temperature is read last; by then the other labels must hold the values
                    // the other client set.
                    await Ui.Until(() => Ui.Find<Label>(f, "lblTemp").Text == Lang.T("Temperature", "21.5"));
                    Assert.Equal("CalibLight - Arduino nano 33 IoT  -  Firmware 1.5.0 (protocol 3)", Ui.Find<Label>(f, "lblDevice").Text);
                    Assert.True(Ui.Find<Button>(f, "btnFil5").Font.Bold);
                    Assert.Equal(Lang.T("Mode1"), Ui.Find<Label>(f, "lblMode").Text);
                });
            }
        }

        [Fact]
        public void HelpFromTheButtonAndF1()
        {
            Ui.WriteSettings();
            Ui.WithMainForm(async f =>
            {
                Ui.Click(f, "btnHelp");
                string help = await Ui.Answer();
                Assert.Contains(":FIL0;#", help);
                Assert.Contains(Lang.T("Pos5"), help);
                Assert.Contains(Lang.T("Mode3"), help);
                // F1 is posted with BeginInvoke because the help box is modal, and it must give
                // the same text as the button.
                f.BeginInvoke(new Action(() => Ui.Call(f, "MainForm_KeyDown", f, new KeyEventArgs(Keys.F1))));
                Assert.Equal(help, await Ui.Answer());
            });
        }

        [Fact]
        public void LanguageAppliesAtOnceAndIsRemembered()
        {
            Ui.WriteSettings("Lang=en");
            try
            {
                Ui.WithMainForm(async f =>
                {
                    // Index 1 is French: titles, status and button text switch at once, and
                    // Lang=fr is written to the settings file. The finally restores English for
                    // later tests.
                    Ui.Find<ComboBox>(f, "cboLanguage").SelectedIndex = 1;
                    await Task.Delay(100);
                    Assert.Equal("Contrôle", Ui.Find<TabControl>(f, "tabMain").TabPages[0].Text);
                    Assert.StartsWith("Déconnecté", Ui.Find<Label>(f, "lblStatus").Text);
                    Assert.Equal("Connecter", Ui.Find<Button>(f, "btnConnect").Text);
                    Assert.Contains("Lang=fr", File.ReadAllText(Ui.SettingsFile));
                });
            }
            finally { Lang.Set("en"); }
        }

        [Fact]
        public void ConsoleHidesShowsClearsColoursAndTrims()
        {
            Ui.WriteSettings();
            Ui.WithMainForm(async f =>
            {
                var console = Ui.Find<RichTextBox>(f, "rtbConsole");
                int width = f.Width;
                // Hiding the console must shrink the window by more than 300 pixels, and showing
                // it again must restore the exact width.
                Ui.Click(f, "btnConsole");
                await Task.Delay(200);
                Assert.False(Ui.Find<Panel>(f, "pnlConsole").Visible);
                Assert.True(f.Width < width - 300);
                Ui.Click(f, "btnConsole");
                await Task.Delay(200);
                Assert.True(Ui.Find<Panel>(f, "pnlConsole").Visible);
                Assert.Equal(width, f.Width);

                // An ordinary :IMES line, an :IMES with commande inconnue, a command answer and a
                // free text line must take DarkOrange, Firebrick, DarkGreen and DimGray in turn.
                foreach (var line in new[] { ":IMES;mode 1 enregistre;#", ":IMES;commande inconnue XX;#", ":CRMO;2;#", "servos 150 -> 30" })
                    Ui.Call(f, "OnLine", line);
                var expected = new[] { Tuple.Create("< :IMES;mode", Color.DarkOrange), Tuple.Create("< :IMES;commande", Color.Firebrick),
                    Tuple.Create("< :CRMO", Color.DarkGreen), Tuple.Create("< servos", Color.DimGray) };
                foreach (var e in expected)
                {
                    // Skips the two-character "< " mark and checks the colour of the next three
                    // characters.
                    console.Select(console.Text.IndexOf(e.Item1) + 2, 3);
                    Assert.Equal(e.Item2.ToArgb(), console.SelectionColor.ToArgb());
                }

                Ui.Click(f, "btnClear");
                await Task.Delay(100);
                Assert.Equal("", console.Text);
                for (int i = 0; i < 3001; i++) Ui.Call(f, "Log", "line " + i);
                Assert.InRange(console.Lines.Length, 2400, 2600);
                Assert.StartsWith("line 500", console.Lines[0].Substring(10));
            }, 300);
        }

        [Fact]
        public void SettingsAreRestoredAtTheNextStart()
        {
            // Settings changed in one window must reappear in the next window opened on the same
            // settings file: the port, baud rate, WiFi choice, host, TCP port, hidden console and
            // the firmware folder written before start.
            using (new StandIn())
            {
                Ui.WriteSettings("FirmwareFolder=/tmp/fw", "Lang=en");
                Ui.WithMainForm(async f =>
                {
                    Ui.Find<ComboBox>(f, "cboBaud").SelectedItem = 57600;
                    Ui.Find<RadioButton>(f, "rbWifi").Checked = true;
                    Ui.Find<TextBox>(f, "txtHost").Text = "10.77.1.50";
                    Ui.Find<NumericUpDown>(f, "numTcpPort").Value = 8080;
                    Ui.Click(f, "btnConsole");
                    await Task.Delay(200);
                });
                Ui.WithMainForm(async f =>
                {
                    await Task.Delay(200);
                    Assert.Equal("/dev/ttyACM0", ((PortInfo)Ui.Find<ComboBox>(f, "cboPort").SelectedItem).Name);
                    Assert.Equal(57600, Ui.Find<ComboBox>(f, "cboBaud").SelectedItem);
                    Assert.True(Ui.Find<RadioButton>(f, "rbWifi").Checked);
                    Assert.Equal("10.77.1.50", Ui.Find<TextBox>(f, "txtHost").Text);
                    Assert.Equal(8080, Ui.Find<NumericUpDown>(f, "numTcpPort").Value);
                    Assert.False(Ui.Find<Panel>(f, "pnlConsole").Visible);
                    Assert.Equal("/tmp/fw", Ui.Field<string>(f, "firmwareFolder"));
                });
            }
        }
    }
}
