/*
 * Drives the WiFi dialog of the real main window end to end against StandIn modules: reading the
 * status, scanning, saving with field checks, forgetting, switching to the router address and
 * filling in saved networks. It also calls ParseStatus and ReadStatic directly and checks the
 * WifiStore file. Ui writes settings and runs each scenario on the form thread. StandIn network
 * arguments take the form 'ssid/password/rssi/channel/security', and '--saved' takes
 * 'ssid/password'. Tests in which the module restarts pass a longer limit, 180, after the lambda.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalibLightControl.Tests
{
    /// <summary>The local WiFi dialog, opened from the main window, against the module stand-in.</summary>
    public class WifiTests
    {
        /// <summary>
        /// A settings line that selects the USB serial port the tests expect.
        /// </summary>
        private const string Usb = "Port=/dev/ttyACM0";
        private static readonly string[] Home = { "--ap", "10.77.0.15", "--router", "10.77.1.50", "--networks", "home/secret/-48/6/4" };

        private static string[] With(params string[] more) { return Home.Concat(more).ToArray(); }

        /// <summary>Opens "Local WiFi..." and waits for the module's status.</summary>
        private static async Task<Form> OpenWifi(MainForm f)
        {
            Form wf = await Ui.Open<WifiForm>(f, "btnWifiLocal");
            // The label shows '...' until the first status reply arrives, so a change means the
            // status has been read.
            await Ui.Until(() => Ui.Field<Label>(wf, "lblState").Text != "...");
            return wf;
        }

        [Fact]
        public void StatusShowsStateAndReason_OverWifiTheMacIsRemembered_OldFirmwareIsSaid()
        {
            // The saved password 'wrong' does not match the visible network's 'secret'. The status
            // is therefore state 3, with failure reason 2 and the raw code 15 shown in brackets.
            using (new StandIn(With("--saved", "home/wrong")))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Form wf = await OpenWifi(f);
                    Assert.Equal(Lang.T("W_State3", "home", "\r\n" + Lang.T("W_Fail2") + " [15]"), Ui.Field<Label>(wf, "lblState").Text);
                    Assert.Equal("home", Ui.Field<ComboBox>(wf, "cmbSsid").Text);
                    await Ui.Close(wf);

                    // The main window is then moved to WiFi at the access-point address, where the
                    // dialog also learns the module's MAC.
                    Ui.Click(f, "btnConnect");
                    Ui.Find<RadioButton>(f, "rbWifi").Checked = true;
                    Ui.Find<TextBox>(f, "txtHost").Text = "10.77.0.15";
                    await Ui.Connect(f);
                    wf = await OpenWifi(f);
                    // The MAC arrives later than the status, so it is polled for separately.
                    await Ui.Until(() => Ui.Field<string>(wf, "moduleMac") != null);
                    Assert.Equal("A8:61:0A:4C:00:01", Ui.Field<string>(wf, "moduleMac"));
                    await Ui.Close(wf);
                });
            }
            // With firmware 1.4.1 the dialog says the firmware is too old and keeps Save and Scan
            // disabled.
            using (new StandIn("--version", "1.4.1"))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Form wf = await OpenWifi(f);
                    Assert.Equal(Lang.T("W_OldFw"), Ui.Field<Label>(wf, "lblState").Text);
                    Assert.False(Ui.Field<Button>(wf, "btnSave").Enabled || Ui.Field<Button>(wf, "btnScan").Enabled);
                    await Ui.Close(wf);
                });
            }
        }

        [Fact]
        public void ScanListsDecodedNetworksOnce_AddsSavedOnes_SaysWhenNoneOrFailed()
        {
            Ui.WriteSettings(Usb);
            WifiStore.Save(new SavedWifi { Ssid = "office", Password = "pw" });
            // The first run has a duplicated 'home' entry and a name containing a space, '#' and
            // 'é'; the second run has no visible networks. In both runs the stored 'office'
            // network is listed after the scan results.
            foreach (string networks in new[] { "home/secret/-48/6/4;home/secret/-48/6/4;Café #2/x/-70/11/0", "" })
                using (var module = new StandIn("--networks", networks))
                    Ui.WithMainForm(async f =>
                    {
                        await Ui.Connect(f);
                        Form wf = await OpenWifi(f);
                        var ssid = Ui.Field<ComboBox>(wf, "cmbSsid");
                        var state = Ui.Field<Label>(wf, "lblState");
                        Ui.Click(Ui.Field<Button>(wf, "btnScan"));
                        if (networks.Length > 0)
                        {
                            // Duplicates are removed, so two networks are found. Labels give name,
                            // RSSI, channel and security, with code 4 shown as WPA2 and 0 as open.
                            await Ui.Until(() => state.Text == Lang.T("W_ScanFound", 2));
                            Assert.Equal(new[] { Lang.T("W_NetLabel", "home", "-48", "6", "WPA2"), Lang.T("W_NetLabel", "Café #2", "-70", "11", Lang.T("W_Open")), "office" },
                                ssid.Items.Cast<string>());
                        }
                        else
                        {
                            await Ui.Until(() => state.Text == Lang.T("W_ScanNone"));
                            Assert.Equal(new[] { "office" }, ssid.Items.Cast<string>());
                            // After the unplug, the next scan reports a failure rather than an
                            // empty result. The delay lets the unplug take effect before the
                            // click.
                            module.Control("unplug");
                            await Task.Delay(500);
                            Ui.Click(Ui.Field<Button>(wf, "btnScan"));
                            await Ui.Until(() => state.Text == Lang.T("W_ScanFail0"));
                        }
                        await Ui.Close(wf);
                    });
        }

        [Fact]
        public void SaveChecksTheFields_StoresTheNetwork_AndFollowsTheRestartOverUsb()
        {
            using (new StandIn(Home))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Form wf = await OpenWifi(f);
                    var state = Ui.Field<Label>(wf, "lblState");
                    Assert.Equal(Lang.T("W_State0"), state.Text);
                    // 33 characters is longer than the 32 an SSID allows, so the save stops with
                    // W_SsidTooLong.
                    Ui.Field<ComboBox>(wf, "cmbSsid").Text = new string('x', 33);
                    Ui.Click(Ui.Field<Button>(wf, "btnSave"));
                    await Ui.Until(() => state.Text == Lang.T("W_SsidTooLong"));
                    Ui.Field<ComboBox>(wf, "cmbSsid").Text = "home";
                    Ui.Field<TextBox>(wf, "txtPass").Text = "secret";
                    Ui.Field<CheckBox>(wf, "chkStatic").Checked = true;
                    Ui.Field<TextBox>(wf, "txtIp").Text = "10.77.1.51";
                    Ui.Field<TextBox>(wf, "txtGw").Text = "10.77.2.1";
                    Ui.Click(Ui.Field<Button>(wf, "btnSave"));
                    await Ui.Until(() => state.Text == Lang.T("W_IpNotInGw"));
                    Ui.Field<TextBox>(wf, "txtGw").Text = "10.77.1.1";
                    Ui.Click(Ui.Field<Button>(wf, "btnSave"));
                    // Over USB the save asks for confirmation; Ui.Answer returns the question and
                    // accepts it. The module then restarts, so the wait allows 60 s and matches
                    // only the first 20 characters before the full text is compared.
                    Assert.Equal(Lang.T("W_ConfirmUsb", "home"), await Ui.Answer());
                    await Ui.Until(() => state.Text.StartsWith(Lang.T("W_State2", "home", "10.77.1.51", "-48").Substring(0, 20)), 60000);
                    Assert.Equal(Lang.T("W_State2", "home", "10.77.1.51", "-48"), state.Text);
                    Assert.True(Ui.Field<Button>(wf, "btnUse").Enabled);
                    // The console shows that the USB link reconnected by itself after the restart.
                    Assert.Contains(Lang.T("Reconnected", "/dev/ttyACM0"), Ui.Console(f));
                    SavedWifi saved = WifiStore.Find("home");
                    // The stored entry keeps the password and the static settings used for the
                    // save.
                    Assert.Equal(new[] { "secret", "10.77.1.51", "10.77.1.1" }, new[] { saved.Password, saved.StaticIp, saved.Gateway });
                    await Ui.Close(wf);
                }, 180);
            }
        }

        [Fact]
        public void ForgetClearsTheRouterAndFollowsTheRestart()
        {
            using (new StandIn(With("--saved", "home/secret")))
            {
                Ui.WriteSettings(Usb);
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Form wf = await OpenWifi(f);
                    Assert.Equal("home", Ui.Field<ComboBox>(wf, "cmbSsid").Text);
                    Ui.Click(Ui.Field<Button>(wf, "btnForget"));
                    // Confirming with Yes makes the module drop its router network and restart.
                    // Back in state 0, the SSID box is empty.
                    Assert.Equal(Lang.T("W_ConfirmForget"), await Ui.Answer(DialogResult.Yes));
                    await Ui.Until(() => Ui.Field<Label>(wf, "lblState").Text == Lang.T("W_State0"), 60000);
                    Assert.Equal("", Ui.Field<ComboBox>(wf, "cmbSsid").Text);
                    await Ui.Close(wf);
                }, 180);
            }
        }

        private static void PcAddress(string verb)
        {
            Process.Start("ip", "addr " + verb + " 10.77.1.10/24 dev clc-pc0").WaitForExit();
        }

        [Fact]
        public void UseThisAddressConnectsToTheRouterAddress_OrSaysThePcIsElsewhere()
        {
            using (new StandIn(Home))
            {
                // Here the link is WiFi to the access point, so the save asks a WiFi-specific
                // confirmation and the module then reports its router address.
                Ui.WriteSettings("Link=WiFi", "Host=10.77.0.15");
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Form wf = await OpenWifi(f);
                    Ui.Field<ComboBox>(wf, "cmbSsid").Text = "home";
                    Ui.Field<TextBox>(wf, "txtPass").Text = "secret";
                    Ui.Click(Ui.Field<Button>(wf, "btnSave"));
                    Assert.Equal(Lang.T("W_ConfirmWifi", "home"), await Ui.Answer());
                    await Ui.Until(() => Ui.Field<Label>(wf, "lblState").Text == Lang.T("W_OnRouter", "10.77.1.50"), 60000);
                    // Clicking btnUse reconnects the main window to the router address 10.77.1.50.
                    Ui.Click(Ui.Field<Button>(wf, "btnUse"));
                    await Ui.Until(() => Ui.Console(f).Contains(Lang.T("ConnectedWifi", "10.77.1.50")));
                }, 180);
            }
            using (new StandIn(With("--saved", "home/secret")))
            {
                Ui.WriteSettings(Usb);
                PcAddress("del");
                try
                {
                    Ui.WithMainForm(async f =>
                    {
                        await Ui.Connect(f);
                        Form wf = await OpenWifi(f);
                        Ui.Click(Ui.Field<Button>(wf, "btnUse"));
                        Assert.Equal(Lang.T("OnRouter", "10.77.1.50", "10.77.0.1"), await Ui.Answer());
                    });
                }
                finally { PcAddress("add"); }
            }
        }

        [Fact]
        public void ApplySaved_FillsAKnownNetwork_ClearsWhatItFilled_KeepsATypedPassword()
        {
            using (new StandIn(Home))
            {
                Ui.WriteSettings(Usb);
                WifiStore.Save(new SavedWifi { Ssid = "home", Password = "secret", StaticIp = "10.77.1.51", Gateway = "10.77.1.1" });
                // The saved password does not appear as plain text in wifi.dat.
                Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(Ui.Config, "CalibLightControl", "wifi.dat")));
                Ui.WithMainForm(async f =>
                {
                    await Ui.Connect(f);
                    Form wf = await OpenWifi(f);
                    ComboBox ssid = Ui.Field<ComboBox>(wf, "cmbSsid");
                    TextBox pass = Ui.Field<TextBox>(wf, "txtPass"), ip = Ui.Field<TextBox>(wf, "txtIp"), gw = Ui.Field<TextBox>(wf, "txtGw");
                    Func<string[]> fields = () => new[] { ssid.Text, pass.Text, ip.Text, gw.Text, Ui.Field<CheckBox>(wf, "chkStatic").Checked.ToString() };
                    Assert.Equal(new[] { "home", "secret", "10.77.1.51", "10.77.1.1", "True" }, fields());
                    // Typing an unknown SSID clears the password and static fields that were
                    // filled from the saved entry.
                    ssid.Text = "other";
                    Assert.Equal(new[] { "other", "", "", "", "False" }, fields());
                    pass.Text = "typed";
                    // Clearing the selection first makes selecting 'home' again raise a change.
                    // The typed password is kept, while the static fields are filled again.
                    ssid.SelectedIndex = -1;
                    ssid.SelectedItem = "home";
                    Assert.Equal(new[] { "home", "typed", "10.77.1.51", "10.77.1.1", "True" }, fields());
                    await Ui.Close(wf);
                });
            }
        }

        private static object ParseStatus(string reply)
        {
            // ParseStatus is reached by name on the WifiForm type through Ui.Call.
            return Ui.Call(typeof(WifiForm), "ParseStatus", reply);
        }

        [Fact]
        public void ParseStatus_ReadsEveryField_StaticOnlyWhenFlagged_NullForAnotherFrame()
        {
            // WGST values in order are state, SSID, IP, RSSI, access-point IP, reason, raw reason,
            // static flag, static IP, gateway and mask. The static values are kept only when the
            // flag is 1. A non-numeric state reads as 0, and another frame or null gives null.
            object st = ParseStatus(":WGST;3;home;0.0.0.0;0;10.77.0.15;2;15;1;10.77.1.51;10.77.1.1;255.255.255.0;#");
            Assert.Equal(new object[] { 3, "home", "0.0.0.0", 0, "10.77.0.15", 2, 15, true, "10.77.1.51", "10.77.1.1" },
                new[] { "State", "Ssid", "Ip", "Rssi", "ApIp", "Reason", "RawReason", "Static", "StaticIp", "StaticGw" }.Select(n => Ui.Field<object>(st, n)));
            st = ParseStatus(":WGST;2;home;10.77.1.50;-48;10.77.0.15;0;0;0;10.77.1.51;10.77.1.1;#");
            Assert.False(Ui.Field<bool>(st, "Static"));
            Assert.Equal("", Ui.Field<string>(st, "StaticIp"));
            Assert.Equal(0, Ui.Field<int>(ParseStatus(":WGST;x;#"), "State"));
            Assert.Null(ParseStatus(":IMES;commande inconnue WGST;#"));
            Assert.Null(ParseStatus(null));
        }

        [Fact]
        public void ReadStatic_WantsTwoIpv4Addresses_OnTheRoutersNetwork_OffTheAccessPointOne()
        {
            Ui.Run(() =>
            {
                using (var wf = new WifiForm(new CalibLightTcp(Ui.DefaultHost, 80), null, null))
                    foreach (var c in new[]
                    {
                        new[] { "10.77.1.51", "10.77.1.1", null },
                        new[] { "10.77.1.300", "10.77.1.1", Lang.T("W_BadIp", "10.77.1.300") },
                        new[] { "10.77.1.51", "fe80::1", Lang.T("W_BadIp", "fe80::1") },
                        new[] { "10.77.2.51", "10.77.1.1", Lang.T("W_IpNotInGw") },
                        new[] { "10.77.1.1", "10.77.1.1", Lang.T("W_IpNotInGw") },
                        new[] { "10.77.1.255", "10.77.1.1", Lang.T("W_IpNotInGw") },
                        new[] { "192.168.4.20", "192.168.4.1", Lang.T("W_IpConflict") },
                    })
                    {
                        Ui.Field<TextBox>(wf, "txtIp").Text = c[0];
                        Ui.Field<TextBox>(wf, "txtGw").Text = c[1];
                        // ReadStatic fills its three out parameters through the args array. The
                        // third is the error message, and it is null when the pair is accepted.
                        var args = new object[3];
                        bool ok = (bool)Ui.Call(wf, "ReadStatic", args);
                        Assert.Equal(c[2] == null, ok);
                        Assert.Equal(c[2], args[2]);
                    }
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void WifiStore_NewestFirst_TenAtMost_NoDuplicates_DropsWhatCannotBeDecrypted()
        {
            Ui.WriteSettings();
            // Twelve saves, then net5 again: the list keeps the newest ten, moves net5 to the
            // front with its new password, and drops net0 and net1.
            for (int i = 0; i < 12; i++) WifiStore.Save(new SavedWifi { Ssid = "net" + i, Password = "pw" + i });
            WifiStore.Save(new SavedWifi { Ssid = "net5", Password = "new" });
            var list = WifiStore.Load();
            Assert.Equal(new[] { "net5", "net11", "net10", "net9", "net8", "net7", "net6", "net4", "net3", "net2" }, list.Select(w => w.Ssid));
            Assert.Equal("new", list[0].Password);
            string file = Path.Combine(Ui.Config, "CalibLightControl", "wifi.dat");
            // An appended line whose password part cannot be decrypted is ignored by Find, and
            // Load still returns ten entries.
            File.AppendAllText(file, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("elsewhere")) + "|AAAAAAAAAAAAAAAAAAAAAA==||\n");
            Assert.Null(WifiStore.Find("elsewhere"));
            Assert.Equal(10, WifiStore.Load().Count);
        }
    }
}
