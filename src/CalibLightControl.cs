/*
 * Runs a dialog that reads and changes a calibration light module's Wi-Fi settings over an
 * ICalibLink and remembers networks locally. Each exchange is a text command of the form
 * ":CMD;...#" sent through Ask on a worker thread, and its reply is split on ';'. Saving sends the
 * static-address settings first, then the credentials, and FollowReboot then waits for the module
 * to restart and reappear, over USB or by network discovery. WifiStore keeps up to ten networks
 * per user in a file, with passwords protected by DPAPI, and the form uses it to prefill the
 * password and static fields whenever the SSID text matches a stored one. The busy flag makes
 * RefreshStatus and the scan return at once while another exchange runs, and the filling flag
 * keeps programmatic field changes from counting as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

[assembly: AssemblyTitle("CalibLightControl")]
[assembly: AssemblyProduct("CalibLightControl")]
[assembly: AssemblyVersion("1.3.3.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CalibLightControl.Tests")]

namespace CalibLightControl
{
    // ===== Fenetre de configuration Wi-Fi du module =====
    [DesignerCategory("")]
    internal sealed class WifiForm : Form
    {
        /// <summary>
        /// Filled by ParseStatus from a :WGST reply; any field missing from the reply keeps its
        /// zero or empty default.
        /// </summary>
        private sealed class WifiStatus
        {
            /// <summary>
            /// ShowStatus reads State as follows: 2 shows SSID, IP and Rssi and makes Ip the
            /// selected address, 1 is shown in orange and keeps FollowReboot polling, and 3 shows a
            /// failure with Reason and RawReason. Any other value, including 0 from a missing
            /// field, shows the default text.
            /// </summary>
            public int State, Reason, RawReason, Rssi;
            public string Ssid = "", Ip = "", ApIp = "";
            public bool Static;
            public string StaticIp = "", StaticGw = "";
        }

        /// <summary>
        /// Not readonly because FollowReboot replaces it with the link returned by reconnectUsb
        /// after a USB module restarts.
        /// </summary>
        private ICalibLink link;
        private readonly Func<System.Threading.Tasks.Task<ICalibLink>> reconnectUsb;
        /// <summary>
        /// passAuto and staticAuto mean the password or static fields were filled from WifiStore
        /// rather than typed, so ApplySaved may replace or clear them. filling is set while
        /// ApplySaved writes the fields, so the password TextChanged handler does not reset
        /// passAuto.
        /// </summary>
        private bool busy, passAuto, staticAuto, filling;
        /// <summary>
        /// Set by FindMac only for Wi-Fi links. While it is null, FollowReboot accepts any
        /// discovered module; once set, only a module with the same MAC is accepted.
        /// </summary>
        private string moduleMac;
        /// <summary>
        /// Read by the caller after Use closes the dialog with OK. It holds the station IP from a
        /// state-2 status or the router address found after a restart, and is null otherwise.
        /// </summary>
        public string SelectedAddress { get; private set; }

        private readonly Label lblIntro = new Label();
        private readonly Label lblModule = new Label();
        private readonly Label lblSsid = new Label();
        private readonly ComboBox cmbSsid = new ComboBox();
        private readonly Button btnScan = new Button();
        private readonly Label lblPass = new Label();
        private readonly TextBox txtPass = new TextBox();
        private readonly CheckBox chkShow = new CheckBox();
        private readonly CheckBox chkStatic = new CheckBox();
        private readonly TextBox txtIp = new TextBox();
        private readonly TextBox txtGw = new TextBox();
        private readonly Label lblIpHint = new Label();
        private readonly Label lblState = new Label();
        private readonly Button btnSave = new Button();
        private readonly Button btnForget = new Button();
        private readonly Button btnUse = new Button();
        private readonly Button btnClose = new Button();
        /// <summary>
        /// Maps each scan label to its raw SSID, so SelectedSsid returns the real network name when
        /// a label is picked rather than typed.
        /// </summary>
        private readonly Dictionary<string, string> scanItems = new Dictionary<string, string>();

        /// <summary>
        /// reconnectUsb may be null. In that case FollowReboot on a USB link reports that the
        /// module did not come back.
        /// </summary>
        public WifiForm(ICalibLink link, Func<System.Threading.Tasks.Task<ICalibLink>> reconnectUsb, Icon icon)
        {
            this.link = link; this.reconnectUsb = reconnectUsb;
            Text = Lang.T("W_Title"); if (icon != null) Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Font; AutoScaleDimensions = new SizeF(7F, 15F);
            ClientSize = new Size(400, 440);

            lblIntro.SetBounds(12, 10, 376, 64); lblIntro.Text = Lang.T("W_Intro");
            lblModule.SetBounds(12, 76, 376, 18);
            lblModule.Text = Lang.T("W_Module", (link.IsWifi ? "WiFi " : "USB ") + link.Name);
            lblModule.ForeColor = SystemColors.GrayText;
            lblSsid.SetBounds(12, 104, 110, 18); lblSsid.Text = Lang.T("W_Ssid");
            // DropDown style lets the user type an SSID that is not in the list, such as a hidden
            // network.
            cmbSsid.SetBounds(126, 100, 262, 23); cmbSsid.DropDownStyle = ComboBoxStyle.DropDown; cmbSsid.MaxLength = 64;
            cmbSsid.DropDownWidth = 360;
            lblPass.SetBounds(12, 136, 110, 18); lblPass.Text = Lang.T("W_Password");
            txtPass.SetBounds(126, 132, 262, 23); txtPass.MaxLength = 64; txtPass.UseSystemPasswordChar = true;
            chkShow.SetBounds(126, 160, 120, 22); chkShow.Text = Lang.T("W_Show");
            chkShow.CheckedChanged += (s, e) => { txtPass.UseSystemPasswordChar = !chkShow.Checked; };
            btnScan.SetBounds(268, 158, 120, 27); btnScan.Text = Lang.T("W_Scan"); btnScan.Click += btnScan_Click;
            chkStatic.SetBounds(12, 196, 110, 22); chkStatic.Text = Lang.T("W_Static");
            // A user toggle passes true so a gateway can be suggested. The initial call below
            // passes false, so opening the form never fills these fields.
            chkStatic.CheckedChanged += (s, e) => UpdateStaticUi(true);
            txtIp.SetBounds(126, 194, 128, 23); txtGw.SetBounds(260, 194, 128, 23);
            lblIpHint.SetBounds(126, 220, 262, 16); lblIpHint.Text = Lang.T("W_StaticHint");
            lblIpHint.ForeColor = SystemColors.GrayText; lblIpHint.Font = new Font(Font.FontFamily, 7.5F);
            UpdateStaticUi(false);
            lblState.SetBounds(12, 244, 376, 110); lblState.Text = "...";
            btnSave.SetBounds(12, 362, 186, 30); btnSave.Text = Lang.T("W_Save"); btnSave.Click += btnSave_Click;
            btnForget.SetBounds(202, 362, 186, 30); btnForget.Text = Lang.T("W_Forget"); btnForget.Click += btnForget_Click;
            btnUse.SetBounds(12, 398, 186, 30); btnUse.Text = Lang.T("W_Use"); btnUse.Enabled = false;
            // The caller is expected to read SelectedAddress once the dialog returns OK.
            btnUse.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            btnClose.SetBounds(202, 398, 186, 30); btnClose.Text = Lang.T("W_Close"); btnClose.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { lblIntro, lblModule, lblSsid, cmbSsid, lblPass, txtPass, chkShow, btnScan,
                chkStatic, txtIp, txtGw, lblIpHint, lblState, btnSave, btnForget, btnUse, btnClose });
            CancelButton = btnClose;

            // Save inserts the newest network at index 0, so the most recently saved SSID is
            // offered first.
            var known = WifiStore.Load();
            foreach (var w in known) cmbSsid.Items.Add(w.Ssid);
            if (known.Count > 0) cmbSsid.Text = known[0].Ssid;
            cmbSsid.TextChanged += delegate { ApplySaved(); };
            cmbSsid.SelectedIndexChanged += delegate { ApplySaved(); };
            // Once the user types a password, passAuto is cleared, and ApplySaved will no longer
            // overwrite or clear it.
            txtPass.TextChanged += delegate { if (!filling) passAuto = false; };
            ApplySaved();
            // Runs after the form is visible, so the Ask delays do not hold up its display. The
            // MAC lookup runs only after the status query has finished.
            Shown += async delegate { await RefreshStatus(true); await FindMac(); };
        }

        private static WifiStatus ParseStatus(string reply)
        {
            // A null reply or any other prefix yields null, which callers treat as no valid
            // status.
            if (reply == null || !reply.StartsWith(":WGST;")) return null;
            string[] p = reply.Substring(1).TrimEnd('#').Split(';');
            var s = new WifiStatus();
            int v;
            if (p.Length > 1 && int.TryParse(p[1], out v)) s.State = v;
            s.Ssid = p.Length > 2 ? p[2] : "";
            s.Ip = p.Length > 3 ? p[3] : "";
            if (p.Length > 4 && int.TryParse(p[4], out v)) s.Rssi = v;
            s.ApIp = p.Length > 5 ? p[5] : "";
            if (p.Length > 6 && int.TryParse(p[6], out v)) s.Reason = v;
            if (p.Length > 7 && int.TryParse(p[7], out v)) s.RawReason = v;
            s.Static = p.Length > 8 && p[8] == "1";
            // The static address and gateway are read only when the flag field p[8] is exactly
            // "1".
            if (s.Static) { s.StaticIp = p.Length > 9 ? p[9] : ""; s.StaticGw = p.Length > 10 ? p[10] : ""; }
            return s;
        }

        /// <summary>
        /// Only reasons 1 to 5 have text. Any other value gives an empty string, so ShowStatus adds
        /// no reason line.
        /// </summary>
        private static string FailText(int reason)
        {
            return (reason >= 1 && reason <= 5) ? Lang.T("W_Fail" + reason) : "";
        }

        private void ShowStatus(WifiStatus st)
        {
            // Cleared first so that only a state-2 status leaves an address selected.
            SelectedAddress = null;
            switch (st.State)
            {
                case 2:
                    SetState(Lang.T("W_State2", st.Ssid, st.Ip, st.Rssi), Color.DarkGreen);
                    SelectedAddress = st.Ip; break;
                case 1:
                    SetState(Lang.T("W_State1", st.Ssid), Color.DarkOrange); break;
                case 3:
                    // With Reason 2 and RawReason 15, the appended text is a line break, the
                    // W_Fail2 text, then " [15]". With both set to 0, nothing is appended.
                    string reason = FailText(st.Reason).Length > 0 ? "\r\n" + FailText(st.Reason) : "";
                    if (st.RawReason > 0) reason += " [" + st.RawReason + "]";
                    SetState(Lang.T("W_State3", st.Ssid, reason), Color.DarkRed); break;
                default:
                    SetState(Lang.T("W_State0"), SystemColors.ControlText); break;
            }
            btnUse.Enabled = CanUse;
        }

        /// <summary>
        /// An address is known and it is not the host already in use. Any wireless link is cast to
        /// CalibLightTcp here.
        /// </summary>
        private bool CanUse
        {
            get { return SelectedAddress != null && !(link.IsWifi && SelectedAddress == ((CalibLightTcp)link).Host); }
        }

        /// <summary>
        /// Runs link.Query on the thread pool so the UI thread stays responsive. Null is returned
        /// both when the link is disconnected and when the query throws, so callers cannot tell
        /// those two cases apart.
        /// </summary>
        private async System.Threading.Tasks.Task<string> Ask(string command, int timeoutMs = 4000)
        {
            return await System.Threading.Tasks.Task.Run(() => {
                try { return link.IsConnected ? link.Query(command, timeoutMs, true) : null; } catch { return null; }
            });
        }

        /// <summary>
        /// fillFields copies the module's current SSID and static settings into the fields. It is
        /// passed only from the Shown handler.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshStatus(bool fillFields)
        {
            if (busy) return;
            busy = true;
            try
            {
                string reply = await Ask(":WGST;#");
                WifiStatus st = ParseStatus(reply);
                if (st == null)
                {
                    // A reply containing "inconnue" (any case) is treated as the module not
                    // knowing the command. Save, Forget and Scan are then disabled for the rest of
                    // the dialog.
                    if (reply != null && reply.IndexOf("inconnue", StringComparison.OrdinalIgnoreCase) >= 0)
                    { SetState(Lang.T("W_OldFw"), Color.DarkRed); btnForget.Enabled = btnSave.Enabled = btnScan.Enabled = false; }
                    else SetState(Lang.T("W_NoAnswer", link.Name), Color.DarkRed);
                    return;
                }
                ShowStatus(st);
                // Setting cmbSsid.Text fires ApplySaved, which may then prefill the password from
                // the store.
                if (fillFields && st.Ssid.Length > 0) cmbSsid.Text = st.Ssid;
                if (fillFields && st.Static) { txtIp.Text = st.StaticIp; txtGw.Text = st.StaticGw; chkStatic.Checked = true; }
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Looks up the MAC for the link's own host with a 1200 ms discovery. Any failure, or no
        /// matching address, leaves moduleMac null.
        /// </summary>
        private async System.Threading.Tasks.Task FindMac()
        {
            if (!link.IsWifi) return;
            try
            {
                string host = ((CalibLightTcp)link).Host;
                var res = await Background.Run(() => CalibLightTcp.Discover(1200, host));
                if (res.Ok) foreach (DiscoveredModule m in res.Value) if (m.Address == host) moduleMac = m.Mac;
            }
            catch { }
        }

        private void UpdateStaticUi(bool suggest)
        {
            txtIp.Enabled = txtGw.Enabled = chkStatic.Checked;
            if (suggest && chkStatic.Checked && txtGw.Text.Length == 0)
            {
                try
                {
                    foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                        foreach (var gateway in nic.GetIPProperties().GatewayAddresses)
                        {
                            byte[] g = gateway.Address.GetAddressBytes();
                            if (g.Length != 4 || (g[0] == 192 && g[1] == 168 && g[2] == 4) || g[0] == 0) continue;
                            txtGw.Text = gateway.Address.ToString();
                            if (txtIp.Text.Length == 0) txtIp.Text = g[0] + "." + g[1] + "." + g[2] + ".200";
                            return;
                        }
                    }
                }
                catch { }
            }
        }

        private bool ReadStatic(out string ip, out string gw, out string error)
        {
            ip = txtIp.Text.Trim(); gw = txtGw.Text.Trim(); error = null;
            IPAddress ipA, gwA;
            if (!IPAddress.TryParse(ip, out ipA) || ipA.GetAddressBytes().Length != 4) { error = Lang.T("W_BadIp", ip); return false; }
            if (!IPAddress.TryParse(gw, out gwA) || gwA.GetAddressBytes().Length != 4) { error = Lang.T("W_BadIp", gw); return false; }
            byte[] a = ipA.GetAddressBytes(), g = gwA.GetAddressBytes();
            if (!(a[0] == g[0] && a[1] == g[1] && a[2] == g[2]) || a[3] == 0 || a[3] == 255 || a[3] == g[3])
            { error = Lang.T("W_IpNotInGw"); return false; }
            if (a[0] == 192 && a[1] == 168 && a[2] == 4) { error = Lang.T("W_IpConflict"); return false; }
            return true;
        }

        /// <summary>
        /// Called on every SSID text or selection change. If the SSID is not stored, fields that
        /// were auto-filled are cleared. If it is stored, its password and static settings are
        /// filled in, but a typed password is left alone.
        /// </summary>
        private void ApplySaved()
        {
            if (filling) return;
            SavedWifi w = WifiStore.Find(SelectedSsid());
            filling = true;
            try
            {
                if (w == null)
                {
                    if (passAuto) { txtPass.Text = ""; passAuto = false; }
                    if (staticAuto) ClearStatic();
                    return;
                }
                // The stored password is applied only when the box is empty or was already
                // auto-filled, so a password the user typed survives an SSID change.
                if (txtPass.Text.Length == 0 || passAuto) { txtPass.Text = w.Password; passAuto = true; }
                if (!string.IsNullOrEmpty(w.StaticIp))
                {
                    txtIp.Text = w.StaticIp; txtGw.Text = w.Gateway; chkStatic.Checked = true; staticAuto = true;
                }
                else if (staticAuto) ClearStatic();
            }
            finally { filling = false; }
        }

        /// <summary>
        /// Unchecking chkStatic fires UpdateStaticUi(true), but with the box unchecked nothing is
        /// suggested.
        /// </summary>
        private void ClearStatic()
        {
            chkStatic.Checked = false; txtIp.Text = ""; txtGw.Text = ""; staticAuto = false;
        }

        private string SelectedSsid()
        {
            // A string that matches no scan label is taken as a typed SSID.
            string t = cmbSsid.Text.Trim();
            string ssid;
            return scanItems.TryGetValue(t, out ssid) ? ssid : t;
        }

        /// <summary>
        /// Sends WSCN with an 8 s timeout. After the command name, the first reply field is
        /// skipped. Each later field is a comma list: a hex SSID, two values shown in the label,
        /// and an encryption code (0 open, 1 WEP, 2 WPA, any other WPA2). Entries with fewer than
        /// four parts are skipped.
        /// </summary>
        private async void btnScan_Click(object sender, EventArgs e)
        {
            if (busy) return;
            busy = true; btnScan.Enabled = false; Cursor = Cursors.WaitCursor;
            try
            {
                string reply = await Ask(":WSCN;#", 8000);
                if (reply == null || !reply.StartsWith(":WSCN;"))
                {
                    SetState(reply != null ? Lang.T("W_ScanFail", reply) : Lang.T("W_ScanFail0"), Color.DarkRed);
                    return;
                }
                string[] p = reply.Substring(1).TrimEnd('#').Split(';');
                // Captured before the lists are cleared so the same network can be reselected
                // among the new labels.
                string current = SelectedSsid();
                scanItems.Clear(); cmbSsid.Items.Clear();
                string select = null;
                int count = 0;
                for (int i = 2; i < p.Length; i++)
                {
                    string[] f = p[i].Split(',');
                    if (f.Length < 4) continue;
                    string ssid;
                    // An entry whose SSID is not valid hex is skipped.
                    try { ssid = CalibLightTcp.FromHex(f[0]); } catch { continue; }
                    string enc = f[3] == "0" ? Lang.T("W_Open") : f[3] == "1" ? "WEP" : f[3] == "2" ? "WPA" : "WPA2";
                    string label = Lang.T("W_NetLabel", ssid, f[1], f[2], enc);
                    // Only identical labels are dropped. The same SSID with different label values
                    // appears once per variant.
                    if (scanItems.ContainsKey(label)) continue;
                    scanItems[label] = ssid;
                    cmbSsid.Items.Add(label);
                    count++;
                    if (ssid == current) select = label;
                }
                // Stored networks that the scan did not find are appended as plain SSIDs so they
                // can still be chosen.
                foreach (var w in WifiStore.Load())
                    if (!scanItems.ContainsValue(w.Ssid) && !cmbSsid.Items.Contains(w.Ssid))
                        cmbSsid.Items.Add(w.Ssid);
                if (select != null) cmbSsid.SelectedItem = select;
                if (count == 0) SetState(Lang.T("W_ScanNone"), Color.DarkRed);
                else
                {
                    SetState(Lang.T("W_ScanFound", count), Color.DarkGreen);
                    // Opens the list when the previously chosen network was not among the results.
                    if (select == null) cmbSsid.DroppedDown = true;
                }
            }
            finally { busy = false; btnScan.Enabled = true; Cursor = Cursors.Default; }
        }

        private string NoAnswer()
        {
            return link.IsWifi ? Lang.T("W_NoAnswerWifi", link.Name) : Lang.T("W_NoAnswerUsb", link.Name);
        }

        private void SetState(string text, Color color)
        {
            lblState.Text = text; lblState.ForeColor = color;
        }

        // ----- Enregistrer -----
        private async void btnSave_Click(object sender, EventArgs e)
        {
            // Order: validate the input, confirm with the user, store locally, send WSIP, then
            // WSET, then follow the restart. The local store is written before the module has
            // answered.
            string ssid = SelectedSsid();
            if (ssid.Length == 0) { cmbSsid.Focus(); return; }
            // The limit counts UTF-8 bytes, not characters. For example, 17 two-byte characters
            // make 34 bytes and are rejected.
            if (Encoding.UTF8.GetByteCount(ssid) > 32) { SetState(Lang.T("W_SsidTooLong"), Color.DarkRed); return; }
            string pass = txtPass.Text;
            string ip = null, gw = null, err;
            if (chkStatic.Checked && !ReadStatic(out ip, out gw, out err)) { SetState(err, Color.DarkRed); return; }
            string msg = link.IsWifi ? Lang.T("W_ConfirmWifi", ssid) : Lang.T("W_ConfirmUsb", ssid);
            if (MessageBox.Show(this, msg, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            WifiStore.Save(new SavedWifi { Ssid = ssid, Password = pass,
                StaticIp = chkStatic.Checked ? ip : "", Gateway = chkStatic.Checked ? gw : "" });
            // The password box now matches the stored entry, so choosing another SSID may replace
            // it.
            passAuto = true;
            SetBusyUi(true);
            try
            {
                string r1 = await Ask(chkStatic.Checked ? ":WSIP;" + ip + ";255.255.255.0;" + gw + ";" + gw + ";#" : ":WSIP;0;#");
                if (r1 == null || !r1.StartsWith(":WSIP;OK"))
                { SetState(r1 == null ? NoAnswer() : Lang.T("W_ErrorCmd", "WSIP", r1), Color.DarkRed); return; }
                // The SSID and password are hex-encoded, and an empty password is sent as "0". If
                // WSIP failed, WSET is never sent.
                string r2 = await Ask(":WSET;" + CalibLightTcp.ToHex(ssid) + ";" + (pass.Length == 0 ? "0" : CalibLightTcp.ToHex(pass)) + ";#");
                if (r2 == null || !r2.StartsWith(":WSET;OK"))
                { SetState(r2 == null ? NoAnswer() : Lang.T("W_ErrorCmd", "WSET", r2), Color.DarkRed); return; }
                await FollowReboot(Lang.T("W_Saved", ssid));
            }
            finally { SetBusyUi(false); }
        }

        // ----- Oublier -----
        private async void btnForget_Click(object sender, EventArgs e)
        {
            string msg = Lang.T("W_ConfirmForget") + (link.IsWifi ? Lang.T("W_ForgetWifi") : "");
            if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SetBusyUi(true);
            try
            {
                string r = await Ask(":WCLR;#");
                if (r == null || !r.StartsWith(":WCLR;OK"))
                { SetState(r == null ? NoAnswer() : Lang.T("W_ErrorCmd", "WCLR", r), Color.DarkRed); return; }
                // These are cleared only after the module confirms WCLR.
                cmbSsid.Text = ""; txtPass.Text = ""; chkStatic.Checked = false;
                await FollowReboot(Lang.T("W_Forgotten"));
            }
            finally { SetBusyUi(false); }
        }

        /// <summary>
        /// Once busy ends, Use follows CanUse, as in ShowStatus.
        /// </summary>
        private void SetBusyUi(bool on)
        {
            // Both save and forget run this in their finally blocks, so the buttons come back even
            // when an exchange fails.
            busy = on;
            Cursor = on ? Cursors.WaitCursor : Cursors.Default;
            btnSave.Enabled = btnForget.Enabled = btnScan.Enabled = !on;
            btnUse.Enabled = !on && CanUse;
        }

        /// <summary>
        /// Waits up to 90 s, stopping early if the form is disposed. Over USB, it reconnects after
        /// 1.5 s and then polls WGST every 1.5 s until the state is no longer 1. Over Wi-Fi, it
        /// waits 4 s and then repeats discovery, taking the first module reached through a router
        /// whose MAC matches, if one is known.
        /// </summary>
        private async System.Threading.Tasks.Task FollowReboot(string text)
        {
            SetState(text, Color.DarkOrange);
            // Keeps Use off until the module reports a new address.
            SelectedAddress = null;
            DateTime until = DateTime.UtcNow.AddSeconds(90);
            if (!link.IsWifi)
            {
                await System.Threading.Tasks.Task.Delay(1500);
                ICalibLink usb = reconnectUsb != null ? await reconnectUsb() : null;
                if (usb == null) { SetState(Lang.T("W_UsbNotBack"), Color.DarkRed); return; }
                link = usb;
                while (DateTime.UtcNow < until && !IsDisposed)
                {
                    if (!link.IsConnected)
                    {
                        // reconnectUsb is known to be non-null here, because a null callback
                        // already returned above.
                        usb = await reconnectUsb();
                        if (usb == null) { SetState(Lang.T("W_UsbNotBack"), Color.DarkRed); return; }
                        link = usb;
                    }
                    WifiStatus st = ParseStatus(await Ask(":WGST;#", 3000));
                    if (st != null && st.State != 1) { ShowStatus(st); return; }
                    await System.Threading.Tasks.Task.Delay(1500);
                }
                SetState(Lang.T("W_NoAnswerAfter"), Color.DarkRed);
                return;
            }
            CalibLightTcp tcp = (CalibLightTcp)link;
            await System.Threading.Tasks.Task.Delay(4000);
            while (DateTime.UtcNow < until && !IsDisposed)
            {
                List<DiscoveredModule> mods = await System.Threading.Tasks.Task.Run(() => {
                    try { return CalibLightTcp.Discover(1500); } catch { return new List<DiscoveredModule>(); }
                });
                foreach (DiscoveredModule m in mods)
                {
                    // Modules seen only through the access point, or with no router address yet,
                    // are not taken as back.
                    if (m.ViaAccessPoint || m.LocalIp == "0.0.0.0") continue;
                    if (moduleMac != null && !string.Equals(m.Mac, moduleMac, StringComparison.OrdinalIgnoreCase)) continue;
                    SelectedAddress = m.LocalIp;
                    SetState(Lang.T("W_OnRouter", m.LocalIp), Color.DarkGreen);
                    btnUse.Enabled = true;
                    return;
                }
                // Only when the link's host is the default (access-point) address is the module
                // also asked directly. A settled state found this way ends the wait just as on USB.
                if (tcp.Host == CalibLightTcp.DefaultHost)
                {
                    string reply = await System.Threading.Tasks.Task.Run(() => { try { return tcp.Exchange(":WGST;#", 1500); } catch { return null; } });
                    WifiStatus st = ParseStatus(reply);
                    if (st != null && st.State != 1) { ShowStatus(st); return; }
                }
                await System.Threading.Tasks.Task.Delay(2000);
            }
            SetState(Lang.T("W_Lost"), Color.DarkRed);
        }
    }

    // ===== Memoire Wi-Fi =====
    internal sealed class SavedWifi { public string Ssid = "", Password = "", StaticIp = "", Gateway = ""; }

    internal static class WifiStore
    {
        /// <summary>
        /// Must be identical for Protect and Unprotect. A different value makes every stored
        /// password undecodable, and Load then drops those entries.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalibLightControl.wifi");

        /// <summary>
        /// A per-user path, matching the CurrentUser scope of the password protection.
        /// </summary>
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalibLightControl", "wifi.dat"); }
        }

        /// <summary>
        /// Each line holds, separated by '|': the Base64 UTF-8 SSID, the Base64 DPAPI-protected
        /// password (empty if none), the static IP and the gateway. Short lines, empty SSIDs and
        /// later duplicates are skipped. A line whose password cannot be unprotected is dropped
        /// whole, and a file error returns whatever was read before it.
        /// </summary>
        public static List<SavedWifi> Load()
        {
            var list = new List<SavedWifi>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] f = line.Split('|');
                    if (f.Length < 2) continue;
                    try
                    {
                        var w = new SavedWifi { Ssid = FromB64(f[0]) };
                        if (f[1].Length > 0) w.Password = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(f[1]), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                        if (f.Length > 2) w.StaticIp = f[2];
                        if (f.Length > 3) w.Gateway = f[3];
                        if (w.Ssid.Length > 0 && !list.Any(x => x.Ssid == w.Ssid)) list.Add(w);
                    }
                    catch { }  // autre utilisateur/machine : ignore
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Reads the whole file on every call, and ApplySaved calls it on each change of the SSID
        /// text.
        /// </summary>
        public static SavedWifi Find(string ssid)
        {
            if (string.IsNullOrEmpty(ssid)) return null;
            return Load().FirstOrDefault(w => w.Ssid == ssid);
        }

        /// <summary>
        /// Any existing entry for the SSID is removed and the new one is put first. The list is
        /// then cut to ten, so with ten stored, saving a new network drops the oldest. Errors are
        /// swallowed.
        /// </summary>
        public static void Save(SavedWifi w)
        {
            if (w == null || string.IsNullOrEmpty(w.Ssid)) return;
            try
            {
                var list = Load().Where(x => x.Ssid != w.Ssid).ToList();
                list.Insert(0, w);
                if (list.Count > 10) list = list.Take(10).ToList();
                Write(list);
            }
            catch { }
        }

        public static void Forget(string ssid)
        {
            try { Write(Load().Where(x => x.Ssid != ssid).ToList()); } catch { }
        }

        /// <summary>
        /// Rewrites the whole file, protecting each non-empty password again under the current
        /// user.
        /// </summary>
        private static void Write(List<SavedWifi> list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = list.Select(x => ToB64(x.Ssid) + "|" +
                (string.IsNullOrEmpty(x.Password) ? "" : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(x.Password), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser))) + "|" +
                x.StaticIp + "|" + x.Gateway);
            File.WriteAllLines(FilePath, lines.ToArray());
        }

        private static string ToB64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        private static string FromB64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
    }
}
