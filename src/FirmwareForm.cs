/*
 * A dialog that writes a .bin firmware to a board over a serial port and then tries to put its
 * earlier settings back. The user picks a port and a file, and Flash then runs Flash on a worker
 * thread. Flash can first read settings over CalibLightSerial. It then opens and closes the port
 * at 1200 baud, finds the bootloader port by comparing port lists, runs bossac and feeds its
 * output into the log and progress bar. Finally it waits for the firmware's port and resends the
 * saved values. Log and SetProgress are the worker's only route to the UI, and `running` stops the
 * form from closing meanwhile. After a run the caller can read LastFolder and FinalPort.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace CalibLightControl {
    /// <summary>
    /// Mise a jour du firmware de la carte Calibrex 4.33.
    ///
    /// Passe la carte en amorceur (1200 bauds), ecrit le fichier avec bossac
    /// ("-i -d --port= -U true -i -e -w -v fichier -R"), puis restaure les
    /// reglages lus avant la mise a jour (ReadSettings / RestoreSettings).
    /// </summary>
    [DesignerCategory("")]
    sealed class FirmwareForm : Form {

        ComboBox cboPort = new ComboBox();
        Button btnRefresh = new Button();
        TextBox txtFile = new TextBox();
        Button btnBrowse = new Button();
        Label lblFileInfo = new Label();
        CheckBox chkKeep = new CheckBox();
        Button btnFlash = new Button();
        Button btnClose = new Button();
        TextBox txtLog = new TextBox();
        ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Set after both confirmations and cleared in the finally of btnFlash_Click. While it is
        /// true the FormClosing handler cancels every close, including Escape through CancelButton.
        /// </summary>
        bool running;

        /// <summary>
        /// Seeded by the constructor and replaced by each accepted browse. ProposedFirmware
        /// searches this folder before the application's Firmware folder.
        /// </summary>
        public string LastFolder { get; private set; }
        /// <summary>
        /// Written on the worker thread inside Flash and read in the UI-thread finally after the
        /// await. It is null when no port was found after programming.
        /// </summary>
        public string FinalPort { get; private set; }

        public FirmwareForm(string preferredPort, string lastFolder, Icon icon){
            LastFolder = lastFolder;
            Text = Lang.T("F_Title");
            if(icon!=null) Icon = icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new SizeF(7f, 15f);
            ClientSize = new Size(620, 470);

            Label lblIntro = new Label(); lblIntro.Text = Lang.T("F_Help");
            lblIntro.Bounds = new Rectangle(12, 10, 596, 36);

            Label lblPort = new Label(); lblPort.Text = Lang.T("F_Port");
            lblPort.Bounds = new Rectangle(12, 56, 90, 20);
            cboPort.SetBounds(104, 52, 384, 23);
            cboPort.DropDownStyle = ComboBoxStyle.DropDownList;
            btnRefresh.SetBounds(496, 50, 112, 27);
            btnRefresh.Text = Lang.T("Refresh");
            // Passing null makes FillPorts try to keep whatever port is currently selected.
            btnRefresh.Click += delegate { FillPorts(null); };

            Label lblFile = new Label(); lblFile.Text = Lang.T("F_File");
            lblFile.Bounds = new Rectangle(12, 92, 90, 20);
            txtFile.SetBounds(104, 88, 444, 23);
            txtFile.TextChanged += delegate { UpdateFileInfo(); };
            btnBrowse.SetBounds(556, 86, 52, 27); btnBrowse.Text = "..."; btnBrowse.Click += new EventHandler(btnBrowse_Click);
            lblFileInfo.SetBounds(104, 114, 504, 18); lblFileInfo.ForeColor = SystemColors.GrayText;

            chkKeep.SetBounds(104, 136, 504, 22); chkKeep.Text = Lang.T("F_Keep"); chkKeep.Checked = true;

            btnFlash.SetBounds(104, 166, 160, 32); btnFlash.Text = Lang.T("F_Flash");
            btnFlash.Click += new EventHandler(btnFlash_Click);
            progress.SetBounds(272, 170, 336, 24);

            txtLog.SetBounds(12, 208, 596, 214);
            txtLog.Multiline = true; txtLog.ReadOnly = true; txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Font = new Font("Consolas", 8.5f);
            txtLog.BackColor = Color.White;

            btnClose.SetBounds(496, 430, 112, 30); btnClose.Text = Lang.T("Close");
            btnClose.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[]{lblIntro,lblPort,cboPort,btnRefresh,lblFile,txtFile,btnBrowse,lblFileInfo,chkKeep,btnFlash,progress,txtLog,btnClose});
            CancelButton = btnClose;

            // The handler checks only `running`, so the dialog closes normally when no flash is in
            // progress.
            FormClosing += delegate(object s, FormClosingEventArgs e){ if(running) e.Cancel=true; };

            FillPorts(preferredPort);
            string proposed = ProposedFirmware();
            if(proposed!=null) txtFile.Text = proposed;
            // Setting txtFile.Text above already raises TextChanged. This explicit call covers the
            // case where nothing was proposed and the text stays empty, so no event fires.
            UpdateFileInfo();
            Log("bossac : " + (FindBossac() ?? Lang.T("F_NotFound")));
        }

        /// <summary>
        /// Case-insensitive match on a file name only, without its folder. An optional suffix may
        /// come after the fixed prefix, followed by `_v`, dotted digits and `.bin`. Group 1 holds
        /// the version text, for example "Tormerel_4_33_iot_beta_v1.5.2.bin" gives "1.5.2".
        /// </summary>
        public static readonly Regex FirmwareRegex = new Regex(
            @"^Tormerel_4_33_iot(?:_\w+?)?_v(\d+(?:\.\d+)*)\.bin$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Selection order is the preferred name, else the name currently selected (both matched
        /// case-insensitively), else the first IsArduino port, else the first port. Any preferred
        /// name given wins over the current selection.
        /// </summary>
        void FillPorts(string preferred){
            string current = preferred ?? (cboPort.SelectedItem is PortInfo ? ((PortInfo)cboPort.SelectedItem).Name : null);
            List<PortInfo> ports = CalibLightSerial.ListAvailablePorts();
            cboPort.Items.Clear();
            foreach(PortInfo p in ports) cboPort.Items.Add(p);
            int idx = current==null ? -1 : ports.FindIndex(delegate(PortInfo p){ return p.Name.Equals(current, StringComparison.OrdinalIgnoreCase); });
            if(idx<0) idx = ports.FindIndex(delegate(PortInfo p){ return p.IsArduino; });
            if(idx<0 && ports.Count>0) idx = 0;
            // With an empty list idx stays -1, which clears the selection. btnFlash_Click then
            // finds no PortInfo and asks the user to choose a port.
            cboPort.SelectedIndex = idx;
        }

        /// <summary>Dossier de secours : le Firmware livre avec l'application.</summary>
        static string AppFirmwareDir {
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Firmware"); }
        }

        /// <summary>Version portee par le nom du fichier, ou null.</summary>
        static Version VersionOf(string file){
            // A null path becomes an empty name, which never matches, so the result is null.
            Match mt = FirmwareRegex.Match(Path.GetFileName(file ?? ""));
            Version v;
            // Version.TryParse needs two to four components, so a bare "v7" is padded to "7.0". A
            // string with more than four parts, or a part too large for an int, fails and yields
            // null, just like a name that does not match.
            return mt.Success && Version.TryParse(mt.Groups[1].Value.Contains(".") ? mt.Groups[1].Value : mt.Groups[1].Value+".0", out v) ? v : null;
        }

        /// <summary>
        /// Dernier dossier ouvert, sinon le Firmware de l'application. Pour chaque
        /// dossier, le .bin a la version la plus elevee dans son nom -- pas celui
        /// modifie le plus recemment.
        /// </summary>
        string ProposedFirmware(){
            // An empty, missing or unreadable folder, or one holding no versioned .bin, falls
            // through to the next folder. Exceptions are swallowed so a bad LastFolder cannot stop
            // the fallback.
            foreach(string dir in new string[]{LastFolder, AppFirmwareDir}){
                try{ if(string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                     // Files are ordered by Version, not by text, so v1.10.0 comes before v1.9.0.
                     // Files whose names do not parse are dropped before sorting.
                     string best = Directory.GetFiles(dir, "*.bin").Where(delegate(string f){ return VersionOf(f)!=null; })
                                             .OrderByDescending(delegate(string f){ return VersionOf(f); }).FirstOrDefault(); if(best!=null) return best; }catch{}
            }
            return null;
        }

        void UpdateFileInfo(){
            string f = txtFile.Text.Trim();
            if(f.Length==0){ lblFileInfo.Text = Lang.T("F_ChooseFile"); return; }
            if(!File.Exists(f)){ lblFileInfo.Text = Lang.T("F_FileMissing"); return; }
            Version v = VersionOf(f);
            long size = new FileInfo(f).Length;
            // Size is shown in whole KiB by integer division, so 70,000 bytes shows as 68. The
            // version prefix appears only when the name matches FirmwareRegex.
            lblFileInfo.Text = Lang.T("F_FileInfo", (v!=null ? "Firmware "+v+" - " : ""), size/1024, File.GetLastWriteTime(f).ToString("dd/MM/yyyy HH:mm"));
        }

        void btnBrowse_Click(object sender, EventArgs e){
            using(OpenFileDialog dlg = new OpenFileDialog()){
                dlg.Title = Lang.T("F_DlgTitle");
                dlg.Filter = Lang.T("F_DlgFilter");
                string f = txtFile.Text.Trim();
                // Starts in the current file's folder if that file exists, else in LastFolder,
                // else in the application's Firmware folder. The catch covers text in the box that
                // Path cannot handle.
                try{ dlg.InitialDirectory = File.Exists(f) ? Path.GetDirectoryName(f) : (LastFolder ?? AppFirmwareDir); }catch{}
                if(dlg.ShowDialog(this)!=DialogResult.OK) return;
                txtFile.Text = dlg.FileName;
                // LastFolder is updated before ProposedFirmware runs so that the search starts in
                // the folder just chosen.
                LastFolder = Path.GetDirectoryName(dlg.FileName);
                // On laisse le choix de l'utilisateur, mais s'il existe un
                // fichier de version superieure dans le meme dossier, on le lui signale.
                string newer = ProposedFirmware();
                // The hint needs a versioned choice, a different file in that same folder and a
                // strictly higher version. The folder test matters because, when the chosen folder
                // has no versioned file, ProposedFirmware falls back to the application folder.
                // For example, picking v1.4 next to v1.5.0 logs the hint.
                if(newer!=null && !string.Equals(newer, dlg.FileName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Path.GetDirectoryName(newer), LastFolder, StringComparison.OrdinalIgnoreCase)
                   && VersionOf(dlg.FileName)!=null && VersionOf(newer)>VersionOf(dlg.FileName))
                    Log(Lang.T("F_Newer", Path.GetFileName(newer)));
            }
        }

        /// <summary>Localise bossac : livre dans l'app, ou dans les outils installes par l'IDE Arduino.</summary>
        public static string FindBossac(){
            // Search order is the app's Tools\bossac folder, the app folder itself, the Arduino15
            // default version path, then any bossac.exe under the Arduino15 tools folder. The
            // result is null when nothing is found or the search throws.
            string appDir = Path.GetDirectoryName(Application.ExecutablePath);
            foreach(string c in new string[]{ Path.Combine(appDir, "Tools\\bossac\\bossac.exe"), Path.Combine(appDir, "bossac.exe") })
                if(File.Exists(c)) return c;
            try{
                string ide = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15\\packages\\arduino\\tools\\bossac");
                string def = Path.Combine(ide, "1.7.0-arduino3\\bossac.exe");
                if(File.Exists(def)) return def;
                // The last fallback picks the path that sorts highest as text, so "1.9" ranks
                // above "1.10".
                if(Directory.Exists(ide)) return Directory.GetFiles(ide, "bossac.exe", SearchOption.AllDirectories).OrderByDescending(delegate(string f){ return f; }).FirstOrDefault();
            }catch{}
            return null;
        }

        void Log(string text){
            // When called off the UI thread, the call is queued with BeginInvoke and returns at
            // once. The timestamp is therefore taken when the UI thread runs it, not when the
            // worker wrote the line.
            if(InvokeRequired){ BeginInvoke(new Action<string>(Log), text); return; }
            txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
        }
        void SetProgress(int value){
            if(InvokeRequired){ BeginInvoke(new Action<int>(SetProgress), value); return; }
            // The ProgressBar keeps its default 0–100 range and throws outside it, so the value is
            // clamped first.
            progress.Value = Math.Max(0, Math.Min(100, value));
        }

        // ------------------------------------------------------------------
        // Flashage
        // ------------------------------------------------------------------

        async void btnFlash_Click(object sender, EventArgs e){
            // Checks run in order and each returns early: a port is selected, the file exists,
            // bossac is found, an unversioned name is accepted explicitly, then the final
            // confirmation.
            PortInfo info = cboPort.SelectedItem as PortInfo;
            string file = txtFile.Text.Trim();
            string bossac = FindBossac();
            if(info==null){ MessageBox.Show(this, Lang.T("F_ChoosePort"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if(!File.Exists(file)){ MessageBox.Show(this, Lang.T("F_ChooseBin"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if(bossac==null){ MessageBox.Show(this, Lang.T("F_NoBossac"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if(VersionOf(file)==null && MessageBox.Show(this, Lang.T("F_OddName"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            if(MessageBox.Show(this, Lang.T("F_Confirm", Path.GetFileName(file), info.Name), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)!=DialogResult.Yes) return;

            running = true;
            // Cleared so that a run failing before the port search reports no port of an earlier run.
            FinalPort = null;
            // The Close button is disabled too, and the finally block re-enables every control,
            // not just the ones disabled here.
            foreach(Control c in Controls) if(c!=txtLog && c!=progress) c.Enabled = false;
            Cursor = Cursors.WaitCursor;
            SetProgress(0);
            // The checkbox and port name are read here on the UI thread because Flash runs on a
            // worker and must not touch controls.
            bool keep = chkKeep.Checked;
            string port = info.Name;
            try{
                BackgroundResult<bool> res = await Background.Run(delegate { return Flash(port, file, bossac, keep); });
                // A result that is not Ok carries an Error whose message is logged. Success needs
                // Ok and a true return value from Flash.
                if(!res.Ok) Log(Lang.T("F_Error", res.Error.Message));
                bool ok = res.Ok && res.Value;
                if(ok) MessageBox.Show(this, Lang.T("F_Done"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show(this, Lang.T("F_Failed"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }finally{
                running = false;
                foreach(Control c in Controls) c.Enabled = true;
                Cursor = Cursors.Default;
                // Reselects the port the board came back on, or the original port when none was
                // found.
                FillPorts(FinalPort ?? port);
            }
        }

        /// <summary>
        /// 1. lecture des reglages si demande,
        /// 2. 1200 bauds -> la carte passe en amorceur,
        /// 3. l'amorceur apparait sous un nouveau port, ou reprend l'ancien,
        /// 4. bossac ecrit sur l'amorceur,
        /// 5. on recherche le port du firmware et on restaure les reglages.
        /// </summary>
        bool Flash(string port, string file, string bossac, bool keep){
            // Null here, either because keeping was unchecked or because reading failed, still
            // lets RestoreSettings wait for and report the new firmware. It just restores nothing.
            SavedSettings settings = keep ? ReadSettings(port) : null;

            // Ports visibles juste avant la coupure : le nouveau au redemarrage est l'amorceur.
            string[] before = SerialPort.GetPortNames();

            Log(Lang.T("F_Bootloader", port));
            try{
                // Opening at 1200 baud and closing again is the Arduino touch signal that restarts
                // the board into its bootloader. A failure is only logged and the port search
                // still runs.
                using(SerialPort sp = new SerialPort(port, 1200)){
                    sp.Open();
                    sp.DtrEnable = false;
                    Thread.Sleep(100);
                    sp.Close();
                }
            }catch(Exception ex){
                Log(Lang.T("F_1200", ex.Message));
            }

            string bootPort = port;
            bool sawDisappear = false;
            // Polls for up to 40 × 200 ms = 8 s. A name absent from `before` is taken as the
            // bootloader port. An original port that vanishes and then returns means the
            // bootloader reused it. If neither happens, bootPort stays the original port.
            for(int i=0; i<40; i++){
                Thread.Sleep(200);
                string[] now = SerialPort.GetPortNames();
                string added = now.FirstOrDefault(delegate(string p){ return !before.Contains(p); });
                if(added!=null){ bootPort = added; break; }               // chemin normal
                if(!now.Contains(port)) sawDisappear = true;
                else if(sawDisappear){ bootPort = port; break; }          // l'amorceur a repris le meme port
            }
            Thread.Sleep(500);
            Log(Lang.T("F_BootPort", bootPort));
            SetProgress(5);

            // The file path is quoted so that folders with spaces survive as one argument.
            string args = "-i -d --port=" + bootPort + " -U true -i -e -w -v \"" + file + "\" -R";
            Log("bossac " + args);
            int exit;
            try{
                using(Process p = new Process()){
                    p.StartInfo.FileName = bossac;
                    p.StartInfo.WorkingDirectory = Path.GetDirectoryName(bossac);
                    p.StartInfo.Arguments = args;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.CreateNoWindow = true;
                    // One handler serves both stdout and stderr and runs on pool threads, which is
                    // why it only calls the marshalling Log and SetProgress.
                    DataReceivedEventHandler onOut = delegate(object s, DataReceivedEventArgs ev){
                        if(string.IsNullOrEmpty(ev.Data)) return;
                        // les lignes de progression de bossac ne donnent que le pourcentage
                        Match mProg = Regex.Match(ev.Data, @"(\d+)%");
                        // A line holding "[" and a percentage is mapped into 5–90 and not logged,
                        // for example 50% gives 5 + 50*85/100 = 47.
                        if(mProg.Success && ev.Data.Contains("[")){ SetProgress(5 + int.Parse(mProg.Groups[1].Value) * 85/100); return; }
                        Log(ev.Data);
                    };
                    p.OutputDataReceived += onOut;
                    p.ErrorDataReceived += onOut;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // After 180 s bossac is killed and the run reports failure. A failure to kill
                    // is ignored.
                    if(!p.WaitForExit(180000)){ try{ p.Kill(); }catch{} Log(Lang.T("F_BossacHung")); return false; }
                    // The untimed WaitForExit also waits for the redirected output events to
                    // finish, so the last lines reach the handler before ExitCode is read.
                    p.WaitForExit();
                    exit = p.ExitCode;
                }
            }catch(Exception ex){ Log(Lang.T("F_BossacError", ex.Message)); return false; }

            if(exit!=0){ Log(Lang.T("F_BossacCode", exit)); return false; }
            Log(Lang.T("F_Programmed"));
            SetProgress(92);

            // La carte repart d'elle-meme ; on recherche le port du firmware
            string newPort = WaitForPort(port, bootPort, 15000);
            FinalPort = newPort;
            if(newPort==null){ Log(Lang.T("F_NoPort")); return true; }
            Log(Lang.T("F_OnPort", newPort));

            RestoreSettings(newPort, settings);
            SetProgress(100);
            return true;
        }

        /// <summary>L'ancien port, sinon un port Arduino, sinon le port de l'amorceur.</summary>
        string WaitForPort(string original, string bootPort, int timeoutMs){
            // The deadline is fixed before the first 1.5 s pause, so that pause uses part of the
            // timeout. Each poll prefers the original name, then any IsArduino port, then
            // bootPort, and retries every 500 ms.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            Thread.Sleep(1500);
            while(DateTime.UtcNow<end){
                List<PortInfo> ports = CalibLightSerial.ListAvailablePorts();
                PortInfo same = ports.FirstOrDefault(delegate(PortInfo p){ return p.Name.Equals(original, StringComparison.OrdinalIgnoreCase); });
                if(same==null) same = ports.FirstOrDefault(delegate(PortInfo p){ return p.IsArduino; }) ?? ports.FirstOrDefault(delegate(PortInfo p){ return p.Name.Equals(bootPort, StringComparison.OrdinalIgnoreCase); });
                if(same!=null) return same.Name;
                Thread.Sleep(500);
            }
            return null;
        }

        /// <summary>
        /// Sends the version query until a reply starting ":WVE3;" arrives or timeoutMs runs out,
        /// pausing 500 ms between tries. It returns the raw reply, or null on timeout.
        /// </summary>
        static string WaitReady(CalibLightSerial s, int timeoutMs){
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while(DateTime.UtcNow<end){
                string r = s.Query(":IVE3;#", 1500, false);
                if(r!=null && r.StartsWith(":WVE3;")) return r;
                Thread.Sleep(500);
            }
            return null;
        }

        class SavedSettings {
            /// <summary>
            /// RestoreSettings sends these integers only when they are non-null and within range.
            /// </summary>
            public int? Mode, Open, Close;
            public string Ssid, Pwd;
            public bool Wifi;
            public string StaticIp, StaticGw, StaticMask;
        }

        /// <summary>
        /// Returns null, which means nothing will be restored, when no ready reply comes within 4 s
        /// or any exception occurs.
        /// </summary>
        SavedSettings ReadSettings(string port){
            SavedSettings st = new SavedSettings();
            Log(Lang.T("F_Reading"));
            try{
                using(CalibLightSerial s = new CalibLightSerial()){
                    s.Connect(port, CalibLightSerial.DefaultBaudRate);
                    if(WaitReady(s, 4000)==null){ Log(Lang.T("F_NoAnswer")); return null; }
                    st.Mode  = CalibLightSerial.IntField(s.Query(":CGMO;#", 0, false), 0);
                    st.Open  = CalibLightSerial.IntField(s.Query(":CGAO;#", 0, false), 0);
                    st.Close = CalibLightSerial.IntField(s.Query(":CGAF;#", 0, false), 0);
                    string wi = s.Query(":CGWI;#", 0, false);     // :CRWI;SSID;PWD;MODE;
                    if(wi!=null && wi.StartsWith(":CRWI;")){
                        // Example: ":CRWI;home;pa;ss;1;#" trims to "home;pa;ss;1". The mode is "1"
                        // after the last ';' and the SSID is "home" before the first ';', so a
                        // password of "pa;ss" keeps its semicolon.
                        string body = wi.Substring(6).TrimEnd('#').TrimEnd(';');
                        int last = body.LastIndexOf(';');
                        string mode = last>=0 ? body.Substring(last+1) : "";
                        string creds = last>=0 ? body.Substring(0, last) : body;
                        int sep = creds.IndexOf(';');
                        // Wi-Fi credentials are kept only for mode "1" with a non-empty SSID.
                        // Otherwise Wifi stays false and nothing Wi-Fi related is restored.
                        if(mode=="1" && sep>0){
                            st.Wifi = true; st.Ssid = creds.Substring(0, sep); st.Pwd = creds.Substring(sep+1);
                        }
                    }
                    string status = s.Query(":WGST;#", 0, false);
                    if(status!=null && status.StartsWith(":WGST;")){
                        // Substring(1) drops the leading ':', so f[0] is "WGST". The static
                        // address fields 9–11 are used only when there are at least 12 fields and
                        // f[8] is "1".
                        string[] f = status.Substring(1).TrimEnd('#').Split(';');
                        if(f.Length>11 && f[8]=="1"){ st.StaticIp=f[9]; st.StaticGw=f[10]; st.StaticMask=f[11]; }
                    }
                    Log(Lang.T("F_Settings", st.Mode, st.Open, st.Close,
                        st.Wifi ? Lang.T("F_SetBox", st.Ssid, st.StaticIp!=null ? Lang.T("F_SetStatic", st.StaticIp) : "") : Lang.T("F_SetAp")));
                }
            }catch(Exception ex){ Log(Lang.T("F_ReadFail", ex.Message)); return null; }
            return st;
        }

        void RestoreSettings(string port, SavedSettings st){
            try{
                using(CalibLightSerial s = new CalibLightSerial()){
                    // Waits 1 s before connecting, then up to 45 s for the ready reply. The new
                    // version is taken from field 0 of that reply and logged even when there is
                    // nothing to restore.
                    Thread.Sleep(1000);
                    s.Connect(port, CalibLightSerial.DefaultBaudRate);
                    Log(Lang.T("F_Waiting"));
                    string ver = WaitReady(s, 45000);
                    if(ver==null){ Log(Lang.T("F_NotYet")); return; }
                    string newVer = CalibLightSerial.Field(ver, 0);
                    Log(Lang.T("F_NewFw", newVer));
                    if(st==null) return;
                    // Only mode values 1–3 and angles 1–179 are sent. Angles are padded to three
                    // digits, so 90 is sent as "090", and each reply is logged.
                    if(st.Mode!=null && st.Mode>=1 && st.Mode<=3){ Log(Lang.T("F_RestoreMode", st.Mode, s.Query(":CSMO;"+st.Mode+";#", 0, false))); }
                    if(st.Open!=null && st.Open>0 && st.Open<180){ Log(Lang.T("F_RestoreOpen", st.Open, s.Query(":CSAO;"+st.Open.Value.ToString("000")+";#", 0, false))); }
                    if(st.Close!=null && st.Close>0 && st.Close<180){ Log(Lang.T("F_RestoreClose", st.Close, s.Query(":CSAF;"+st.Close.Value.ToString("000")+";#", 0, false))); }
                    if(st.Wifi && !string.IsNullOrEmpty(st.Ssid)){
                        Version fw;
                        // a partir du firmware 1.5.0, WSET en hexadecimal ; avant, CSWI en clair
                        bool hex = Version.TryParse(newVer, out fw) && fw>=new Version(1,5,0);
                        if(hex){
                            if(st.StaticIp!=null) s.Query(":WSIP;"+st.StaticIp+";"+(st.StaticMask??"255.255.255.0")+";"+st.StaticGw+";"+st.StaticGw+";#", 0, false);
                            // An empty password is sent as "0" instead of as an empty hex string.
                            Log(Lang.T("F_RestoreBox", st.Ssid, s.Query(":WSET;"+CalibLightTcp.ToHex(st.Ssid)+";"+(string.IsNullOrEmpty(st.Pwd)?"0":CalibLightTcp.ToHex(st.Pwd))+";#", 0, false)));
                        }else{
                            Log(Lang.T("F_RestoreCswi", st.Ssid, s.Query(":CSWI;"+st.Ssid+";"+st.Pwd+";#", 0, false)));
                        }
                        Log(Lang.T("F_RejoinBox"));
                    }
                }
            }catch(Exception ex){ Log(Lang.T("F_RestoreFail", ex.Message)); }
        }
    }
}
