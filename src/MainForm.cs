/*
 * Controls a calibration light box from a Windows Forms window, over either a serial port or a TCP
 * connection, both handled through the ICalibLink held in link. Connecting runs the blocking
 * Connect through Background.Run, then Attach routes the link's events through Ui onto the UI
 * thread, where OnLine logs each received line and UpdateFromFrame copies mode, angles, position,
 * firmware and temperature into the controls. Commands sent from the controls go through
 * QueryAsync, which snapshots link, runs the query off the UI thread and drops the link on I/O
 * failures. SetDisconnectedUi is the only place that clears link and the device state. A Wi-Fi
 * link is also polled every five seconds, and link, window and language choices persist in a
 * key=value settings file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace CalibLightControl
{
/// <summary>
/// Fenêtre de contrôle du module Calib-light : connexion USB ou Wi-Fi,
/// positions de filtres, mode et angles des servos.
/// </summary>
public class MainForm : Form
{
    /// <summary>Nombre de positions gérées par le boîtier (filtres 0 a 5).</summary>
    private const int PositionCount = 6;
    /// <summary>
    ///  Libellés des modes dans la langue courante : 1 manuel, 2 auto, 3 servos.
    /// </summary>
    private static string ModeText(int m)
    {
        // Only 1 to 3 have translated labels; any other value reported by the box, say 7, is shown
        // as the bare number "7" so an unexpected mode still appears in lblMode.
        return (m >= 1 && m <= 3) ? Lang.T("Mode" + m) : m.ToString();
    }

    /// <summary>
    ///  Libellé d'une position (0 à 5) dans la langue courante.
    /// </summary>
    private static string PositionName(int i)
    {
        // Builds the key "Pos0" to "Pos5" with no range check; the callers loop from 0 to
        // PositionCount - 1.
        return Lang.T("Pos" + i);
    }

    /// <summary>
    /// Ticks every 5000 ms on the UI thread. It is started only after a Wi-Fi connection, and it is
    /// stopped by SetDisconnectedUi and while the Wi-Fi and firmware dialogs are open. PollAsync
    /// also ignores ticks on a serial link.
    /// </summary>
    private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer { Interval = 5000 };
    /// <summary>
    /// Null means disconnected, and the connect button and link controls read that. Asynchronous
    /// code copies this reference first and compares it again after awaiting, so a reply or failure
    /// from a link that has since been replaced does not touch the UI.
    /// </summary>
    private ICalibLink link;
    /// <summary>
    /// True only while the Wi-Fi or firmware dialog is open, so a lost connection during a module
    /// restart is logged as a restart and not as an error.
    /// </summary>
    private bool expectReboot;
    /// <summary>
    /// Null when the mode is unknown. UpdateFilterButtons then enables every filter button instead
    /// of applying the per-mode limits.
    /// </summary>
    private int? currentMode;
    /// <summary>
    /// currentPosition keeps the raw first field of the last :CFIL reply, and ShowCurrentPosition
    /// compares it with "0".."5". The firmware strings feed lblDevice, and tempRaw is kept so
    /// ApplyLanguage can reformat the temperature text.
    /// </summary>
    private string fwVer, fwProto, fwDescription, tempRaw, currentPosition, firmwareFolder;
    /// <summary>
    /// Set for the duration of one poll so a tick that arrives before the previous query returns
    /// does nothing.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Read from settings in LoadSettings and applied by ShowConsole in MainForm_Load; written back
    /// by SaveSettings.
    /// </summary>
    private bool consoleVisible = true;
    /// <summary>
    /// The last status key and its arguments, kept so ApplyLanguage can retranslate lblStatus and
    /// UpdateConnectButton can tell whether the status is one of the disconnected messages.
    /// </summary>
    private string statusKey;
    private object[] statusArgs;
    /// <summary>
    /// True while the language combo is being filled; the combo's change handler returns early
    /// while it is set.
    /// </summary>
    private bool languageInit;
    private IContainer components = null;
    /// <summary>Version de l'application, extraite de l'assembly : Major.Minor.Build.</summary>
    public static string AppVersion
    {
        get
        {
            Version v = typeof(MainForm).Assembly.GetName().Version;
            return v.Major + "." + v.Minor + "." + v.Build;
        }
    }
    /// <summary>
    /// Index i is the button for position i; ShowCurrentPosition, UpdateFilterButtons and the
    /// tooltip loop in ApplyLanguage depend on this order matching the tags "0" to "5".
    /// </summary>
    private Button[] btnFil;
    /// <summary>
    /// EnableCommands toggles exactly these controls. The connect button, the port and host fields,
    /// firmware and language stay outside the list, so they keep their own enabling rules while no
    /// link is open.
    /// </summary>
    private Control[] commandControls;

    public MainForm()
    {
        // Must run first: every control field is null until it has built them.
        InitializeComponent();

        Text = "CalibLight Control V" + AppVersion;
        lblAppVersion.Text = "V" + AppVersion;
        // The tooltip adds the executable's last write time as a build stamp beside the version.
        toolTip.SetToolTip(lblAppVersion,
            "CalibLight Control V" + AppVersion + " (" + System.IO.File.GetLastWriteTime(Application.ExecutablePath).ToString("dd/MM/yyyy HH:mm") + ")");
        // Extracting the icon can throw; the form then keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        btnFil = new Button[] { btnFil0, btnFil1, btnFil2, btnFil3, btnFil4, btnFil5 };
        commandControls = new Control[] { cboMode, btnMode, btnFil0, btnFil1, btnFil2, btnFil3, btnFil4, btnFil5,
            numAngle, numOpen, numClose, btnPosition, btnAngles, btnReadAngles, txtCommand, btnSend,
            btnQVersion, btnQDescription, btnQPosition, btnQMode, btnQTemp, btnWifiLocal };

        // The default rate is added first, so selecting index 0 picks it. LoadSettings only
        // restores a saved rate that is present in this list.
        cboBaud.Items.AddRange(new object[] { CalibLightSerial.DefaultBaudRate, 9600, 19200, 38400, 57600 });
        cboBaud.SelectedIndex = 0;
        // Widens only the drop-down list so long translated mode labels fit, while the box itself
        // keeps its layout width.
        cboMode.DropDownWidth = 340;

        // The language is read on its own before LoadSettings runs in Load, because ApplyLanguage
        // just below needs it to label the controls; with no saved value it falls back to "en".
        Lang.Set(ReadSetting("Lang") ?? "en");
        InitLanguageSelector();
        // Has to follow the btnFil assignment above, since ApplyLanguage sets a tooltip for each
        // filter button.
        ApplyLanguage();

        // The async lambda awaits PollAsync, which does its own guarding, so the timer may tick
        // while a previous poll is still running.
        pollTimer.Tick += async (s, e) => await PollAsync();
    }

    private void MainForm_Load(object sender, EventArgs e)
    {
        // The startup line is logged before anything else so the log opens with the version.
        Log("CalibLight Control V" + AppVersion, Color.DimGray);
        // Command controls start disabled because no link exists yet.
        EnableCommands(false);
        RefreshPorts();
        // Runs after RefreshPorts so a saved port name can be matched among the listed ports, and
        // before UpdateLinkUi so a saved Wi-Fi choice sets the enabled controls.
        LoadSettings();
        UpdateLinkUi();
        // consoleVisible was just set by LoadSettings; when it is false this hides the panel and
        // narrows the window.
        ShowConsole(consoleVisible);
    }

    private void btnConsole_Click(object sender, EventArgs e)
    {
        // Toggles from the panel's real visibility and saves at once, so the choice survives a
        // crash.
        ShowConsole(!pnlConsole.Visible);
        SaveSettings();
    }

    /// <summary>Largeur du bloc qu'occupent la console et sa marge.</summary>
    private int consoleBlock;

    /// <summary>
    /// Accordéon latéral : la fenêtre s'agrandit/rétrécit de la largeur de la console, sans se recentrer.
    /// </summary>
    private void ShowConsole(bool show)
    {
        // Nothing to resize when the panel is already in the requested state, which is the case at
        // startup with the console shown. Only the arrow text and the flag are synced.
        if (show == pnlConsole.Visible) { btnConsole.Text = show ? "<<" : ">>"; consoleVisible = show; return; }
        // The gap between the tab control and the console; with the designer layout it is 400 - (8
        // + 384) = 8 pixels, and the same gap is used on both sides of the panel.
        int margin = pnlConsole.Left - tabMain.Right;
        SuspendLayout();
        if (!show)
        {
            // Remembered so showing the console later widens the window by the same amount; at the
            // designer size that is 380 + 8 = 388 pixels.
            consoleBlock = pnlConsole.Width + margin;
            // Without the right anchor the hidden panel keeps its width while the window narrows,
            // instead of being squeezed.
            pnlConsole.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            pnlConsole.Visible = false;
            int w = Width - consoleBlock;
            // Lowered first when needed, otherwise the minimum width would stop the Width
            // assignment below from taking effect.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, w), MinimumSize.Height);
            Width = w;
            // Height 0 reaches the MaximumSize override, which turns it into a very tall limit, so
            // only the width is locked while the console is hidden.
            MaximumSize = new Size(w, 0);
        }
        else
        {
            // If the console was never hidden there is no stored width, so it is computed from the
            // panel as it is now.
            if (consoleBlock <= 0) consoleBlock = pnlConsole.Width + margin;
            // Must be cleared before widening, or the width lock set while hiding would cap the
            // Width change.
            MaximumSize = Size.Empty;
            Width += consoleBlock;
            // Places the panel one margin to the right of the tabs, filling the client area less a
            // margin on each side: with a client width of 788, 788 - 392 - 16 = 380.
            pnlConsole.SetBounds(tabMain.Right + margin, pnlConsole.Top,
                ClientSize.Width - tabMain.Right - 2 * margin, pnlConsole.Height);
            // The right anchor comes back after positioning so the panel grows and shrinks with
            // the window again.
            pnlConsole.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pnlConsole.Visible = true;
            // Lines logged while the panel was hidden are appended at the end, so the view scrolls
            // there.
            rtbConsole.SelectionStart = rtbConsole.TextLength;
            rtbConsole.ScrollToCaret();
        }
        ResumeLayout(true);
        btnConsole.Text = show ? "<<" : ">>";
        consoleVisible = show;
    }

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Settings are written before the link is closed; the timer is stopped so no tick queries
        // a link that is being shut down.
        SaveSettings();
        pollTimer.Stop();
        if (link != null) link.Disconnect();
    }

    private void MainForm_KeyDown(object sender, KeyEventArgs e)
    {
        // Works from any focused control because KeyPreview is set on the form; Handled stops the
        // key from reaching that control.
        if (e.KeyCode == Keys.F1)
        {
            e.Handled = true;
            ShowHelp();
        }
    }

    // ------------------------------------------------------------------
    // Interface
    // ------------------------------------------------------------------
    private async void btnConnect_Click(object sender, EventArgs e)
    {
        // One button serves both actions; its text and colour follow link, as set by
        // UpdateConnectButton.
        if (link != null) DoDisconnect();
        else await ConnectAsync();
    }

    private void btnRefresh_Click(object sender, EventArgs e)
    {
        RefreshPorts();
    }

    private async void btnMode_Click(object sender, EventArgs e)
    {
        await ChangeModeAsync();
    }

    private async void btnFil_Click(object sender, EventArgs e)
    {
        // Each filter button's Tag is its position digit as a string ("0" to "5"), set in
        // InitializeComponent.
        await SendFilterAsync(int.Parse((string)((Button)sender).Tag));
    }

    private async void btnPosition_Click(object sender, EventArgs e)
    {
        await SendServoAsync();
    }

    private async void btnAngles_Click(object sender, EventArgs e)
    {
        await ConfigureAnglesAsync();
    }

    private async void btnReadAngles_Click(object sender, EventArgs e)
    {
        await ReadAnglesAsync();
    }

    private async void btnSend_Click(object sender, EventArgs e)
    {
        await SendCustomAsync(txtCommand.Text);
    }

    private void btnHelp_Click(object sender, EventArgs e)
    {
        ShowHelp();
    }

    private async void btnQuick_Click(object sender, EventArgs e)
    {
        // Quick buttons carry the full frame in their Tag; passing false leaves the command box
        // untouched.
        await SendCustomAsync((string)((Button)sender).Tag, false);
    }

    private void btnClear_Click(object sender, EventArgs e)
    {
        rtbConsole.Clear();
    }

    private void rbLink_CheckedChanged(object sender, EventArgs e)
    {
        UpdateLinkUi();
    }

    private async void txtCommand_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Return) return;
        // Suppressed so the Enter key does not also reach the single-line text box.
        e.SuppressKeyPress = true;
        await SendCustomAsync(txtCommand.Text);
    }

    // ------------------------------------------------------------------
    // Journal
    // ------------------------------------------------------------------
    private void Ui(Action a)
    {
        // Link events can arrive while the form is closing; once it is disposed they are dropped.
        if (IsDisposed || Disposing) return;
        try
        {
            // BeginInvoke queues the work on the UI thread without waiting, so a link's receive
            // thread is not held up by the UI. The two catches cover the form handle being
            // destroyed between the check above and the call.
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }
        catch (ObjectDisposedException) { } // fermeture en cours
        catch (InvalidOperationException) { }
    }

    private void Log(string text, Color color)
    {
        // Appends at the end with an empty selection so the colour set next applies to the new
        // text only.
        rtbConsole.SelectionStart = rtbConsole.TextLength;
        rtbConsole.SelectionLength = 0;
        rtbConsole.SelectionColor = Color.Gray;
        // A gray time stamp, then the message in its own colour; the selection colour is reset
        // afterwards so later typing or appends do not inherit it.
        rtbConsole.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  ");
        rtbConsole.SelectionColor = color;
        rtbConsole.AppendText(text + Environment.NewLine);
        rtbConsole.SelectionColor = rtbConsole.ForeColor;
        // Past 3000 lines the first 500 are removed in one go: at 3001 lines about 2501 remain, so
        // the trim runs once every 500 lines and not on every append.
        if (rtbConsole.Lines.Length > 3000)
        {
            rtbConsole.Select(0, rtbConsole.GetFirstCharIndexFromLine(500));
            // The console is read-only, so it is made writable only for the moment of the
            // deletion.
            rtbConsole.ReadOnly = false;
            rtbConsole.SelectedText = "";
            rtbConsole.ReadOnly = true;
        }
        // Keeps the newest line in view after each append and after a trim.
        rtbConsole.SelectionStart = rtbConsole.TextLength;
        rtbConsole.ScrollToCaret();
    }

    private void Log(string text)
    {
        // Black is used for plain informational lines; LogError uses Firebrick.
        Log(text, Color.Black);
    }

    private void LogError(string text)
    {
        Log(text, Color.Firebrick);
    }

    private void OnLine(string line)
    {
        string u = line.ToUpperInvariant();
        // Colour rules run in order and the last match wins: :IMES; frames orange, known refusal
        // texts red, anything not starting with ':' gray even if it holds an error phrase.
        Color c = u.StartsWith(":IMES;") ? Color.DarkOrange : Color.DarkGreen;
        if (u.Contains("COMMANDE INCONNUE") || u.Contains("NON PERMIS") || u.Contains("NO VALID")
            || u.StartsWith(":CSPO;NO")) c = Color.Firebrick;
        if (!line.StartsWith(":")) c = Color.DimGray;
        Log("< " + line, c);
        // Every received line is also parsed; log true tells UpdateFromFrame that the line is
        // already in the console.
        UpdateFromFrame(line, true);
    }

    /// <summary>
    /// Applique à l'interface les valeurs portées par une trame.
    /// Utilisé aussi pour les réponses du poll Wi-Fi (sans journal des lignes).
    /// </summary>
    private void UpdateFromFrame(string line, bool log)
    {
        // Dispatches on the case-insensitive code prefix of the frame; unknown codes change
        // nothing.
        if (line == null) return;
        string u = line.ToUpperInvariant();
        if (u.StartsWith(":CFIL;"))
        {
            string pos = CalibLightSerial.Field(line, 0);
            // Returns before repainting the buttons when the position is unchanged, which keeps
            // the five-second Wi-Fi poll from redrawing them every time.
            if (pos == currentPosition) return;  // UI seulement au changement réel
            currentPosition = pos;
            ShowCurrentPosition();
            // A frame from the poll is not logged by OnLine, so an actual position change is
            // reported here instead.
            if (!log) Log(Lang.T("CurrentPosition", pos), Color.DimGray);
        }
        else if (u.StartsWith(":CRMO;"))
        {
            // A field that does not parse gives null and leaves the mode untouched.
            int? m = CalibLightSerial.IntField(line, 0);
            if (m.HasValue) SetMode(m.Value);
        }
        else if (u.StartsWith(":CRAO;"))
        {
            int? a = CalibLightSerial.IntField(line, 0);
            // SetNum clamps into the control's range, so a reported 0 shows as 1 in numOpen.
            if (a.HasValue) { SetNum(numOpen, a.Value); if (log) Log(Lang.T("OpenAngleLog", a.Value)); }
        }
        else if (u.StartsWith(":CRAF;"))
        {
            int? a = CalibLightSerial.IntField(line, 0);
            if (a.HasValue) { SetNum(numClose, a.Value); if (log) Log(Lang.T("ClosedAngleLog", a.Value)); }
        }
        else if (u.StartsWith(":WVE3;"))
        {
            // Both fields come from the same reply and are shown together by UpdateDeviceLabel.
            fwVer = CalibLightSerial.Field(line, 0);
            fwProto = CalibLightSerial.Field(line, 1);
            UpdateDeviceLabel();
        }
        else if (u.StartsWith(":WDE3;"))
        {
            fwDescription = CalibLightSerial.Field(line, 0);
            UpdateDeviceLabel();
        }
        else if (u.StartsWith(":CTEM;"))
        {
            tempRaw = CalibLightSerial.Field(line, 0);
            // The temperature text is shown as received, without parsing.
            lblTemp.Text = Lang.T("Temperature", tempRaw);
        }
    }

    /// <summary>Surligne le bouton de la position courante (gras + couleur verte).</summary>
    private void ShowCurrentPosition()
    {
        for (int i = 0; i < btnFil.Length; i++)
        {
            Button b = btnFil[i];
            // With currentPosition null, as after a disconnect, no button matches and all six are
            // reset.
            bool cur = currentPosition == i.ToString();
            if (cur)
            {
                // Visual styles have to be turned off or the custom back colour is not painted.
                b.UseVisualStyleBackColor = false;
                b.BackColor = ConnectedColor;
                b.ForeColor = Color.White;
            }
            else
            {
                b.ResetBackColor();
                b.ResetForeColor();
                b.UseVisualStyleBackColor = true;
            }
            // A new Font is built from the form font every time, making the current button bold
            // and the others regular.
            b.Font = new Font(Font, cur ? FontStyle.Bold : FontStyle.Regular);
        }
    }

    private void UpdateDeviceLabel()
    {
        List<string> parts = new List<string>();
        // Only known values are joined; with neither known the label is cleared.
        if (!string.IsNullOrEmpty(fwDescription)) parts.Add(fwDescription);
        if (!string.IsNullOrEmpty(fwVer)) parts.Add(Lang.T("FwVersion", fwVer, fwProto));
        lblDevice.Text = string.Join("  -  ", parts);
    }

    private static void SetNum(NumericUpDown n, int v)
    {
        // Clamps into [Minimum, Maximum]: for numClose (1 to 179) a value of 200 becomes 179 and 0
        // becomes 1, so the assignment never throws.
        n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
    }

    private void SetMode(int mode)
    {
        currentMode = mode;
        lblMode.Text = ModeText(mode);
        // The combo index is the mode minus one; an out-of-range mode leaves the combo as it is
        // while lblMode shows the raw number.
        if (mode >= 1 && mode <= 3) cboMode.SelectedIndex = mode - 1;
        UpdateFilterButtons();
    }

    private void UpdateFilterButtons()
    {
        // Disconnected means every filter button is disabled, whatever the mode.
        bool c = link != null && link.IsConnected;
        for (int i = 0; i < btnFil.Length; i++)
        {
            bool allowed = true;
            if (currentMode.HasValue)
            {
                // With a known mode, positions 2 and 3 are allowed only in mode 2 and position 5
                // only in mode 1; 0, 1 and 4 are always allowed. In mode 3 that disables 2, 3 and
                // 5.
                if (i == 2 || i == 3) allowed = (currentMode.Value == 2);
                if (i == 5) allowed = (currentMode.Value == 1);
            }
            btnFil[i].Enabled = c && allowed;
        }
    }

    private void UpdateLinkUi()
    {
        bool disc = link == null;
        bool usb = rbUsb.Checked;
        // The link type and its parameters can be changed only while disconnected, and only the
        // fields of the selected type are enabled.
        rbUsb.Enabled = rbWifi.Enabled = disc;
        cboPort.Enabled = btnRefresh.Enabled = disc && usb;
        cboBaud.Enabled = disc && usb;
        txtHost.Enabled = numTcpPort.Enabled = btnSearch.Enabled = disc && !usb;
        btnConnect.Enabled = true;  // cliquable aussi une fois connecté : devient le bouton Déconnexion
        // Firmware : pas depuis une liaison Wi-Fi.
        btnFirmware.Enabled = (link == null || !link.IsWifi);
        UpdateConnectButton();
    }

    // ------------------------------------------------------------------
    // Ports
    // ------------------------------------------------------------------
    private void RefreshPorts()
    {
        // Remembers the selected name so the same port can be reselected after the list is
        // rebuilt.
        string previous = cboPort.SelectedItem is PortInfo ? ((PortInfo)cboPort.SelectedItem).Name : null;
        List<PortInfo> list = CalibLightSerial.ListAvailablePorts();
        cboPort.BeginUpdate();
        cboPort.Items.Clear();
        foreach (PortInfo p in list) cboPort.Items.Add(p);
        cboPort.EndUpdate();
        if (list.Count == 0)
        {
            // An empty port list is only logged when USB is the selected link type.
            if (rbUsb.Checked) Log(Lang.T("NoComPort"), Color.DimGray);
        }
        else
        {
            // Selection order: the previous port by name, else the first port flagged IsArduino,
            // else the first in the list.
            int idx = previous == null ? -1 : list.FindIndex(p => p.Name.Equals(previous, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = list.FindIndex(p => p.IsArduino);
            cboPort.SelectedIndex = idx >= 0 ? idx : 0;
        }
    }

    private void SelectPort(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        // Case-insensitive match on the port name; a name that is not listed leaves the selection
        // unchanged.
        for (int i = 0; i < cboPort.Items.Count; i++)
            if (((PortInfo)cboPort.Items[i]).Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                cboPort.SelectedIndex = i;
                return;
            }
    }

    // ------------------------------------------------------------------
    // Connexion / réception
    // ------------------------------------------------------------------
    private void Attach(ICalibLink l)
    {
        // The event handlers here are the only ones that receive link traffic; each routes through
        // Ui so the logging and UI updates run on the UI thread.
        link = l;
        l.LineReceived += line => Ui(() => OnLine(line));
        l.CommandSent += cmd => Ui(() => Log("> " + cmd, Color.RoyalBlue));
        l.ConnectionLost += msg => Ui(() =>
        {
            // A late loss event from an earlier link that is no longer current is ignored.
            if (link != l) return;
            if (expectReboot) Log(Lang.T("Restarting"), Color.DimGray);
            else LogError(Lang.T(l.IsWifi ? "WifiLost" : "UsbLost", msg));
            // The link is closed and the UI reset whether the loss was an expected restart or not;
            // only the log message differs.
            l.Disconnect();
            SetDisconnectedUi();
        });
    }

    private async Task ConnectAsync()
    {
        // The radio button decides the transport; host and port are read from the fields at the
        // moment of the click.
        if (rbUsb.Checked) await ConnectUsbAsync();
        else await ConnectWifiAsync(txtHost.Text.Trim(), (int)numTcpPort.Value);
    }

    private async Task<bool> ConnectUsbAsync()
    {
        PortInfo info = cboPort.SelectedItem as PortInfo;
        if (info == null)
        {
            MessageBox.Show(this, Lang.T("SelectPort"), Lang.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The combo items are boxed ints, so the cast reads the rate directly.
        int baud = (int)cboBaud.SelectedItem;
        var serial = new CalibLightSerial();
        // Disabling the button fires the EnabledChanged handler added in OnLoad, which paints it
        // orange with the connecting text.
        btnConnect.Enabled = false;
        SetStatus(Color.DarkOrange, "Connecting");
        // Connect runs through Background.Run and its outcome comes back as Ok, Error and Value,
        // so a slow or failing port does not freeze the window.
        var res = await Background.Run(() => serial.Connect(info.Name, baud));
        if (!res.Ok)
        {
            Exception ex = res.Error;
            LogError(Lang.T("ConnectFailed", info.Name, ex.Message));
            MessageBox.Show(this, Lang.T("CannotOpen", info.Name, ex.Message), Lang.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Also re-enables the connect button through UpdateLinkUi.
            SetDisconnectedUi();
            return false;
        }
        // Attach comes before OnConnected so link is set when UpdateLinkUi runs and the button
        // turns into Disconnect.
        Attach(serial);
        OnConnected("ConnectedTo", info.Name, Lang.T("ConnectedToBaud", info.Name, baud));

        // A version query serves as the check that the box answers; showErrors is false so no
        // message box appears.
        string ver = await QueryAsync(":IVE3;#", false);
        // No answer leaves the port open but skips reading the state; the method still returns
        // true because the port itself was opened.
        if (ver == null)
        {
            LogError(Lang.T("UsbNoAnswer"));
            return true;
        }
        await ReadStateAsync();
        return true;
    }

    private async Task<bool> ConnectWifiAsync(string host, int port)
    {
        // An empty host only moves focus to the host box.
        if (host.Length == 0) { txtHost.Focus(); return false; }
        var wifi = new CalibLightTcp(host, port);
        btnConnect.Enabled = false;
        SetStatus(Color.DarkOrange, "Connecting");
        Log(Lang.T("WifiConnecting", wifi.Name), Color.DimGray);
        var res = await Background.Run(() => wifi.Connect());
        // The Wi-Fi Connect returns the version frame; on failure this value is not used.
        string ver = res.Value;
        if (!res.Ok)
        {
            Exception ex = res.Error;
            LogError(Lang.T("Unreachable", wifi.Name, ex.Message));
            SetStatus(Color.DarkOrange, "Diagnosing");
            // Runs discovery to choose the hint shown in the message box, and may rewrite txtHost
            // with a found address.
            string hint = await DiagnoseWifiAsync(host);
            MessageBox.Show(this, Lang.T("UnreachableMsg", wifi.Name, hint), Lang.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetDisconnectedUi();
            return false;
        }
        Attach(wifi);
        OnConnected("ConnectedWifi", wifi.Name, Lang.T("ConnectedWifi", wifi.Name));
        // The version frame arrived before Attach subscribed to the link, so it is passed to
        // OnLine here to log it and fill fwVer and fwProto.
        OnLine(ver);   // :WVE3;version;protocole;#  -> fwVer / fwProto
        // Description du module qui répond à cette adresse.
        await QueryAsync(":IDE3;#", false);
        // A description containing "Calibration module" makes the IsTormerel4 message appear in
        // the log in red.
        if (fwDescription != null
            && fwDescription.IndexOf("Calibration module", StringComparison.OrdinalIgnoreCase) >= 0)
            LogError(Lang.T("IsTormerel4"));
        // false skips the description request, since it was just made above.
        await ReadStateAsync(false);
        // Poll léger : suit la position changée hors de l'application.
        pollTimer.Start();
        return true;
    }

    private void OnConnected(string statusKey, string target, string log)
    {
        // Status turns green with the connection target; commands are enabled, and UpdateLinkUi
        // locks the link settings.
        SetStatus(Color.Green, statusKey, target);
        Log(log);
        EnableCommands(true);
        UpdateLinkUi();
        // Saving here stores the port or host that actually worked.
        SaveSettings();
        tabMain.SelectedTab = tabControle;  // après connexion, c'est le contrôle qui importe
    }

    /// <summary>Lit l'état du boîtier : lecture seule, n'envoie que des requêtes.</summary>
    private async Task ReadStateAsync(bool withDescription = true)
    {
        // The queries are awaited one after another so only one request is in flight at a time.
        // showErrors false keeps a missing link from raising message boxes, and the returned
        // replies are not used here.
        if (withDescription) await QueryAsync(":IDE3;#", false);
        await QueryAsync(":CGMO;#", false);
        await QueryAsync(":CGAO;#", false);
        await QueryAsync(":CGAF;#", false);
        await QueryAsync(":CFIL;#", false);
    }

    private void DoDisconnect()
    {
        // Closes the link, if any, before the UI is reset; SetDisconnectedUi itself never calls
        // Disconnect.
        if (link != null) link.Disconnect();
        Log(Lang.T("Disconnected"));
        SetDisconnectedUi();
    }

    private void SetDisconnectedUi()
    {
        // The timer is stopped before link is cleared so no poll starts on the old link.
        pollTimer.Stop();
        // Set to null before UpdateLinkUi and UpdateConnectButton run, so they show the
        // disconnected state.
        link = null;
        SetStatus(Color.Red, "Disconnected");
        currentMode = null;
        currentPosition = null;
        lblMode.Text = "-";
        lblDevice.Text = "";
        // Firmware and temperature values are cleared with the labels so ApplyLanguage will not
        // show them again.
        fwVer = fwProto = fwDescription = null;
        lblTemp.Text = "";
        tempRaw = null;
        // With currentPosition null this resets all six filter buttons.
        ShowCurrentPosition();
        EnableCommands(false);
        UpdateLinkUi();
    }

    private void EnableCommands(bool enabled)
    {
        // Turns every command control on or off at once.
        foreach (Control c in commandControls) c.Enabled = enabled;
        // After a blanket enable the mode limits on the filter buttons are applied again.
        if (enabled) UpdateFilterButtons();
    }

    // ------------------------------------------------------------------
    // Wi-Fi : recherche + diag
    // ------------------------------------------------------------------
    /// <summary>Recherche du module (protocole propre et Alpaca) après un échec de connexion. Retourne le conseil à afficher.</summary>
    private async Task<string> DiagnoseWifiAsync(string host)
    {
        // Searches by the module's own protocol, with the failing host probed directly as well,
        // then by Alpaca; the two run one after the other.
        var discovery = await Background.Run(() => CalibLightTcp.Discover(1500, new string[] { host }));
        var alpacaRes = await Background.Run(() => CalibLightTcp.DiscoverAlpaca(1500));
        // A failed search with no result is treated as an empty list, so it simply counts as
        // nothing found.
        List<DiscoveredModule> mods = discovery.Value ?? new List<DiscoveredModule>();
        List<AlpacaDevice> alp = alpacaRes.Value ?? new List<AlpacaDevice>();
        foreach (AlpacaDevice a in alp) Log(Lang.T("AlpacaFound", a), Color.DimGray);
        List<AlpacaDevice> calib = alp.FindAll(a => a.IsCalibLight);
        // Hint priority: a module found by its own protocol, then Alpaca-only Calib-light devices,
        // then the default-host and other-subnet hints, then the generic check message.
        if (mods.Count > 0)
        {
            // Le module a répondu à la recherche : on reprend son adresse
            txtHost.Text = mods[0].Address;
            Log(Lang.T("CalibLightFound", mods[0]), Color.DarkGreen);
            return Lang.T("DiagFound", mods[0].Address);
        }
        if (calib.Count > 0)
            // Seul Alpaca a répondu
            return Lang.T("DiagAlpaca", string.Join(", ", calib.ConvertAll(a => a.ToString()).ToArray()));
        // Null when there is no alternative address to suggest for this host.
        string other = CalibLightTcp.OtherSubnet(host);
        // This is the default host (the module's access point); it gets the access-point hint, with
        // the other-subnet address added when there is one.
        if (host == CalibLightTcp.DefaultHost)
            // Adresse par défaut : point d'accès du module
            return Lang.T("DiagAp", other != null ? Lang.T("DiagApNow", other) : "");
        // For a host other than the default, the hint offers the alternative address alongside the
        // typed one.
        if (other != null)
            return Lang.T("DiagOtherNet", other, host);
        return Lang.T("DiagCheck");
    }

    private async void btnSearch_Click(object sender, EventArgs e)
    {
        // The button stays disabled until UpdateLinkUi in the finally block, which enables it only
        // while disconnected with Wi-Fi selected.
        btnSearch.Enabled = false;
        Cursor = Cursors.AppStarting;
        SetStatus(SystemColors.ControlText, "Searching");
        try
        {
            string typed = txtHost.Text.Trim();  // l'adresse saisie est aussi interrogée en direct
            // The typed host goes into the search, so a module at that address can answer even
            // when the wider search gets no reply from it.
            var found = await Background.Run(() => CalibLightTcp.Discover(2000, new string[] { typed }));
            List<DiscoveredModule> modules = found.Value ?? new List<DiscoveredModule>();
            // A failed search can still return modules found before the error; the error is logged
            // and those modules are still used.
            if (!found.Ok) LogError(Lang.T("SearchError", found.Error.Message));
            if (modules.Count == 0)
            {
                SetStatus(Color.DarkRed, "NoneFound");
                Log(Lang.T("NoneFoundLog"), Color.DarkRed);
            }
            else if (modules.Count == 1)
            {
                // A single result is taken as the host at once; the user still has to click
                // Connect.
                txtHost.Text = modules[0].Address;
                SetStatus(Color.DarkGreen, "FoundOne", modules[0]);
                Log(Lang.T("CalibLightFound", modules[0] + "  " + modules[0].Mac));
            }
            else
            {
                // With several results a menu under the button lets the user pick one; each item's
                // click fills the host box.
                ContextMenuStrip menu = new ContextMenuStrip();
                // Disposed once closed, after the chosen item's click has run.
                menu.Closed += (s2, e2) => BeginInvoke(new Action(menu.Dispose));
                foreach (DiscoveredModule mod in modules)
                {
                    Log(Lang.T("CalibLightFound", mod + "  " + mod.Mac));
                    menu.Items.Add(mod + "  " + mod.Mac, null, (s2, e2) =>
                    {
                        txtHost.Text = mod.Address;
                        SetStatus(Color.DarkGreen, "Chosen", mod);
                    });
                }
                SetStatus(Color.DarkGreen, "FoundMany", modules.Count);
                // The menu opens just below the Search button.
                menu.Show(btnSearch, new Point(0, btnSearch.Height));
            }
        }
        catch (Exception ex)
        {
            LogError(Lang.T("SearchError", ex.Message));
            // An unexpected error resets the status to the disconnected key, which
            // UpdateConnectButton then replaces with the connection target.
            SetStatus(Color.Red, "Disconnected");
        }
        finally
        {
            // Runs in every case, so the cursor and the button states are restored after an error
            // too.
            Cursor = Cursors.Default;
            UpdateLinkUi();
        }
    }

    private async void btnWifiLocal_Click(object sender, EventArgs e)
    {
        // Only usable with an open link, since the dialog talks to the module through it.
        if (link == null) return;
        // Polling stops so a poll does not interleave with the dialog's own traffic on the same
        // link.
        pollTimer.Stop();
        string selected = null;
        // Kept true for the whole dialog, because a module restart during it is expected; the
        // finally block clears it even if the dialog throws.
        expectReboot = true;
        try
        {
            // The dialog receives the link and the USB reconnect callback below, which it can call
            // after a module restart.
            using (WifiForm f = new WifiForm(link, ReconnectUsbAfterRebootAsync, Icon))
                if (f.ShowDialog(this) == DialogResult.OK) selected = f.SelectedAddress;
        }
        finally { expectReboot = false; }
        // Polling resumes only if a Wi-Fi link is still open after the dialog.
        if (link != null && link.IsWifi) pollTimer.Start();
        if (!string.IsNullOrEmpty(selected))
        {
            // A chosen address replaces the current link, whatever its type.
            if (link != null) DoDisconnect();
            rbWifi.Checked = true;
            // Adresse choisie sur le réseau local, port 80
            txtHost.Text = selected;
            numTcpPort.Value = CalibLightTcp.DefaultPort;
            string other = CalibLightTcp.OtherSubnet(selected);
            // When OtherSubnet returns an address, the user is shown the information message and
            // no connection is attempted; otherwise the form connects to the chosen address at the
            // default port.
            if (other != null)
            {
                MessageBox.Show(this, Lang.T("OnRouter", selected, other), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                UpdateLinkUi();
            }
            else await ConnectWifiAsync(selected, CalibLightTcp.DefaultPort);
        }
    }

    /// <summary>
    /// Après un redémarrage du module, attend le retour de son port COM (30 s maxi)
    /// et rouvre la liaison USB.
    /// </summary>
    private async Task<ICalibLink> ReconnectUsbAfterRebootAsync()
    {
        // The port to wait for is the current link's Name when a link is open, else the selected
        // port.
        string port = link != null ? link.Name : (cboPort.SelectedItem is PortInfo ? ((PortInfo)cboPort.SelectedItem).Name : null);
        // The old link is dropped at once, since the restart closes the port anyway.
        if (link != null) { link.Disconnect(); SetDisconnectedUi(); }
        Log(Lang.T("UsbReconnecting"), Color.DimGray);
        // The deadline covers the 2.5 s initial wait too, leaving about 27.5 s of retries spaced
        // about one second apart.
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        await Task.Delay(2500);   // laisse le module redémarrer
        while (DateTime.UtcNow < until)
        {
            RefreshPorts();
            // RefreshPorts may fall back to another port while ours is missing, so the selection
            // is checked against the wanted name before connecting.
            SelectPort(port);
            PortInfo info = cboPort.SelectedItem as PortInfo;
            if (info != null && info.Name.Equals(port, StringComparison.OrdinalIgnoreCase))
            {
                var serial = new CalibLightSerial();
                int baud = (int)cboBaud.SelectedItem;
                // A port that is listed but not yet openable just fails this attempt; the next
                // pass retries.
                var res = await Background.Run(() => serial.Connect(port, baud));
                if (res.Ok)
                {
                    Attach(serial);
                    OnConnected("ConnectedTo", port, Lang.T("Reconnected", port));
                    // The new link is handed back to the caller; null below means the port never
                    // came back in time.
                    return serial;
                }
                // A failed attempt's object is disposed so it does not keep the port.
                serial.Dispose();
            }
            await Task.Delay(1000);
        }
        LogError(Lang.T("PortGone", port));
        return null;
    }

    private async void btnFirmware_Click(object sender, EventArgs e)
    {
        pollTimer.Stop();
        // Uses the open serial link's Name, else the selected port; a Wi-Fi link is never used for
        // the firmware port.
        string port = (link != null && !link.IsWifi)
            ? link.Name
            : (cboPort.SelectedItem is PortInfo ? ((PortInfo)cboPort.SelectedItem).Name : null);
        bool wasConnected = (link != null && !link.IsWifi);
        if (wasConnected)
        {
            expectReboot = true;
            // The serial port has to be free for the firmware dialog to use it.
            DoDisconnect();  // libère le port COM
        }
        string finalPort;
        try
        {
            using (FirmwareForm f = new FirmwareForm(port, firmwareFolder, Icon))
            {
                f.ShowDialog(this);
                // The dialog reports the last folder used and the port the module ended on, which
                // can differ after flashing; the folder is saved just below.
                firmwareFolder = f.LastFolder;
                finalPort = f.FinalPort;
            }
        }
        finally { expectReboot = false; }
        SaveSettings();
        RefreshPorts();
        // The list is refreshed first so the port reported by the dialog can be selected.
        if (finalPort != null) SelectPort(finalPort);
        // Reconnects over USB if a serial link was open before, or if the dialog reported a port.
        if (wasConnected || finalPort != null)
        {
            rbUsb.Checked = true;
            await ConnectUsbAsync();
        }
    }

    private async Task<string> QueryAsync(string command, bool showErrors = true)
    {
        // Copied once: every check after an await compares against this copy, not against the
        // field, which may have changed meanwhile.
        ICalibLink l = link;
        if (l == null || !l.IsConnected)
        {
            if (showErrors) MessageBox.Show(this, Lang.T("ConnectFirst"), Lang.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
        // Runs the query through Background.Run with arguments 0 and false, unlike PollAsync,
        // which passes 2500 and true.
        var res = await Background.Run(() => l.Query(command, 0, false));
        if (res.Ok)
        {
            string reply = res.Value;
            // A missing reply is only logged if this link is still the current one.
            if (reply == null && link == l)
                Log(Lang.T("NoReplyTo", CalibLightSerial.Normalize(command)), Color.DimGray);
            return reply;
        }
        Exception ex = res.Error;
        LogError(Lang.T("SendFailed", command, ex.Message));
        // Lien coupé, erreur d'E/S ou port retiré pendant l'envoi : on déconnecte.
        if (!(l.IsConnected && !(ex is IOException)) || ex is UnauthorizedAccessException)
        {
            // A failure from an old link never disconnects a newer one.
            if (link == l)
            {
                LogError(Lang.T("LinkLost"));
                l.Disconnect();
                SetDisconnectedUi();
            }
        }
        else if (showErrors)
        {
            MessageBox.Show(this, ex.Message, Lang.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return null;
    }

    /// <summary>
    /// Poll léger (WiFi, 5 s) : lit la position courante pour suivre un changement
    /// fait hors de l'application.
    /// </summary>
    private async Task PollAsync()
    {
        ICalibLink l = link;
        // Skips when a poll is already running, when there is no link, or when it is a serial link
        // or closed.
        if (polling || l == null || !l.IsWifi || !l.IsConnected) return;
        polling = true;
        try
        {
            string reply = await Task.Run(() =>
            {
                // Any exception becomes a null reply, so a failed poll leaves everything as it is
                // and the next tick tries again.
                try { return l.Query(":CFIL;#", 2500, true); } catch { return null; }
            });
            // The reply is applied without console logging; UpdateFromFrame logs only an actual
            // position change.
            if (reply != null && link == l) UpdateFromFrame(reply, false);
        }
        finally { polling = false; }
    }

    // ------------------------------------------------------------------
    // Commandes
    // ------------------------------------------------------------------
    private async Task SendFilterAsync(int n)
    {
        // Position 1 is always sent, even when current; for other positions already reached, no
        // move is sent and the position is read back instead.
        if (n != 1 && currentPosition == n.ToString())
        {
            Log(Lang.T("AlreadyAt", n), Color.DimGray);
            await QueryAsync(":CFIL;#", false);   // resync avec l'état réel
            return;
        }
        // Builds ":FIL" + n + ";#", so position 4 sends ":FIL4;#".
        string r = await QueryAsync(":FIL" + n + ";#");
        if (r == null) await QueryAsync(":CFIL;#", false);  // l'état peut avoir changé malgré un timeout
    }

    /// <summary>
    /// The box's mode is read back afterwards so lblMode shows the mode it reports.
    /// </summary>
    private async Task ChangeModeAsync()
    {
        // Index 0 to 2 in the combo becomes mode 1 to 3.
        int mode = cboMode.SelectedIndex + 1;   // 1 manuel, 2 auto, 3 servos
        string r = await QueryAsync(":CSMO;" + mode + ";#");
        // Laisse le boîtier appliquer le mode avant de le relire.
        await Task.Delay(200);
        if (r != null) await QueryAsync(":CGMO;#", false);
    }

    private async Task SendServoAsync()
    {
        int angle = (int)numAngle.Value;
        // Three-digit zero padding: 90 sends ":CSPO;090;#" and 5 sends ":CSPO;005;#".
        string r = await QueryAsync(":CSPO;" + angle.ToString("000") + ";#");
        // A reply starting with :CSPO;NO means the box refused the angle; it is reported in red.
        if (r != null && r.ToUpperInvariant().StartsWith(":CSPO;NO")) LogError(Lang.T("AngleRefused", angle));
    }

    private async Task ConfigureAnglesAsync()
    {
        int open = (int)numOpen.Value;
        int close = (int)numClose.Value;
        // The open angle is sent first and the closed angle only if that got a reply: 1 and 179
        // send ":CSAO;001;#" then ":CSAF;179;#".
        string r1 = await QueryAsync(":CSAO;" + open.ToString("000") + ";#");
        if (r1 == null) return;
        string r2 = await QueryAsync(":CSAF;" + close.ToString("000") + ";#");
        if (r2 == null) return;
        Log(Lang.T("ServoConfig", open, close));
        // Reads both angles back so the fields show the values the box holds.
        await ReadAnglesAsync();
    }

    private async Task ReadAnglesAsync()
    {
        await QueryAsync(":CGAO;#", false);
        await QueryAsync(":CGAF;#", false);
    }

    private async Task SendCustomAsync(string command, bool fromEntry = true)
    {
        // Empty or whitespace-only input is refused with a message before anything is sent.
        if (string.IsNullOrWhiteSpace(command))
        {
            MessageBox.Show(this, Lang.T("EnterCommand"), Lang.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The text is normalized first, and the code taken from it decides the checks below.
        string cmd = CalibLightSerial.Normalize(command);
        string code = CalibLightSerial.CodeOf(cmd);
        // Commandes qui changent le réseau Wi-Fi du module : confirmation demandée.
        if (code == "CSWI" || code == "WSET" || code == "WCLR")
        {
            if (MessageBox.Show(this, Lang.T("WifiCmdWarn"),
                code, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        }
        // Only typed commands clear the box, and only after the confirmation, so a cancelled
        // command stays editable.
        if (fromEntry) txtCommand.Clear();
        string r = await QueryAsync(cmd);
        // A filter command without a reply is followed by a position read, like SendFilterAsync.
        if (r == null && code.StartsWith("FIL"))
            await QueryAsync(":CFIL;#", false);
        // A mode change typed by hand is read back only when it got a reply.
        if (code == "CSMO" && r != null) await QueryAsync(":CGMO;#", false);
    }

    private void ShowHelp()
    {
        var pos = new System.Text.StringBuilder();
        // The list of the six positions and three modes is built from the same labels the UI uses
        // and inserted into the translated help text.
        for (int i = 0; i < PositionCount; i++)
            pos.Append("      " + PositionName(i) + "\n");
        var modes = new System.Text.StringBuilder();
        for (int i = 1; i <= 3; i++)
            modes.Append("      " + ModeText(i) + "\n");
        // The translated text uses "\n"; it is converted to the platform line break before
        // display.
        string msg = Lang.T("HelpText", pos.ToString(), modes.ToString()).Replace("\n", Environment.NewLine);
        MessageBox.Show(this, msg, Lang.T("HelpTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ------------------------------------------------------------------
    // Réglages persistés
    // ------------------------------------------------------------------
    private static string SettingsFile
    {
        get
        {
            // The same file is read by LoadSettings and ReadSetting and rewritten by SaveSettings.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "CalibLightControl", "settings.ini");
        }
    }

    private void LoadSettings()
    {
        try
        {
            if (!System.IO.File.Exists(SettingsFile)) return;
            // Each line is split at its first '='; a line without one, or starting with one, is
            // skipped, and unknown keys such as Lang are ignored here.
            foreach (string line in System.IO.File.ReadAllLines(SettingsFile))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                // The port is only selected if it is in the list RefreshPorts just built.
                if (k == "Port") SelectPort(v);
                else if (k == "Baud")
                {
                    int b; if (int.TryParse(v, out b) && cboBaud.Items.Contains(b)) cboBaud.SelectedItem = b;
                }
                else if (k == "Link") { if (v == "WiFi") rbWifi.Checked = true; else rbUsb.Checked = true; }
                else if (k == "Host" && v.Length > 0) txtHost.Text = v;
                else if (k == "DefaultHost" && v.Length > 0) CalibLightTcp.DefaultHost = v;
                else if (k == "TcpPort") { int p; if (int.TryParse(v, out p) && p > 0 && p < 65536) numTcpPort.Value = p; }
                else if (k == "FirmwareFolder" && v.Length > 0) firmwareFolder = v;
                else if (k == "Console") consoleVisible = (v != "0");
            }
        }
        catch { }
    }

    private void SaveSettings()
    {
        try
        {
            // The folder is created on first save; CreateDirectory does nothing when it already
            // exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsFile));
            PortInfo p = cboPort.SelectedItem as PortInfo;
            // The whole file is rewritten each time with all keys, the language code included.
            System.IO.File.WriteAllLines(SettingsFile, new string[]
            {
                "Port=" + (p != null ? p.Name : ""),
                "Baud=" + cboBaud.SelectedItem?.ToString(),
                "Link=" + (rbWifi.Checked ? "WiFi" : "USB"),
                "Host=" + txtHost.Text.Trim(),
                "DefaultHost=" + CalibLightTcp.DefaultHost,
                "TcpPort=" + (int)numTcpPort.Value,
                "FirmwareFolder=" + firmwareFolder,
                "Console=" + (consoleVisible ? "1" : "0"),
                "Lang=" + Lang.Code
            });
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the designer container, which owns toolTip.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------
    // Composants
    // ------------------------------------------------------------------
    private Button btnConnect;
    private Label lblStatus;
    private Button btnConsole;
    private Label lblDevice;
    private Label lblAppVersion;
    private TabControl tabMain;
    private TabPage tabControle;
    private TabPage tabConnexion;
    private TabPage tabConfig;
    private GroupBox grpLiaison;
    private RadioButton rbUsb;
    private ComboBox cboPort;
    private Button btnRefresh;
    private Label lblBaud;
    private ComboBox cboBaud;
    private RadioButton rbWifi;
    private Label lblHost;
    private TextBox txtHost;
    private Label lblTcpPort;
    private NumericUpDown numTcpPort;
    private Button btnSearch;
    private GroupBox grpModule;
    private Button btnWifiLocal;
    private Button btnFirmware;
    private Label lblModuleHint;
    private GroupBox grpMode;
    private Label lblModeActuel;
    private Label lblMode;
    private Label lblNouveauMode;
    private ComboBox cboMode;
    private Button btnMode;
    private GroupBox grpServos;
    private Label lblOpen;
    private NumericUpDown numOpen;
    private Button btnAngles;
    private Label lblClose;
    private NumericUpDown numClose;
    private Button btnReadAngles;
    private Label lblAngle;
    private NumericUpDown numAngle;
    private Button btnPosition;
    private GroupBox grpCustom;
    private Label lblCommande;
    private TextBox txtCommand;
    private Button btnSend;
    private Button btnHelp;
    private GroupBox grpLanguage;
    private ComboBox cboLanguage;
    private GroupBox grpPositions;
    private Button btnFil0;
    private Button btnFil1;
    private Button btnFil2;
    private Button btnFil3;
    private Button btnFil4;
    private Button btnFil5;
    private GroupBox grpInfos;
    private Button btnQVersion;
    private Button btnQDescription;
    private Button btnQPosition;
    private Button btnQMode;
    private Button btnQTemp;
    private Label lblTemp;
    private Panel pnlConsole;
    private Label lblConsole;
    private RichTextBox rtbConsole;
    private Button btnClear;
    private ToolTip toolTip;

    /// <summary>
    /// Builds the controls with English default texts, which ApplyLanguage replaces. Filter button
    /// tags "0" to "5" and quick button tags holding full frames are read by the click handlers.
    /// The open and closed angles are limited to 1 to 179 and the move angle to 0 to 180; the
    /// minimum height comes from MinWindowHeight; KeyPreview lets the form catch F1.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        btnConnect = new Button();
        lblStatus = new Label();
        btnConsole = new Button();
        lblDevice = new Label();
        lblAppVersion = new Label();
        tabMain = new TabControl();
        tabControle = new TabPage();
        tabConnexion = new TabPage();
        tabConfig = new TabPage();
        grpLiaison = new GroupBox();
        rbUsb = new RadioButton();
        cboPort = new ComboBox();
        btnRefresh = new Button();
        lblBaud = new Label();
        cboBaud = new ComboBox();
        rbWifi = new RadioButton();
        lblHost = new Label();
        txtHost = new TextBox();
        lblTcpPort = new Label();
        numTcpPort = new NumericUpDown();
        btnSearch = new Button();
        grpModule = new GroupBox();
        btnWifiLocal = new Button();
        btnFirmware = new Button();
        lblModuleHint = new Label();
        grpMode = new GroupBox();
        lblModeActuel = new Label();
        lblMode = new Label();
        lblNouveauMode = new Label();
        cboMode = new ComboBox();
        btnMode = new Button();
        grpServos = new GroupBox();
        lblOpen = new Label();
        numOpen = new NumericUpDown();
        btnAngles = new Button();
        lblClose = new Label();
        numClose = new NumericUpDown();
        btnReadAngles = new Button();
        lblAngle = new Label();
        numAngle = new NumericUpDown();
        btnPosition = new Button();
        grpCustom = new GroupBox();
        lblCommande = new Label();
        txtCommand = new TextBox();
        btnSend = new Button();
        btnHelp = new Button();
        grpLanguage = new GroupBox();
        cboLanguage = new ComboBox();
        grpPositions = new GroupBox();
        btnFil0 = new Button();
        btnFil1 = new Button();
        btnFil2 = new Button();
        btnFil3 = new Button();
        btnFil4 = new Button();
        btnFil5 = new Button();
        grpInfos = new GroupBox();
        btnQVersion = new Button();
        btnQDescription = new Button();
        btnQPosition = new Button();
        btnQMode = new Button();
        btnQTemp = new Button();
        lblTemp = new Label();
        pnlConsole = new Panel();
        lblConsole = new Label();
        rtbConsole = new RichTextBox();
        btnClear = new Button();
        toolTip = new ToolTip(components);
        tabMain.SuspendLayout();
        tabControle.SuspendLayout();
        tabConnexion.SuspendLayout();
        tabConfig.SuspendLayout();
        grpLiaison.SuspendLayout();
        grpModule.SuspendLayout();
        grpMode.SuspendLayout();
        grpServos.SuspendLayout();
        grpCustom.SuspendLayout();
        grpLanguage.SuspendLayout();
        grpPositions.SuspendLayout();
        grpInfos.SuspendLayout();
        pnlConsole.SuspendLayout();
        ((ISupportInitialize)numTcpPort).BeginInit();
        ((ISupportInitialize)numOpen).BeginInit();
        ((ISupportInitialize)numClose).BeginInit();
        ((ISupportInitialize)numAngle).BeginInit();
        SuspendLayout();
        //
        // btnConnect
        //
        btnConnect.UseVisualStyleBackColor = false;
        btnConnect.BackColor = DisconnectedColor;
        btnConnect.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnConnect.ForeColor = Color.White;
        btnConnect.Location = new Point(8, 5);
        btnConnect.Name = "btnConnect";
        btnConnect.Size = new Size(118, 30);
        btnConnect.TabIndex = 0;
        btnConnect.Text = "Connect";
        btnConnect.Click += btnConnect_Click;
        //
        // lblStatus
        //
        lblStatus.AutoEllipsis = true;
        lblStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblStatus.ForeColor = Color.Red;
        lblStatus.Location = new Point(132, 12);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(208, 18);
        lblStatus.TabIndex = 1;
        lblStatus.Text = "Disconnected";
        //
        // btnConsole
        //
        btnConsole.UseVisualStyleBackColor = true;
        btnConsole.Location = new Point(346, 4);
        btnConsole.Name = "btnConsole";
        btnConsole.Size = new Size(42, 28);
        btnConsole.TabIndex = 2;
        btnConsole.Text = "<<";
        btnConsole.Click += btnConsole_Click;
        //
        // lblDevice
        //
        lblDevice.AutoEllipsis = true;
        lblDevice.ForeColor = Color.DimGray;
        lblDevice.Location = new Point(10, 40);
        lblDevice.Name = "lblDevice";
        lblDevice.Size = new Size(306, 18);
        lblDevice.TabIndex = 3;
        lblDevice.Text = "";
        //
        // lblAppVersion
        //
        lblAppVersion.ForeColor = Color.DimGray;
        lblAppVersion.TextAlign = ContentAlignment.TopRight;
        lblAppVersion.Location = new Point(318, 40);
        lblAppVersion.Name = "lblAppVersion";
        lblAppVersion.Size = new Size(70, 18);
        lblAppVersion.TabIndex = 4;
        lblAppVersion.Text = "V";
        //
        // tabMain
        //
        tabMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        tabMain.SelectedIndex = 0;
        tabMain.Controls.Add(tabControle);
        tabMain.Controls.Add(tabConnexion);
        tabMain.Controls.Add(tabConfig);
        tabMain.Location = new Point(8, 60);
        tabMain.Name = "tabMain";
        tabMain.Size = new Size(384, 490);
        tabMain.TabIndex = 5;
        //
        // tabControle
        //
        tabControle.Padding = new Padding(3);
        tabControle.UseVisualStyleBackColor = true;
        tabControle.Controls.Add(grpPositions);
        tabControle.Controls.Add(grpInfos);
        tabControle.Location = new Point(4, 24);
        tabControle.Name = "tabControle";
        tabControle.Size = new Size(376, 464);
        tabControle.TabIndex = 0;
        tabControle.Text = "Control";
        //
        // tabConnexion
        //
        tabConnexion.Padding = new Padding(3);
        tabConnexion.UseVisualStyleBackColor = true;
        tabConnexion.Controls.Add(grpLiaison);
        tabConnexion.Controls.Add(grpModule);
        tabConnexion.Location = new Point(4, 24);
        tabConnexion.Name = "tabConnexion";
        tabConnexion.Size = new Size(376, 464);
        tabConnexion.TabIndex = 1;
        tabConnexion.Text = "Connection";
        //
        // tabConfig
        //
        tabConfig.Padding = new Padding(3);
        tabConfig.UseVisualStyleBackColor = true;
        tabConfig.Controls.Add(grpMode);
        tabConfig.Controls.Add(grpServos);
        tabConfig.Controls.Add(grpCustom);
        tabConfig.Controls.Add(grpLanguage);
        tabConfig.Location = new Point(4, 24);
        tabConfig.Name = "tabConfig";
        tabConfig.Size = new Size(376, 464);
        tabConfig.TabIndex = 2;
        tabConfig.Text = "Settings";
        //
        // grpLiaison
        //
        grpLiaison.Controls.Add(rbUsb);
        grpLiaison.Controls.Add(cboPort);
        grpLiaison.Controls.Add(btnRefresh);
        grpLiaison.Controls.Add(lblBaud);
        grpLiaison.Controls.Add(cboBaud);
        grpLiaison.Controls.Add(rbWifi);
        grpLiaison.Controls.Add(lblHost);
        grpLiaison.Controls.Add(txtHost);
        grpLiaison.Controls.Add(lblTcpPort);
        grpLiaison.Controls.Add(numTcpPort);
        grpLiaison.Controls.Add(btnSearch);
        grpLiaison.Location = new Point(6, 6);
        grpLiaison.Name = "grpLiaison";
        grpLiaison.Size = new Size(362, 150);
        grpLiaison.TabIndex = 0;
        grpLiaison.TabStop = false;
        grpLiaison.Text = "Link";
        //
        // rbUsb
        //
        rbUsb.Checked = true;
        rbUsb.TabStop = true;
        rbUsb.Location = new Point(10, 24);
        rbUsb.Name = "rbUsb";
        rbUsb.Size = new Size(56, 22);
        rbUsb.TabIndex = 0;
        rbUsb.Text = "USB";
        rbUsb.CheckedChanged += rbLink_CheckedChanged;
        //
        // cboPort
        //
        cboPort.DropDownStyle = ComboBoxStyle.DropDownList;
        cboPort.FormattingEnabled = true;
        cboPort.Location = new Point(70, 22);
        cboPort.Name = "cboPort";
        cboPort.Size = new Size(200, 23);
        cboPort.TabIndex = 1;
        //
        // btnRefresh
        //
        btnRefresh.UseVisualStyleBackColor = true;
        btnRefresh.Location = new Point(276, 20);
        btnRefresh.Name = "btnRefresh";
        btnRefresh.Size = new Size(78, 28);
        btnRefresh.TabIndex = 2;
        btnRefresh.Text = "Refresh";
        btnRefresh.Click += btnRefresh_Click;
        //
        // lblBaud
        //
        lblBaud.AutoSize = true;
        lblBaud.Location = new Point(70, 56);
        lblBaud.Name = "lblBaud";
        lblBaud.TabIndex = 3;
        lblBaud.Text = "Baud:";
        //
        // cboBaud
        //
        cboBaud.DropDownStyle = ComboBoxStyle.DropDownList;
        cboBaud.FormattingEnabled = true;
        cboBaud.Location = new Point(120, 52);
        cboBaud.Name = "cboBaud";
        cboBaud.Size = new Size(80, 23);
        cboBaud.TabIndex = 4;
        //
        // rbWifi
        //
        rbWifi.Location = new Point(10, 90);
        rbWifi.Name = "rbWifi";
        rbWifi.Size = new Size(56, 22);
        rbWifi.TabIndex = 5;
        rbWifi.Text = "WiFi";
        rbWifi.CheckedChanged += rbLink_CheckedChanged;
        //
        // lblHost
        //
        lblHost.AutoSize = true;
        lblHost.Location = new Point(70, 92);
        lblHost.Name = "lblHost";
        lblHost.TabIndex = 6;
        lblHost.Text = "IP:";
        //
        // txtHost
        //
        txtHost.Location = new Point(100, 88);
        txtHost.Name = "txtHost";
        txtHost.Size = new Size(120, 23);
        txtHost.TabIndex = 7;
        txtHost.Text = "192.168.4.15";
        //
        // lblTcpPort
        //
        lblTcpPort.AutoSize = true;
        lblTcpPort.Location = new Point(226, 92);
        lblTcpPort.Name = "lblTcpPort";
        lblTcpPort.TabIndex = 8;
        lblTcpPort.Text = "Port:";
        //
        // numTcpPort
        //
        numTcpPort.Maximum = 65535;
        numTcpPort.Minimum = 1;
        numTcpPort.Value = CalibLightTcp.DefaultPort;
        numTcpPort.Location = new Point(268, 88);
        numTcpPort.Name = "numTcpPort";
        numTcpPort.Size = new Size(64, 23);
        numTcpPort.TabIndex = 9;
        //
        // btnSearch
        //
        btnSearch.UseVisualStyleBackColor = true;
        btnSearch.Location = new Point(100, 116);
        btnSearch.Name = "btnSearch";
        btnSearch.Size = new Size(120, 28);
        btnSearch.TabIndex = 10;
        btnSearch.Text = "Search";
        btnSearch.Click += btnSearch_Click;
        //
        // grpModule
        //
        grpModule.Controls.Add(btnWifiLocal);
        grpModule.Controls.Add(btnFirmware);
        grpModule.Controls.Add(lblModuleHint);
        grpModule.Location = new Point(6, 164);
        grpModule.Name = "grpModule";
        grpModule.Size = new Size(362, 96);
        grpModule.TabIndex = 1;
        grpModule.TabStop = false;
        grpModule.Text = "Module";
        //
        // btnWifiLocal
        //
        btnWifiLocal.UseVisualStyleBackColor = true;
        btnWifiLocal.Location = new Point(10, 24);
        btnWifiLocal.Name = "btnWifiLocal";
        btnWifiLocal.Size = new Size(166, 32);
        btnWifiLocal.TabIndex = 0;
        btnWifiLocal.Text = "Local WiFi...";
        btnWifiLocal.Click += btnWifiLocal_Click;
        //
        // btnFirmware
        //
        btnFirmware.UseVisualStyleBackColor = true;
        btnFirmware.Location = new Point(186, 24);
        btnFirmware.Name = "btnFirmware";
        btnFirmware.Size = new Size(166, 32);
        btnFirmware.TabIndex = 1;
        btnFirmware.Text = "Firmware...";
        btnFirmware.Click += btnFirmware_Click;
        //
        // lblModuleHint
        //
        lblModuleHint.AutoSize = true;
        lblModuleHint.ForeColor = Color.DimGray;
        lblModuleHint.Location = new Point(10, 66);
        lblModuleHint.Name = "lblModuleHint";
        lblModuleHint.TabIndex = 2;
        lblModuleHint.Text = "Local WiFi: join the home router.   Firmware: over USB.";
        //
        // grpMode
        //
        grpMode.Controls.Add(lblModeActuel);
        grpMode.Controls.Add(lblMode);
        grpMode.Controls.Add(lblNouveauMode);
        grpMode.Controls.Add(cboMode);
        grpMode.Controls.Add(btnMode);
        grpMode.Location = new Point(6, 6);
        grpMode.Name = "grpMode";
        grpMode.Size = new Size(362, 118);
        grpMode.TabIndex = 0;
        grpMode.TabStop = false;
        grpMode.Text = "Mode";
        //
        // lblModeActuel
        //
        lblModeActuel.AutoSize = true;
        lblModeActuel.Location = new Point(10, 26);
        lblModeActuel.Name = "lblModeActuel";
        lblModeActuel.TabIndex = 0;
        lblModeActuel.Text = "Current:";
        //
        // lblMode
        //
        lblMode.AutoEllipsis = true;
        lblMode.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblMode.Location = new Point(76, 26);
        lblMode.Name = "lblMode";
        lblMode.Size = new Size(278, 18);
        lblMode.TabIndex = 1;
        lblMode.Text = "-";
        //
        // lblNouveauMode
        //
        lblNouveauMode.AutoSize = true;
        lblNouveauMode.Location = new Point(10, 56);
        lblNouveauMode.Name = "lblNouveauMode";
        lblNouveauMode.TabIndex = 2;
        lblNouveauMode.Text = "New:";
        //
        // cboMode
        //
        cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cboMode.FormattingEnabled = true;
        cboMode.Location = new Point(76, 52);
        cboMode.Name = "cboMode";
        cboMode.Size = new Size(276, 23);
        cboMode.TabIndex = 3;
        //
        // btnMode
        //
        btnMode.UseVisualStyleBackColor = true;
        btnMode.Location = new Point(76, 82);
        btnMode.Name = "btnMode";
        btnMode.Size = new Size(140, 28);
        btnMode.TabIndex = 4;
        btnMode.Text = "Change mode";
        btnMode.Click += btnMode_Click;
        //
        // grpServos
        //
        grpServos.Controls.Add(lblOpen);
        grpServos.Controls.Add(numOpen);
        grpServos.Controls.Add(btnAngles);
        grpServos.Controls.Add(lblClose);
        grpServos.Controls.Add(numClose);
        grpServos.Controls.Add(btnReadAngles);
        grpServos.Controls.Add(lblAngle);
        grpServos.Controls.Add(numAngle);
        grpServos.Controls.Add(btnPosition);
        grpServos.Location = new Point(6, 130);
        grpServos.Name = "grpServos";
        grpServos.Size = new Size(362, 132);
        grpServos.TabIndex = 1;
        grpServos.TabStop = false;
        grpServos.Text = "Servos";
        //
        // lblOpen
        //
        lblOpen.AutoSize = true;
        lblOpen.Location = new Point(10, 30);
        lblOpen.Name = "lblOpen";
        lblOpen.TabIndex = 0;
        lblOpen.Text = "Open:";
        //
        // numOpen
        //
        numOpen.Maximum = 179;
        numOpen.Minimum = 1;
        numOpen.Value = 1;
        numOpen.Location = new Point(80, 26);
        numOpen.Name = "numOpen";
        numOpen.Size = new Size(64, 23);
        numOpen.TabIndex = 1;
        //
        // btnAngles
        //
        btnAngles.UseVisualStyleBackColor = true;
        btnAngles.Location = new Point(160, 24);
        btnAngles.Name = "btnAngles";
        btnAngles.Size = new Size(192, 28);
        btnAngles.TabIndex = 2;
        btnAngles.Text = "Save angles";
        btnAngles.Click += btnAngles_Click;
        //
        // lblClose
        //
        lblClose.AutoSize = true;
        lblClose.Location = new Point(10, 64);
        lblClose.Name = "lblClose";
        lblClose.TabIndex = 3;
        lblClose.Text = "Closed:";
        //
        // numClose
        //
        numClose.Maximum = 179;
        numClose.Minimum = 1;
        numClose.Value = 179;
        numClose.Location = new Point(80, 60);
        numClose.Name = "numClose";
        numClose.Size = new Size(64, 23);
        numClose.TabIndex = 4;
        //
        // btnReadAngles
        //
        btnReadAngles.UseVisualStyleBackColor = true;
        btnReadAngles.Location = new Point(160, 58);
        btnReadAngles.Name = "btnReadAngles";
        btnReadAngles.Size = new Size(192, 28);
        btnReadAngles.TabIndex = 5;
        btnReadAngles.Text = "Read";
        btnReadAngles.Click += btnReadAngles_Click;
        //
        // lblAngle
        //
        lblAngle.AutoSize = true;
        lblAngle.Location = new Point(10, 98);
        lblAngle.Name = "lblAngle";
        lblAngle.TabIndex = 6;
        lblAngle.Text = "Angle:";
        //
        // numAngle
        //
        numAngle.Maximum = 180;
        numAngle.Minimum = 0;
        numAngle.Value = 90;
        numAngle.Location = new Point(80, 94);
        numAngle.Name = "numAngle";
        numAngle.Size = new Size(64, 23);
        numAngle.TabIndex = 7;
        //
        // btnPosition
        //
        btnPosition.UseVisualStyleBackColor = true;
        btnPosition.Location = new Point(160, 92);
        btnPosition.Name = "btnPosition";
        btnPosition.Size = new Size(192, 28);
        btnPosition.TabIndex = 8;
        btnPosition.Text = "Move servos";
        btnPosition.Click += btnPosition_Click;
        //
        // grpCustom
        //
        grpCustom.Controls.Add(lblCommande);
        grpCustom.Controls.Add(txtCommand);
        grpCustom.Controls.Add(btnSend);
        grpCustom.Controls.Add(btnHelp);
        grpCustom.Location = new Point(6, 268);
        grpCustom.Name = "grpCustom";
        grpCustom.Size = new Size(362, 96);
        grpCustom.TabIndex = 2;
        grpCustom.TabStop = false;
        grpCustom.Text = "Custom commands";
        //
        // lblCommande
        //
        lblCommande.AutoSize = true;
        lblCommande.Location = new Point(10, 28);
        lblCommande.Name = "lblCommande";
        lblCommande.TabIndex = 0;
        lblCommande.Text = "Command:";
        //
        // txtCommand
        //
        txtCommand.Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
        txtCommand.Location = new Point(86, 24);
        txtCommand.Name = "txtCommand";
        txtCommand.Size = new Size(266, 22);
        txtCommand.TabIndex = 1;
        txtCommand.KeyDown += txtCommand_KeyDown;
        //
        // btnSend
        //
        btnSend.UseVisualStyleBackColor = true;
        btnSend.Location = new Point(86, 56);
        btnSend.Name = "btnSend";
        btnSend.Size = new Size(128, 28);
        btnSend.TabIndex = 2;
        btnSend.Text = "Send";
        btnSend.Click += btnSend_Click;
        //
        // btnHelp
        //
        btnHelp.UseVisualStyleBackColor = true;
        btnHelp.Location = new Point(224, 56);
        btnHelp.Name = "btnHelp";
        btnHelp.Size = new Size(128, 28);
        btnHelp.TabIndex = 3;
        btnHelp.Text = "Help";
        btnHelp.Click += btnHelp_Click;
        //
        // grpLanguage
        //
        grpLanguage.Controls.Add(cboLanguage);
        grpLanguage.Location = new Point(6, 370);
        grpLanguage.Name = "grpLanguage";
        grpLanguage.Size = new Size(362, 58);
        grpLanguage.TabIndex = 3;
        grpLanguage.TabStop = false;
        grpLanguage.Text = "Language / Langue";
        //
        // cboLanguage
        //
        cboLanguage.DropDownStyle = ComboBoxStyle.DropDownList;
        cboLanguage.FormattingEnabled = true;
        cboLanguage.Location = new Point(10, 22);
        cboLanguage.Name = "cboLanguage";
        cboLanguage.Size = new Size(200, 23);
        cboLanguage.TabIndex = 0;
        //
        // grpPositions
        //
        grpPositions.Controls.Add(btnFil0);
        grpPositions.Controls.Add(btnFil1);
        grpPositions.Controls.Add(btnFil2);
        grpPositions.Controls.Add(btnFil3);
        grpPositions.Controls.Add(btnFil4);
        grpPositions.Controls.Add(btnFil5);
        grpPositions.Location = new Point(6, 6);
        grpPositions.Name = "grpPositions";
        grpPositions.Size = new Size(362, 118);
        grpPositions.TabIndex = 0;
        grpPositions.TabStop = false;
        grpPositions.Text = "Positions";
        //
        // btnFil0
        //
        btnFil0.UseVisualStyleBackColor = true;
        btnFil0.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnFil0.Location = new Point(10, 22);
        btnFil0.Name = "btnFil0";
        btnFil0.Size = new Size(110, 40);
        btnFil0.TabIndex = 0;
        btnFil0.Text = "FIL0";
        btnFil0.Tag = "0";
        btnFil0.Click += btnFil_Click;
        //
        // btnFil1
        //
        btnFil1.UseVisualStyleBackColor = true;
        btnFil1.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnFil1.Location = new Point(126, 22);
        btnFil1.Name = "btnFil1";
        btnFil1.Size = new Size(110, 40);
        btnFil1.TabIndex = 1;
        btnFil1.Text = "FIL1";
        btnFil1.Tag = "1";
        btnFil1.Click += btnFil_Click;
        //
        // btnFil2
        //
        btnFil2.UseVisualStyleBackColor = true;
        btnFil2.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnFil2.Location = new Point(242, 22);
        btnFil2.Name = "btnFil2";
        btnFil2.Size = new Size(110, 40);
        btnFil2.TabIndex = 2;
        btnFil2.Text = "FIL2";
        btnFil2.Tag = "2";
        btnFil2.Click += btnFil_Click;
        //
        // btnFil3
        //
        btnFil3.UseVisualStyleBackColor = true;
        btnFil3.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnFil3.Location = new Point(10, 68);
        btnFil3.Name = "btnFil3";
        btnFil3.Size = new Size(110, 40);
        btnFil3.TabIndex = 3;
        btnFil3.Text = "FIL3";
        btnFil3.Tag = "3";
        btnFil3.Click += btnFil_Click;
        //
        // btnFil4
        //
        btnFil4.UseVisualStyleBackColor = true;
        btnFil4.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnFil4.Location = new Point(126, 68);
        btnFil4.Name = "btnFil4";
        btnFil4.Size = new Size(110, 40);
        btnFil4.TabIndex = 4;
        btnFil4.Text = "FIL4";
        btnFil4.Tag = "4";
        btnFil4.Click += btnFil_Click;
        //
        // btnFil5
        //
        btnFil5.UseVisualStyleBackColor = true;
        btnFil5.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        btnFil5.Location = new Point(242, 68);
        btnFil5.Name = "btnFil5";
        btnFil5.Size = new Size(110, 40);
        btnFil5.TabIndex = 5;
        btnFil5.Text = "FIL5";
        btnFil5.Tag = "5";
        btnFil5.Click += btnFil_Click;
        //
        // grpInfos
        //
        grpInfos.Controls.Add(btnQVersion);
        grpInfos.Controls.Add(btnQDescription);
        grpInfos.Controls.Add(btnQPosition);
        grpInfos.Controls.Add(btnQMode);
        grpInfos.Controls.Add(btnQTemp);
        grpInfos.Controls.Add(lblTemp);
        grpInfos.Location = new Point(6, 130);
        grpInfos.Name = "grpInfos";
        grpInfos.Size = new Size(362, 120);
        grpInfos.TabIndex = 1;
        grpInfos.TabStop = false;
        grpInfos.Text = "Information";
        //
        // btnQVersion
        //
        btnQVersion.UseVisualStyleBackColor = true;
        btnQVersion.Location = new Point(10, 22);
        btnQVersion.Name = "btnQVersion";
        btnQVersion.Size = new Size(110, 28);
        btnQVersion.TabIndex = 0;
        btnQVersion.Text = "Version";
        btnQVersion.Tag = ":IVE3;#";
        btnQVersion.Click += btnQuick_Click;
        //
        // btnQDescription
        //
        btnQDescription.UseVisualStyleBackColor = true;
        btnQDescription.Location = new Point(126, 22);
        btnQDescription.Name = "btnQDescription";
        btnQDescription.Size = new Size(110, 28);
        btnQDescription.TabIndex = 1;
        btnQDescription.Text = "Description";
        btnQDescription.Tag = ":IDE3;#";
        btnQDescription.Click += btnQuick_Click;
        //
        // btnQPosition
        //
        btnQPosition.UseVisualStyleBackColor = true;
        btnQPosition.Location = new Point(242, 22);
        btnQPosition.Name = "btnQPosition";
        btnQPosition.Size = new Size(110, 28);
        btnQPosition.TabIndex = 2;
        btnQPosition.Text = "Position";
        btnQPosition.Tag = ":CFIL;#";
        btnQPosition.Click += btnQuick_Click;
        //
        // btnQMode
        //
        btnQMode.UseVisualStyleBackColor = true;
        btnQMode.Location = new Point(10, 56);
        btnQMode.Name = "btnQMode";
        btnQMode.Size = new Size(110, 28);
        btnQMode.TabIndex = 3;
        btnQMode.Text = "Mode";
        btnQMode.Tag = ":CGMO;#";
        btnQMode.Click += btnQuick_Click;
        //
        // btnQTemp
        //
        btnQTemp.UseVisualStyleBackColor = true;
        btnQTemp.Location = new Point(126, 56);
        btnQTemp.Name = "btnQTemp";
        btnQTemp.Size = new Size(110, 28);
        btnQTemp.TabIndex = 4;
        btnQTemp.Text = "Temperature";
        btnQTemp.Tag = ":CTEM;#";
        btnQTemp.Click += btnQuick_Click;
        //
        // lblTemp
        //
        lblTemp.AutoSize = true;
        lblTemp.Location = new Point(10, 92);
        lblTemp.Name = "lblTemp";
        lblTemp.TabIndex = 5;
        lblTemp.Text = "";
        //
        // pnlConsole
        //
        pnlConsole.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        pnlConsole.Controls.Add(lblConsole);
        pnlConsole.Controls.Add(rtbConsole);
        pnlConsole.Controls.Add(btnClear);
        pnlConsole.Location = new Point(400, 8);
        pnlConsole.Name = "pnlConsole";
        pnlConsole.Size = new Size(380, 542);
        pnlConsole.TabIndex = 6;
        //
        // lblConsole
        //
        lblConsole.AutoSize = true;
        lblConsole.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
        lblConsole.Location = new Point(0, 4);
        lblConsole.Name = "lblConsole";
        lblConsole.TabIndex = 0;
        lblConsole.Text = "Console";
        //
        // rtbConsole
        //
        rtbConsole.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        rtbConsole.BackColor = Color.White;
        rtbConsole.DetectUrls = false;
        rtbConsole.Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
        rtbConsole.HideSelection = false;
        rtbConsole.ReadOnly = true;
        rtbConsole.Location = new Point(0, 26);
        rtbConsole.Name = "rtbConsole";
        rtbConsole.Size = new Size(380, 478);
        rtbConsole.TabIndex = 1;
        rtbConsole.Text = "";
        //
        // btnClear
        //
        btnClear.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        btnClear.UseVisualStyleBackColor = true;
        btnClear.Location = new Point(0, 510);
        btnClear.Name = "btnClear";
        btnClear.Size = new Size(150, 28);
        btnClear.TabIndex = 2;
        btnClear.Text = "Clear console";
        btnClear.Click += btnClear_Click;
        //
        // toolTip
        //
        toolTip.AutoPopDelay = 15000;
        toolTip.InitialDelay = 500;
        toolTip.ReshowDelay = 100;
        //
        // MainForm
        //
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(788, 558);
        Controls.Add(pnlConsole);
        Controls.Add(tabMain);
        Controls.Add(lblAppVersion);
        Controls.Add(lblDevice);
        Controls.Add(btnConsole);
        Controls.Add(lblStatus);
        Controls.Add(btnConnect);
        Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
        KeyPreview = true;
        MinimumSize = new Size(416, MinWindowHeight);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "CalibLight Control";
        FormClosing += MainForm_FormClosing;
        Load += MainForm_Load;
        KeyDown += MainForm_KeyDown;
        pnlConsole.ResumeLayout(false);
        pnlConsole.PerformLayout();
        grpInfos.ResumeLayout(false);
        grpInfos.PerformLayout();
        grpPositions.ResumeLayout(false);
        grpLanguage.ResumeLayout(false);
        grpCustom.ResumeLayout(false);
        grpCustom.PerformLayout();
        grpServos.ResumeLayout(false);
        grpServos.PerformLayout();
        grpMode.ResumeLayout(false);
        grpMode.PerformLayout();
        grpModule.ResumeLayout(false);
        grpModule.PerformLayout();
        grpLiaison.ResumeLayout(false);
        grpLiaison.PerformLayout();
        tabConfig.ResumeLayout(false);
        tabConnexion.ResumeLayout(false);
        tabControle.ResumeLayout(false);
        tabMain.ResumeLayout(false);
        ((ISupportInitialize)numTcpPort).EndInit();
        ((ISupportInitialize)numOpen).EndInit();
        ((ISupportInitialize)numClose).EndInit();
        ((ISupportInitialize)numAngle).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>Couleurs du bouton Connexion : vert quand un lien est ouvert, rouge sinon.</summary>
    private static readonly Color ConnectedColor = Color.FromArgb(0, 150, 60);
    /// <summary>
    /// ConnectedColor also marks the current filter button in ShowCurrentPosition;
    /// DisconnectedColor also colours the status text while idle.
    /// </summary>
    private static readonly Color DisconnectedColor = Color.FromArgb(200, 40, 40);

    /// <summary>Hauteur minimale de la fenêtre.</summary>
    private const int MinWindowHeight = 520;
    /// <summary>
    /// Largeur seule fixée (hauteur 0) : la hauteur reste libre.
    /// </summary>
    public override Size MaximumSize
    {
        get { return base.MaximumSize; }
        set
        {
            // A width-only limit (height 0 or less) gets a large height instead, max(4000, twice
            // the virtual screen height), so for a 1080-pixel screen the height limit is 4000 and
            // vertical resizing stays free. Size.Empty passes through unchanged.
            if (value.Width > 0 && value.Height <= 0)
                value = new Size(value.Width, Math.Max(4000, SystemInformation.VirtualScreen.Height * 2));
            base.MaximumSize = value;
            // Locking the width must not leave the window below the minimum height.
            if (value.Width > 0 && Height < MinWindowHeight) Height = MinWindowHeight;
        }
    }

    /// <summary>
    /// Couleur du bouton Connexion : vert quand un lien est ouvert (COM ou module Wi-Fi), rouge sinon.
    /// Le bouton devient Déconnexion sitôt connecté ; déconnecté, le statut rappelle la destination.
    /// </summary>
    private void UpdateConnectButton()
    {
        bool on = link != null;
        // Green with Disconnect while a link exists, red with Connect otherwise; the text is
        // translated each time.
        btnConnect.BackColor = on ? ConnectedColor : DisconnectedColor;
        btnConnect.ForeColor = Color.White;
        btnConnect.Text = Lang.T(on ? "Disconnect" : "Connect");
        toolTip.SetToolTip(btnConnect, on ? Lang.T("TipDisconnect") : Lang.T("TipConnect", TargetText()));
        // Only the disconnected messages, or no status yet, are replaced by "disconnected, target
        // X"; a result such as NoneFound or FoundOne stays visible after a search.
        if (!on && (statusKey == null || statusKey == "Disconnected" || statusKey == "DisconnectedTo"))
            SetStatus(DisconnectedColor, "DisconnectedTo", TargetText());
        else if (on) lblStatus.ForeColor = ConnectedColor;
    }

    /// <summary>Fixe le libellé de statut sous la couleur choisie, retient la clé pour le relire en changeant de langue.</summary>
    private void SetStatus(Color color, string key, params object[] args)
    {
        // Key and arguments are kept so ApplyLanguage can rebuild the same text in another
        // language.
        statusKey = key;
        statusArgs = args;
        lblStatus.Text = Lang.T(key, args);
        lblStatus.ForeColor = color;
    }

    /// <summary>Destination actuelle de "Connecter" (USB : port / Wi-Fi : hote:port).</summary>
    private string TargetText()
    {
        // Used in the idle status and the connect tooltip, so the target shown follows the current
        // fields.
        if (rbUsb.Checked)
        {
            PortInfo p = cboPort.SelectedItem as PortInfo;
            return p != null ? p.Name : Lang.T("UsbNoPort");
        }
        string host = txtHost.Text.Trim();
        int port = (int)numTcpPort.Value;
        return "WiFi " + (host.Length > 0 ? host : "?") + (port != CalibLightTcp.DefaultPort ? ":" + port : "");
    }

    protected override void OnLoad(EventArgs e)
    {
        // Le texte du bouton suit la destination saisie tant que rien n'est connecté
        EventHandler onTarget = (s, ev) => { if (link == null) UpdateConnectButton(); };
        cboPort.SelectedIndexChanged += onTarget;
        txtHost.TextChanged += onTarget;
        numTcpPort.ValueChanged += onTarget;
        rbUsb.CheckedChanged += onTarget;
        // EnabledChanged fires only on a real change; disabling with no link means a connection
        // attempt is running, and re-enabling restores the normal look.
        btnConnect.EnabledChanged += (s, ev) =>   // pendant la connexion : bouton orange « Connexion... »
        {
            if (!btnConnect.Enabled && link == null)
            {
                btnConnect.BackColor = Color.DarkOrange;
                btnConnect.Text = Lang.T("Connecting");
            }
            else UpdateConnectButton();
        };
        // Calling the base last raises the Load event after the handlers above exist.
        base.OnLoad(e);
    }

    /// <summary>Sélecteur de langue : anglais ou français. Mémorisé dans settings.ini.</summary>
    private void InitLanguageSelector()
    {
        languageInit = true;
        cboLanguage.Items.Clear();
        cboLanguage.Items.AddRange(new object[] { "English", "Français" });
        // Any code other than "fr" shows English.
        cboLanguage.SelectedIndex = (Lang.Code == "fr") ? 1 : 0;
        // A later choice switches the language, relabels the whole form and saves the code at
        // once.
        cboLanguage.SelectedIndexChanged += (s, e) =>
        {
            if (languageInit) return;
            Lang.Set(cboLanguage.SelectedIndex == 1 ? "fr" : "en");
            ApplyLanguage();
            SaveSettings();
        };
        languageInit = false;
    }

    /// <summary>
    /// Applique les textes de la langue courante : toute l'UI (composants, tooltips,
    /// titres des GroupBox), le combo des modes recréé, la console
    /// et les libellés dynamiques. Appelée au démarrage et après changement de langue.
    /// SuspendLayout/ResumeLayout pour ne pas se redisposer à chaque libellé.
    /// </summary>
    private void ApplyLanguage()
    {
        // Layout is suspended so the many text changes below cause a single layout pass at
        // ResumeLayout.
        SuspendLayout();

        // Onglets
        tabControle.Text = Lang.T("TabControl");
        tabConnexion.Text = Lang.T("TabConnection");
        tabConfig.Text = Lang.T("TabSettings");
        // Connexion : liaison + module
        grpLiaison.Text = Lang.T("GrpLink");
        lblBaud.Text = Lang.T("Baud");
        lblHost.Text = Lang.T("Ip");
        lblTcpPort.Text = Lang.T("Port");
        btnRefresh.Text = Lang.T("Refresh");
        btnSearch.Text = Lang.T("Search");
        grpModule.Text = Lang.T("GrpModule");
        btnWifiLocal.Text = Lang.T("LocalWifi");
        btnFirmware.Text = Lang.T("Firmware");
        lblModuleHint.Text = Lang.T("ModuleHint");
        // Réglage : mode, servos, commandes libres, langue
        grpMode.Text = Lang.T("GrpMode");
        lblModeActuel.Text = Lang.T("CurrentMode");
        lblNouveauMode.Text = Lang.T("NewMode");
        btnMode.Text = Lang.T("ChangeMode");
        // Combo des modes : les items sont des libellés, recréés dans la langue courante
        // (l'indice reste 0 manuel / 1 auto / 2 servos = la valeur du boîtier - 1).
        int ci = cboMode.SelectedIndex;
        cboMode.BeginUpdate();
        cboMode.Items.Clear();
        for (int i = 1; i <= 3; i++) cboMode.Items.Add(ModeText(i));
        cboMode.EndUpdate();
        cboMode.SelectedIndex = (ci >= 0) ? ci : 0;
        grpServos.Text = Lang.T("GrpServos");
        lblOpen.Text = Lang.T("OpenAngleLbl");
        lblClose.Text = Lang.T("ClosedAngleLbl");
        lblAngle.Text = Lang.T("MoveAngleLbl");
        btnAngles.Text = Lang.T("SaveAngles");
        btnReadAngles.Text = Lang.T("ReadAngles");
        btnPosition.Text = Lang.T("MoveServos");
        grpCustom.Text = Lang.T("GrpCustom");
        lblCommande.Text = Lang.T("CommandLbl");
        btnSend.Text = Lang.T("Send");
        btnHelp.Text = Lang.T("Help");
        grpLanguage.Text = Lang.T("GrpLanguage");
        // Contrôle : positions, informations
        grpPositions.Text = Lang.T("GrpPositions");
        grpInfos.Text = Lang.T("GrpInfo");
        btnQVersion.Text = Lang.T("QVersion");
        btnQDescription.Text = Lang.T("QDescription");
        btnQPosition.Text = Lang.T("QPosition");
        btnQMode.Text = Lang.T("QMode");
        btnQTemp.Text = Lang.T("QTemperature");

        // Console
        lblConsole.Text = Lang.T("Console");
        btnClear.Text = Lang.T("ClearConsole");

        // Bulles d'aide
        toolTip.SetToolTip(rbUsb, Lang.T("TipUsb"));
        toolTip.SetToolTip(rbWifi, Lang.T("TipWifi"));
        toolTip.SetToolTip(cboBaud, Lang.T("TipBaud"));
        toolTip.SetToolTip(btnRefresh, Lang.T("TipRefresh"));
        toolTip.SetToolTip(txtHost, Lang.T("TipHost"));
        toolTip.SetToolTip(btnSearch, Lang.T("TipSearch"));
        toolTip.SetToolTip(btnWifiLocal, Lang.T("TipLocalWifi"));
        toolTip.SetToolTip(btnFirmware, Lang.T("TipFirmware"));
        toolTip.SetToolTip(btnConsole, Lang.T("TipConsole"));
        // Each filter tooltip gets the translated position name and its number.
        for (int i = 0; i < btnFil.Length; i++)
            toolTip.SetToolTip(btnFil[i], Lang.T("TipFil", PositionName(i), i));
        toolTip.SetToolTip(btnPosition, Lang.T("TipMove"));
        toolTip.SetToolTip(numAngle, Lang.T("TipMove"));
        toolTip.SetToolTip(btnAngles, Lang.T("TipSaveAngles"));
        toolTip.SetToolTip(btnReadAngles, Lang.T("TipReadAngles"));
        toolTip.SetToolTip(txtCommand, Lang.T("TipCommand"));
        // Chaque bouton rappelle sa commande
        foreach (Button b in new Button[] { btnQVersion, btnQDescription, btnQPosition, btnQMode, btnQTemp })
            toolTip.SetToolTip(b, Lang.T("TipQuick", b.Tag));

        // Libellés qui portent un état : mode, appareil, température
        lblMode.Text = currentMode.HasValue ? ModeText(currentMode.Value) : "-";
        UpdateDeviceLabel();
        lblTemp.Text = (tempRaw != null) ? Lang.T("Temperature", tempRaw) : "";

        // Libellé d'état : retraduit dans la langue choisie
        if (statusKey != null) lblStatus.Text = Lang.T(statusKey, statusArgs);
        // Runs last because it may overwrite the status with the translated disconnected message.
        UpdateConnectButton();  // le texte du bouton suit Connexion/Déconnexion dans la bonne langue

        ResumeLayout(true);
    }

    /// <summary>Lecture d'un réglage isolé (utilisée avant le chargement des réglages).</summary>
    private static string ReadSetting(string key)
    {
        try
        {
            // Uses the same split at the first '=' as LoadSettings; the first line with the key
            // wins, and a missing file, missing key or read error returns null.
            if (!File.Exists(SettingsFile)) return null;
            foreach (string line in File.ReadAllLines(SettingsFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(0, eq).Trim() == key)
                    return line.Substring(eq + 1).Trim();
            }
        }
        catch { }
        return null;
    }

    protected override void OnShown(EventArgs e)
    {
        // Hauteur minimale imposée à l'affichage
        if (MinimumSize.Height < MinWindowHeight) MinimumSize = new Size(MinimumSize.Width, MinWindowHeight);
        if (Height < MinWindowHeight) Height = Math.Max(MinWindowHeight, 600);
        // These labels cut long text with an ellipsis, so each text change copies the full text
        // into the tooltip; changes made before Shown do not set one.
        lblDevice.TextChanged += (s, ev) => toolTip.SetToolTip(lblDevice, lblDevice.Text);  // infobulle : texte souvent tronqué
        lblStatus.TextChanged += (s, ev) => toolTip.SetToolTip(lblStatus, lblStatus.Text);  // idem
        lblMode.TextChanged += (s, ev) => toolTip.SetToolTip(lblMode, lblMode.Text);
        base.OnShown(e);
    }
}
}
