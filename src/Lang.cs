/*
 * Supplies every user-visible string in English or French, looked up by a fixed key and optionally
 * filled with arguments. A single static language code, changed through Set and read through Code,
 * decides which column of the lookup table T returns for all callers at once. T falls back to
 * English when the French entry is absent and to the key itself when the key is unknown, so a
 * lookup always yields some text. Format placeholders follow string.Format rules and are filled
 * with the invariant culture, and a template that cannot be formatted is returned unfilled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalibLightControl
{
    /// <summary>
    /// Holds only static state, so the chosen language is shared process-wide rather than per
    /// window or per form. A call to Set affects every later T call from any caller. Strings that T
    /// has already returned are immutable and keep the language that was current when they were
    /// built, so any text already on screen stays as it was until it is fetched again.
    /// </summary>
    internal static class Lang
    {
        /// <summary>
        /// Holds only "fr" or "en": the initializer sets "en", and Set can store nothing else. T
        /// compares this field against "fr" alone, so any value other than "fr" behaves as English.
        /// </summary>
        private static string code = "en";

        /// <summary>
        /// Read-only view of the current language code. It always yields either "en" or "fr",
        /// because Set normalises every input to one of those two.
        /// </summary>
        public static string Code { get { return code; } }

        /// <summary>
        /// Selects the language used by every later T call; the choice is not saved anywhere by
        /// this class.
        /// </summary>
        public static void Set(string c)
        {
            // The comparison is exact and ordinal, so only the lowercase two-letter "fr" selects
            // French. Null, "FR", "fr-FR", "de" and every other input all fall back to "en". For
            // example, Set("fr-FR") leaves the language English, and Set("en") after Set("fr")
            // switches back.
            code = (c == "fr") ? "fr" : "en";
        }

        /// <summary>
        /// Translates a key and, when arguments are given, formats it. Example in French:
        /// T("ConnectedTo", "COM3") returns "Connecté à COM3", and in English "Connected to COM3".
        /// An unknown key such as "Foo" returns "Foo" itself, after any formatting is applied. A
        /// null key makes Dictionary.TryGetValue throw ArgumentNullException. Passing a literal
        /// null as the only argument gives args == null, so the text comes back unformatted.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // Receives the language pair for the key, where index 0 is English and index 1 is
            // French; every entry shown holds exactly two strings.
            string[] v;
            // Holds the chosen template before formatting: either the translated text or the raw
            // key.
            string text;
            // Key lookup uses the dictionary's default comparer, which is ordinal and
            // case-sensitive, so "tipusb" does not find "TipUsb" and is returned as is. When
            // French is active, the French string is used only if the array has a second element
            // and that element is non-null; otherwise the English string is used. This lets an
            // entry list English alone without breaking French. English mode always takes index 0.
            if (!Table.TryGetValue(key, out v)) text = key;
            else text = (code == "fr" && v.Length > 1 && v[1] != null) ? v[1] : v[0];
            // Without arguments the template is returned untouched and string.Format is never
            // called, so literal braces and placeholders survive. For example, T("HelpText")
            // returns the text with "{0}" and "{1}" still in it, and T("TipFil") returns "{0}" and
            // "{1}" unfilled. This also means doubled braces are not collapsed when there are no
            // arguments.
            if (args == null || args.Length == 0) return text;
            // Formatting uses the invariant culture even in French, so T("Temperature", 21.5)
            // gives "Température : 21.5 °C" with a dot rather than a comma. A template whose
            // placeholder index exceeds the arguments throws FormatException, and the unfilled
            // template is returned instead. For example, T("FwVersion", "1.5.0") returns "Firmware
            // {0} (protocol {1})", because {1} has no argument. Malformed braces fall back the
            // same way. Surplus arguments are ignored by string.Format, so T("Disconnected", x)
            // simply returns "Disconnected".
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>
        /// Maps each key to its English and French text. Keys are grouped loosely by prefix: Tip
        /// for tooltips, W_ for the WiFi window, F_ for firmware programming, and E_ for error
        /// fragments. Because the collection initializer calls Add, a duplicate key throws while
        /// the type initializes, and every later use of Lang then fails with
        /// TypeInitializationException. Any new key must therefore be unique. Placeholder indices
        /// must match the arguments callers pass; indices and counts must match between the two
        /// language columns, or one language may fall back to the unfilled template. Multi-line
        /// texts use \n, and a few use \r\n; both are kept verbatim.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "TabControl", new[] { "Control", "Contrôle" } },
            { "TabConnection", new[] { "Connection", "Connexion" } },
            { "TabSettings", new[] { "Settings", "Configuration" } },
            { "GrpLink", new[] { "Link", "Liaison" } },
            { "Baud", new[] { "Baud:", "Débit :" } },
            { "Ip", new[] { "IP:", "IP :" } },
            { "Port", new[] { "Port:", "Port :" } },
            { "Refresh", new[] { "Refresh", "Actualiser" } },
            { "Search", new[] { "Search", "Rechercher" } },
            { "GrpModule", new[] { "Module", "Module" } },
            { "LocalWifi", new[] { "Local WiFi...", "WiFi local..." } },
            { "Firmware", new[] { "Firmware...", "Firmware..." } },
            { "ModuleHint", new[] { "Local WiFi: join the home router.   Firmware: over USB.", "WiFi local : relier à la box.   Firmware : par USB." } },
            { "GrpMode", new[] { "Mode", "Mode" } },
            { "CurrentMode", new[] { "Current:", "Actuel :" } },
            { "NewMode", new[] { "New:", "Nouveau :" } },
            { "ChangeMode", new[] { "Change mode", "Changer Mode" } },
            { "GrpServos", new[] { "Servos", "Servos" } },
            { "OpenAngleLbl", new[] { "Open:", "Ouverte :" } },
            { "ClosedAngleLbl", new[] { "Closed:", "Fermée :" } },
            { "MoveAngleLbl", new[] { "Angle:", "Angle :" } },
            { "SaveAngles", new[] { "Save angles", "Configurer Angles" } },
            { "ReadAngles", new[] { "Read", "Lire" } },
            { "MoveServos", new[] { "Move servos", "Positionner" } },
            { "GrpCustom", new[] { "Custom commands", "Commandes personnalisées" } },
            { "CommandLbl", new[] { "Command:", "Commande :" } },
            { "Send", new[] { "Send", "Envoyer" } },
            { "Help", new[] { "Help", "Aide" } },
            { "GrpLanguage", new[] { "Language / Langue", "Langue / Language" } },
            { "GrpPositions", new[] { "Positions", "Positions" } },
            { "GrpInfo", new[] { "Information", "Informations" } },
            { "QVersion", new[] { "Version", "Version" } },
            { "QDescription", new[] { "Description", "Description" } },
            { "QPosition", new[] { "Position", "Position" } },
            { "QMode", new[] { "Mode", "Mode" } },
            { "QTemperature", new[] { "Temperature", "Température" } },
            { "Console", new[] { "Console", "Console" } },
            { "ClearConsole", new[] { "Clear console", "Effacer la console" } },
            { "Connect", new[] { "Connect", "Connecter" } },
            { "Disconnect", new[] { "Disconnect", "Déconnecter" } },
            { "Mode1", new[] { "mode 1 = Integrated calibration (single servo)", "mode 1 = Calibration intégré (1 seul servo)" } },
            { "Mode2", new[] { "mode 2 = External calibration with 2 neon lamps", "mode 2 = Calibration externe avec 2 néons" } },
            { "Mode3", new[] { "mode 3 = External calibration with 1 neon lamp", "mode 3 = Calibration externe avec 1 néon" } },
            { "Pos0", new[] { "Position 0: rest (lamps off, servos closed)", "Position 0 : repos (lampes éteintes, servos fermés)" } },
            { "Pos1", new[] { "Position 1: neon", "Position 1 : néon" } },
            { "Pos2", new[] { "Position 2: neon, servo 2 only (mode 2 only)", "Position 2 : néon, servo 2 seul (mode 2 uniquement)" } },
            { "Pos3", new[] { "Position 3: neon, servo 1 only (mode 2 only)", "Position 3 : néon, servo 1 seul (mode 2 uniquement)" } },
            { "Pos4", new[] { "Position 4: flat", "Position 4 : flat" } },
            { "Pos5", new[] { "Position 5: blue LED, neon off (mode 1 only)", "Position 5 : LED bleue, néon éteint (mode 1 uniquement)" } },
            /* tooltips */
            { "TipUsb", new[] { "USB cable of the Arduino nano 33 IoT", "Câble USB de l'Arduino nano 33 IoT" } },
            { "TipWifi", new[] { "WiFi: the module's TORMEREL access point (192.168.4.15), or the module's address on the home router", "WiFi : point d'accès TORMEREL du module (192.168.4.15), ou adresse du module sur la box" } },
            { "TipBaud", new[] { "The CalibLight firmware runs at 115200 baud.", "Le firmware du CalibLight fonctionne à 115200 bauds." } },
            { "TipRefresh", new[] { "Refresh the list of COM ports (after plugging in the USB cable).", "Actualiser la liste des ports COM (après avoir branché le câble USB)." } },
            { "TipHost", new[] { "192.168.4.15: PC connected to the TORMEREL WiFi (password nicepeople).\nOtherwise: the module's address on the home router (Search button).", "192.168.4.15 : PC connecté au WiFi TORMEREL (mot de passe nicepeople).\nSinon : adresse du module sur la box (bouton Rechercher)." } },
            { "TipSearch", new[] { "Look for the CalibLight on the PC's networks (firmware 1.5.0)", "Cherche le CalibLight sur les réseaux du PC (firmware 1.5.0)" } },
            { "TipLocalWifi", new[] { "Connect the module to the home router (firmware 1.5.0)", "Relier le module à la box (firmware 1.5.0)" } },
            { "TipFirmware", new[] { "Program the nano 33 IoT firmware over the USB cable", "Programmer le firmware du nano 33 IoT par le câble USB" } },
            { "TipConsole", new[] { "Hide / show the console", "Masquer / afficher la console" } },
            { "TipFil", new[] { "{0}\nCommand :FIL{1};#", "{0}\nCommande :FIL{1};#" } },
            { "TipMove", new[] { "Moves the 3 servos to this angle (:CSPO;nnn;#), without saving it.", "Place les 3 servos à cet angle (:CSPO;nnn;#), sans l'enregistrer." } },
            { "TipSaveAngles", new[] { "Saves the open (:CSAO;nnn;#) and closed (:CSAF;nnn;#) angles in the module.\nThe firmware accepts 1 to 179°.", "Enregistre dans le module les angles ouvert (:CSAO;nnn;#) et fermé (:CSAF;nnn;#).\nLe firmware accepte 1 à 179°." } },
            { "TipReadAngles", new[] { "Reads back the saved angles (:CGAO;# and :CGAF;#).", "Relit les angles enregistrés (:CGAO;# et :CGAF;#)." } },
            { "TipCommand", new[] { "Examples: :CFIL;#   CFIL   csmo;2   (\":\" and \";#\" are added if needed)", "Exemples : :CFIL;#   CFIL   csmo;2   (les \":\" et \";#\" sont ajoutés si besoin)" } },
            { "TipQuick", new[] { "Command {0}", "Commande {0}" } },
            { "TipConnect", new[] { "Connect to the module ({0})", "Se connecter au module ({0})" } },
            { "TipDisconnect", new[] { "Disconnect the module", "Déconnecter le module" } },
            /* logs and messages */
            { "CurrentPosition", new[] { "Current position: {0}", "Position actuelle : {0}" } },
            { "OpenAngleLog", new[] { "Open angle: {0}°", "Angle ouvert : {0}°" } },
            { "ClosedAngleLog", new[] { "Closed angle: {0}°", "Angle fermé : {0}°" } },
            { "FwVersion", new[] { "Firmware {0} (protocol {1})", "Firmware {0} (protocole {1})" } },
            { "Temperature", new[] { "Temperature: {0} °C", "Température : {0} °C" } },
            { "NoComPort", new[] { "No COM port found: plug the CalibLight in over USB, then click Refresh.", "Aucun port COM détecté : brancher le CalibLight en USB puis cliquer sur Actualiser." } },
            { "Restarting", new[] { "The module is restarting...", "Le module redémarre..." } },
            { "WifiLost", new[] { "WiFi link lost: {0}", "Liaison WiFi perdue : {0}" } },
            { "UsbLost", new[] { "USB link lost (cable unplugged?): {0}", "Liaison USB perdue (câble débranché ?) : {0}" } },
            { "SelectPort", new[] { "Please select a port", "Veuillez sélectionner un port" } },
            { "Error", new[] { "Error", "Erreur" } },
            { "Connecting", new[] { "Connecting...", "Connexion..." } },
            { "ConnectFailed", new[] { "Connection to {0} failed: {1}", "Échec de la connexion à {0} : {1}" } },
            { "CannotOpen", new[] { "Cannot open {0}:\n{1}\n\nCheck that the port is not already in use (Arduino IDE serial monitor, N.I.N.A., other software).", "Impossible d'ouvrir {0} :\n{1}\n\nVérifier que le port n'est pas déjà utilisé (moniteur série de l'IDE Arduino, N.I.N.A., autre logiciel)." } },
            { "ConnectedTo", new[] { "Connected to {0}", "Connecté à {0}" } },
            { "ConnectedToBaud", new[] { "Connected to {0} at {1} baud", "Connecté à {0} avec un taux de baud de {1}" } },
            { "UsbNoAnswer", new[] { "The module does not answer: check the selected port and the baud rate (115200).", "Le module ne répond pas : vérifier le port choisi et le débit (115200 bauds)." } },
            { "WifiConnecting", new[] { "WiFi connection to {0}...", "Connexion WiFi à {0}..." } },
            { "Unreachable", new[] { "Module unreachable at {0}: {1}", "Module injoignable à l'adresse {0} : {1}" } },
            { "Diagnosing", new[] { "Diagnosing...", "Diagnostic..." } },
            { "UnreachableMsg", new[] { "Module unreachable at {0}.\n\n{1}", "Module injoignable à l'adresse {0}.\n\n{1}" } },
            { "ConnectedWifi", new[] { "Connected over WiFi to {0}", "Connecté en WiFi à {0}" } },
            { "IsTormerel4", new[] { "This module is a Tormerel 4 (relay board, Tormerel4 Control), not a CalibLight: both modules use the same TORMEREL WiFi, switch on only one at a time.", "Ce module est un Tormerel 4 (carte relais, Tormerel4 Control) et non un CalibLight : les deux modules ont le même WiFi TORMEREL, n'en allumer qu'un à la fois." } },
            { "Disconnected", new[] { "Disconnected", "Déconnecté" } },
            { "DisconnectedTo", new[] { "Disconnected - {0}", "Déconnecté - {0}" } },
            { "UsbNoPort", new[] { "USB (no port)", "USB (aucun port)" } },
            { "AlpacaFound", new[] { "ASCOM Alpaca device found: {0}", "Appareil ASCOM Alpaca trouvé : {0}" } },
            { "CalibLightFound", new[] { "CalibLight found: {0}", "CalibLight trouvé : {0}" } },
            { "DiagFound", new[] { "The CalibLight was found at {0} (address copied): click Connect.", "Le CalibLight a été trouvé à l'adresse {0} (adresse recopiée) : cliquer sur Connecter." } },
            { "DiagAlpaca", new[] { "An ASCOM Alpaca device answers ({0}): probably the CalibLight with firmware 1.4.1, connected to the router by CSWI. That firmware then only answers Alpaca (N.I.N.A.), not CalibLight Control commands.\n\nProgram firmware 1.5.0: USB link, Firmware... button.", "Un appareil ASCOM Alpaca répond ({0}) : c'est probablement le CalibLight avec son firmware 1.4.1, relié à la box par CSWI. Ce firmware ne répond alors qu'en Alpaca (N.I.N.A.), pas aux commandes de CalibLight Control.\n\nProgrammer le firmware 1.5.0 : liaison USB, bouton Firmware..." } },
            { "DiagAp", new[] { "The PC must be connected to the module's TORMEREL WiFi (password nicepeople).{0}\n\nIf this WiFi does not appear, the module is connected to the router: with firmware 1.5.0, put the PC on the router network and click Search; with firmware 1.4.1, use USB (Local WiFi... or Firmware...).", "Le PC doit être connecté au WiFi TORMEREL du module (mot de passe nicepeople).{0}\n\nSi ce WiFi n'apparaît pas, le module est relié à la box : avec le firmware 1.5.0, mettre le PC sur la box et cliquer sur Rechercher ; avec le firmware 1.4.1, passer par l'USB (WiFi local... ou Firmware...)." } },
            { "DiagApNow", new[] { " It is currently on {0}.", " Il est actuellement en {0}." } },
            { "DiagOtherNet", new[] { "The PC ({0}) is not on the same network as {1}: put it on the router network, or use Search.", "Le PC ({0}) n'est pas sur le même réseau que {1} : le mettre sur le réseau de la box, ou utiliser Rechercher." } },
            { "DiagCheck", new[] { "No CalibLight answers on this network.\n\nIf the module could not join the router (wrong password, network not found, static IP...), it went back to its TORMEREL WiFi (192.168.4.15). To see why: USB link, Connect, then Local WiFi... (the state line gives the cause).\n\nAlso check that the module is switched on and has firmware 1.5.0.", "Aucun CalibLight ne répond sur ce réseau.\n\nSi le module n'a pas pu rejoindre la box (mot de passe, réseau introuvable, IP fixe...), il est revenu sur son WiFi TORMEREL (192.168.4.15). Pour voir pourquoi : liaison USB, Connecter, puis WiFi local... (la ligne d'état donne la cause).\n\nVérifier aussi que le module est allumé et qu'il a le firmware 1.5.0." } },
            { "Searching", new[] { "Searching for the CalibLight...", "Recherche du CalibLight..." } },
            { "SearchError", new[] { "Search: {0}", "Recherche : {0}" } },
            { "NoneFound", new[] { "No CalibLight found", "Aucun CalibLight trouvé" } },
            { "NoneFoundLog", new[] { "No CalibLight found. The PC must be on the same network as the module (TORMEREL WiFi, or the router); Search requires firmware 1.5.0 (Windows firewall: allow CalibLight Control on private networks).", "Aucun CalibLight trouvé. Le PC doit être sur le même réseau que le module (WiFi TORMEREL, ou la box) ; Rechercher demande le firmware 1.5.0 (pare-feu Windows : autoriser CalibLight Control sur les réseaux privés)." } },
            { "FoundOne", new[] { "Found: {0}", "Trouvé : {0}" } },
            { "Chosen", new[] { "Selected: {0}", "Choisi : {0}" } },
            { "FoundMany", new[] { "{0} CalibLights found: pick one in the list", "{0} CalibLight trouvés : choisir dans la liste" } },
            { "OnRouter", new[] { "The module is on the router at {0}.\n\nPut the PC on the router network (it is currently on {1}), then click Connect.", "Le module est sur la box à l'adresse {0}.\n\nMettre le PC sur le réseau de la box (il est actuellement en {1}), puis cliquer sur Connecter." } },
            { "UsbReconnecting", new[] { "The module is restarting, reconnecting USB...", "Le module redémarre, reconnexion USB..." } },
            { "Reconnected", new[] { "Reconnected to {0}", "Reconnecté à {0}" } },
            { "PortGone", new[] { "Port {0} did not come back.", "Le port {0} n'est pas revenu." } },
            { "ConnectFirst", new[] { "Please connect to the module first", "Veuillez vous connecter d'abord au module" } },
            { "NoReplyTo", new[] { "(no answer to {0})", "(pas de réponse à {0})" } },
            { "SendFailed", new[] { "Failed to send command {0}: {1}", "Échec de l'envoi de la commande {0} : {1}" } },
            { "LinkLost", new[] { "Link lost.", "Liaison perdue." } },
            { "AlreadyAt", new[] { "The module is already in position {0}.", "Le module est déjà en position {0}." } },
            { "AngleRefused", new[] { "Angle refused by the module: {0}", "Angle refusé par le module : {0}" } },
            { "ServoConfig", new[] { "Servo configuration: Open={0}°, Closed={1}°", "Configuration du servo : Ouvert={0}°, Fermé={1}°" } },
            { "EnterCommand", new[] { "Please enter a command", "Veuillez entrer une commande" } },
            { "WifiCmdWarn", new[] { "This command saves the module's WiFi and then restarts it: the link will be cut.\n(Easier: Local WiFi... button)\n\nContinue?", "Cette commande enregistre le WiFi du module puis le redémarre : la liaison sera coupée.\n(Plus simple : bouton WiFi local...)\n\nContinuer ?" } },
            { "HelpTitle", new[] { "Command help", "Aide sur les commandes" } },
            { "HelpText", new[] { "CalibLight / CalibGuide commands (firmware Tormerel_4_33_iot):\n\nPositions\n  :FIL0;#  to  :FIL5;#    change position -> :CFIL;n;#\n{0}  :FIL1;d;m;p;#          neon for d s (m = 1 start, 2 end, 3 start and end; p = total exposure in s)\n  :CFIL;#                returns the current position\n\nMode\n  :CGMO;#                returns the mode -> :CRMO;n;#\n  :CSMO;n;#              sets the mode (1, 2 or 3)\n{1}\nServos\n  :CSPO;nnn;#            moves the servos to angle nnn (0-180)\n  :CSAO;nnn;#            sets the open position angle (1-179)\n  :CSAF;nnn;#            sets the closed position angle (1-179)\n  :CGAO;#                returns the open angle -> :CRAO;nnn;#\n  :CGAF;#                returns the closed angle -> :CRAF;nnn;#\n\nInformation\n  :IVE3;#                firmware version -> :WVE3;version;protocol;#\n  :IDE3;#                module description\n  :CTEM;#                temperature\n\nWiFi (firmware 1.5.0: Local WiFi... button)\n  :WGST;#                state: 0 access point only, 2 on the router, 3 router unreachable\n  :WSCN;#                networks seen by the module at startup\n  :WSET;ssidHex;pwdHex;# saves the router and restarts\n  :WCLR;#                forgets the router and restarts as TORMEREL access point\n  :WSIP;ip;mask;gateway;dns;#  static IP (or :WSIP;0;# = DHCP)\n  :CGWI;#                returns SSID, password and WiFi mode\n  :CSWI;ssid;password;#  saves the WiFi and restarts the module\n\nTyping: \":\" and \";#\" are added if needed (e.g. cfil, csmo;2).\nOnly the command code is converted to upper case.", "Commandes du CalibLight / CalibGuide (firmware Tormerel_4_33_iot) :\n\nPositions\n  :FIL0;#  à  :FIL5;#    change de position -> :CFIL;n;#\n{0}  :FIL1;d;m;p;#          néon pendant d s (m = 1 début, 2 fin, 3 début et fin ; p = pose totale en s)\n  :CFIL;#                retourne la position actuelle\n\nMode\n  :CGMO;#                retourne le mode -> :CRMO;n;#\n  :CSMO;n;#              définit le mode (1, 2 ou 3)\n{1}\nServos\n  :CSPO;nnn;#            positionne les servos à l'angle nnn (0-180)\n  :CSAO;nnn;#            définit l'angle position ouverte (1-179)\n  :CSAF;nnn;#            définit l'angle position fermée (1-179)\n  :CGAO;#                retourne l'angle ouvert -> :CRAO;nnn;#\n  :CGAF;#                retourne l'angle fermé -> :CRAF;nnn;#\n\nInformations\n  :IVE3;#                version du firmware -> :WVE3;version;protocole;#\n  :IDE3;#                description du module\n  :CTEM;#                température\n\nWiFi (firmware 1.5.0 : bouton WiFi local...)\n  :WGST;#                état : 0 point d'accès seul, 2 relié à la box, 3 box injoignable\n  :WSCN;#                réseaux vus par le module à son démarrage\n  :WSET;ssidHex;mdpHex;# enregistre la box et redémarre\n  :WCLR;#                oublie la box et redémarre en point d'accès TORMEREL\n  :WSIP;ip;masque;passerelle;dns;#  IP fixe (ou :WSIP;0;# = DHCP)\n  :CGWI;#                retourne SSID, mot de passe et mode WiFi\n  :CSWI;ssid;motdepasse;#  enregistre le WiFi et redémarre le module\n\nSaisie : les \":\" et \";#\" sont ajoutés si besoin (ex. cfil, csmo;2).\nSeul le code de la commande est mis en majuscules." } },
            { "W_Title", new[] { "CalibLight local WiFi", "WiFi local du CalibLight" } },
            { "W_Intro", new[] { "Connected to the router, the module is controlled from the home network. With no router saved, or if it cannot be reached, it keeps its TORMEREL access point (192.168.4.15). It cannot do both at the same time.", "Relié à la box, le module est piloté depuis le réseau de la maison. Sans box enregistrée, ou si elle est injoignable, il garde son point d'accès TORMEREL (192.168.4.15). Il ne peut pas faire les deux à la fois." } },
            { "W_Module", new[] { "Module: {0}", "Module : {0}" } },
            { "W_Ssid", new[] { "Network (SSID)", "Réseau (SSID)" } },
            { "W_Password", new[] { "Password", "Mot de passe" } },
            { "W_Show", new[] { "Show", "Afficher" } },
            { "W_Scan", new[] { "Search", "Rechercher" } },
            { "W_Static", new[] { "Static IP", "IP fixe" } },
            { "W_StaticHint", new[] { "module address · gateway (router)", "adresse du module · passerelle (box)" } },
            { "W_Save", new[] { "Save", "Enregistrer" } },
            { "W_Forget", new[] { "Forget router", "Oublier la box" } },
            { "W_Use", new[] { "Use this address", "Utiliser cette adresse" } },
            { "W_Close", new[] { "Close", "Fermer" } },
            { "W_Fail1", new[] { "Network not found: router on 5 GHz only, SSID misspelled or module too far away.", "Réseau introuvable : box en 5 GHz seulement, nom (SSID) mal écrit ou module trop loin." } },
            { "W_Fail2", new[] { "Password refused: check upper case, digits and special characters.", "Mot de passe refusé : vérifier majuscules, chiffres et caractères spéciaux." } },
            { "W_Fail3", new[] { "Connection refused by the router: WPA3 only, MAC filtering or too many devices? Set the router to WPA2 or WPA2/WPA3.", "Connexion refusée par la box : WPA3 seul, filtrage MAC ou trop d'appareils ? Mettre la box en WPA2 ou WPA2/WPA3." } },
            { "W_Fail4", new[] { "Connected to the router but no IP address (router DHCP): tick \"Static IP\" and enter a free address of the router network.", "Connecté à la box mais pas d'adresse IP (DHCP de la box) : cocher « IP fixe » et donner une adresse libre du réseau de la box." } },
            { "W_Fail5", new[] { "No answer from the router in time.", "Pas de réponse de la box dans le délai." } },
            { "W_State2", new[] { "Connected to the router \"{0}\": {1}  (signal {2} dBm).\r\nThe TORMEREL access point is off.", "Relié à la box « {0} » : {1}  (signal {2} dBm).\r\nLe point d'accès TORMEREL est arrêté." } },
            { "W_State1", new[] { "Connecting to \"{0}\"...", "Connexion à « {0} » en cours..." } },
            { "W_State3", new[] { "Could not connect to \"{0}\": the module went back to its TORMEREL access point (192.168.4.15), new attempt every 5 min.{1}", "Échec de connexion à « {0} » : le module est revenu sur son point d'accès TORMEREL (192.168.4.15), nouvel essai toutes les 5 min.{1}" } },
            { "W_State0", new[] { "No router saved: TORMEREL access point only (192.168.4.15).", "Pas de box enregistrée : point d'accès TORMEREL seul (192.168.4.15)." } },
            { "W_OldFw", new[] { "This firmware does not support the local WiFi window: install firmware 1.5.0 (Firmware... button of the main window, USB cable).", "Ce firmware ne gère pas la fenêtre WiFi local : installer le firmware 1.5.0 (bouton Firmware... de la fenêtre principale, câble USB)." } },
            { "W_NoAnswer", new[] { "The module does not answer ({0}).", "Le module ne répond pas ({0})." } },
            { "W_BadIp", new[] { "Invalid IP address: {0}", "Adresse IP invalide : {0}" } },
            { "W_IpNotInGw", new[] { "The static address must be on the same network as the router (e.g. router 192.168.1.1 -> module 192.168.1.200), and different from the router.", "L'adresse fixe doit être sur le même réseau que la box (ex. box 192.168.1.1 -> module 192.168.1.200), différente de la box." } },
            { "W_IpConflict", new[] { "192.168.4.x is reserved for the TORMEREL access point: choose an address of the router network.", "192.168.4.x est réservé au point d'accès TORMEREL : choisir une adresse du réseau de la box." } },
            { "W_ScanFail", new[] { "Network list not available: {0}", "Liste des réseaux indisponible : {0}" } },
            { "W_ScanFail0", new[] { "Network list not available.", "Liste des réseaux indisponible." } },
            { "W_Open", new[] { "open", "ouvert" } },
            { "W_NetLabel", new[] { "{0}   ({1} dBm, channel {2}, {3})", "{0}   ({1} dBm, canal {2}, {3})" } },
            { "W_ScanNone", new[] { "No 2.4 GHz network seen by the module at startup: router on 5 GHz only, switched off or too far away? (the list is made when the module starts: restart it to update it)", "Aucun réseau 2,4 GHz vu par le module à son démarrage : box en 5 GHz seulement, éteinte ou trop loin ? (la liste est faite au démarrage du module : le redémarrer pour la mettre à jour)" } },
            { "W_ScanFound", new[] { "{0} 2.4 GHz network(s) seen by the module at startup: pick the router in the list.", "{0} réseau(x) 2,4 GHz vu(s) par le module à son démarrage : choisir la box dans la liste." } },
            { "W_NoAnswerWifi", new[] { "The module no longer answers over WiFi ({0}).\r\nIt may be restarting: while starting it first tries the router and its TORMEREL WiFi is off (up to one minute). Check that the PC is back on TORMEREL, then reconnect. Safer for WiFi settings: the USB link.", "Le module ne répond plus en WiFi ({0}).\r\nIl est peut-être en train de redémarrer : pendant son démarrage, il essaie d'abord la box et son WiFi TORMEREL est coupé (jusqu'à une minute). Vérifier que le PC est revenu sur TORMEREL, puis reconnecter. Plus sûr pour régler le WiFi : la liaison USB." } },
            { "W_NoAnswerUsb", new[] { "The module no longer answers on {0} (USB cable, or restart in progress): click Connect.", "Le module ne répond plus sur {0} (câble USB, ou redémarrage en cours) : cliquer sur Connecter." } },
            { "W_SsidTooLong", new[] { "Network name too long (32 characters maximum).", "Nom de réseau trop long (32 caractères maximum)." } },
            { "W_ConfirmWifi", new[] { "The module will restart and join the router \"{0}\": it leaves the current network.\n\nIf the PC is on the TORMEREL WiFi, put it back on the router network afterwards; the module will be found by Search.\nIf it cannot reach the router, it goes back to its TORMEREL access point.\n\nContinue?", "Le module va redémarrer et rejoindre la box « {0} » : il quitte le réseau actuel.\n\nSi le PC est sur le WiFi TORMEREL, le remettre ensuite sur le réseau de la box ; le module sera retrouvé par Rechercher.\nS'il ne peut pas joindre la box, il revient sur son point d'accès TORMEREL.\n\nContinuer ?" } },
            { "W_ConfirmUsb", new[] { "The module will restart and join the router \"{0}\". The USB link is restored automatically.\n\nContinue?", "Le module va redémarrer et rejoindre la box « {0} ». La liaison USB est rétablie automatiquement.\n\nContinuer ?" } },
            { "W_ErrorCmd", new[] { "Error {0}: {1}", "Erreur {0} : {1}" } },
            { "W_Saved", new[] { "Router \"{0}\" saved: the module restarts and connects to it (up to one minute)...", "Box « {0} » enregistrée : le module redémarre et s'y connecte (jusqu'à une minute)..." } },
            { "W_ConfirmForget", new[] { "Forget the router? The module restarts on its TORMEREL access point (192.168.4.15, password nicepeople).", "Oublier la box ? Le module redémarre sur son point d'accès TORMEREL (192.168.4.15, mot de passe nicepeople)." } },
            { "W_ForgetWifi", new[] { "\n\nThe PC will have to connect to the TORMEREL WiFi to control it over WiFi.", "\n\nLe PC devra se connecter au WiFi TORMEREL pour le piloter en WiFi." } },
            { "W_Forgotten", new[] { "Router forgotten: the module restarts on its TORMEREL access point...", "Box oubliée : le module redémarre sur son point d'accès TORMEREL..." } },
            { "W_UsbNotBack", new[] { "The module did not come back on USB: plug it in again, then click Connect.", "Le module n'est pas revenu sur l'USB : le rebrancher puis cliquer sur Connecter." } },
            { "W_NoAnswerAfter", new[] { "The module does not answer after restarting.", "Le module ne répond pas après son redémarrage." } },
            { "W_OnRouter", new[] { "Connected to the router: {0}.\r\nClick \"Use this address\" to control it through the router.", "Relié à la box : {0}.\r\nCliquer sur « Utiliser cette adresse » pour le piloter par la box." } },
            { "W_Lost", new[] { "No more news from the module on this network. Put the PC on the router network then Search, or on the TORMEREL WiFi (192.168.4.15) to see why it failed.", "Plus de nouvelles du module par ce réseau. Mettre le PC sur le réseau de la box puis Rechercher, ou sur le WiFi TORMEREL (192.168.4.15) pour voir la cause d'un échec." } },
            { "F_Title", new[] { "CalibLight firmware (Arduino nano 33 IoT)", "Firmware du CalibLight (Arduino nano 33 IoT)" } },
            { "F_Help", new[] { "Connect the CalibLight with its USB cable (WiFi is not enough). The module is put into programming mode automatically; it restarts with the new firmware.", "Brancher le CalibLight par son câble USB (le WiFi ne suffit pas). Le module est mis en mode programmation automatiquement ; il redémarre avec le nouveau firmware." } },
            { "F_Port", new[] { "USB port:", "Port USB :" } },
            { "F_File", new[] { "File:", "Fichier :" } },
            { "F_Keep", new[] { "Keep the module settings (mode, servo angles, WiFi)", "Conserver les réglages du module (mode, angles des servos, WiFi)" } },
            { "F_Flash", new[] { "Program", "Programmer" } },
            { "F_NotFound", new[] { "not found", "introuvable" } },
            { "F_ChooseFile", new[] { "Choose the Tormerel_4_33_iot_v….bin file with \"...\"", "Choisir le fichier Tormerel_4_33_iot_v….bin avec « ... »" } },
            { "F_FileMissing", new[] { "File not found", "Fichier introuvable" } },
            { "F_FileInfo", new[] { "{0}{1} KB - {2}", "{0}{1} Ko - {2}" } },
            { "F_DlgTitle", new[] { "CalibLight firmware", "Firmware du CalibLight" } },
            { "F_DlgFilter", new[] { "nano 33 IoT firmware (*.bin)|*.bin|All files (*.*)|*.*", "Firmware nano 33 IoT (*.bin)|*.bin|Tous les fichiers (*.*)|*.*" } },
            { "F_Newer", new[] { "Note: {0} is more recent in this folder.", "Remarque : {0} est plus récent dans ce dossier." } },
            { "F_ChoosePort", new[] { "Choose the CalibLight USB port.", "Choisir le port USB du CalibLight." } },
            { "F_ChooseBin", new[] { "Choose the firmware file (.bin).", "Choisir le fichier du firmware (.bin)." } },
            { "F_NoBossac", new[] { "bossac.exe not found (Tools\\bossac folder of the application, or\n%LOCALAPPDATA%\\Arduino15\\packages\\arduino\\tools\\bossac\\1.7.0-arduino3 installed by the Arduino IDE).", "bossac.exe est introuvable (dossier Tools\\bossac de l'application, ou\n%LOCALAPPDATA%\\Arduino15\\packages\\arduino\\tools\\bossac\\1.7.0-arduino3 installé par l'IDE Arduino)." } },
            { "F_OddName", new[] { "The file name does not look like a CalibLight firmware (Tormerel_4_33_iot_v….bin).\nProgram anyway?", "Le nom du fichier ne ressemble pas à un firmware du CalibLight (Tormerel_4_33_iot_v….bin).\nProgrammer quand même ?" } },
            { "F_Confirm", new[] { "Program {0} into the module on {1}?", "Programmer {0} dans le module sur {1} ?" } },
            { "F_Error", new[] { "Error: {0}", "Erreur : {0}" } },
            { "F_Done", new[] { "Firmware programmed.", "Firmware programmé." } },
            { "F_Failed", new[] { "Programming failed: see the log.", "La programmation a échoué : voir le journal." } },
            { "F_Bootloader", new[] { "Switching to programming mode ({0} at 1200 baud)...", "Passage en mode programmation ({0} à 1200 bauds)..." } },
            { "F_1200", new[] { "Opening at 1200 baud: {0} (the module may already be in programming mode)", "Ouverture à 1200 bauds : {0} (le module est peut-être déjà en mode programmation)" } },
            { "F_BootPort", new[] { "Bootloader port: {0}", "Port du bootloader : {0}" } },
            { "F_BossacHung", new[] { "bossac no longer responds.", "bossac ne répond plus." } },
            { "F_BossacError", new[] { "bossac error: {0}", "Erreur bossac : {0}" } },
            { "F_BossacCode", new[] { "Error: bossac returned code {0}.", "Erreur : bossac a renvoyé le code {0}." } },
            { "F_Programmed", new[] { "Programming finished, the module restarts.", "Programmation terminée, le module redémarre." } },
            { "F_NoPort", new[] { "The module did not reappear on a COM port: unplug / plug it in again.", "Le module n'est pas réapparu sur un port COM : le débrancher / rebrancher." } },
            { "F_OnPort", new[] { "Module on {0}.", "Module sur {0}." } },
            { "F_Reading", new[] { "Reading the module settings...", "Lecture des réglages du module..." } },
            { "F_NoAnswer", new[] { "The module does not answer: its settings will not be kept.", "Le module ne répond pas : ses réglages ne seront pas conservés." } },
            { "F_Settings", new[] { "Settings: mode {0}, angles {1}° / {2}°{3}", "Réglages : mode {0}, angles {1}° / {2}°{3}" } },
            { "F_SetBox", new[] { ", router \"{0}\"{1}", ", box « {0} »{1}" } },
            { "F_SetStatic", new[] { " (static IP {0})", " (IP fixe {0})" } },
            { "F_SetAp", new[] { ", TORMEREL access point", ", point d'accès TORMEREL" } },
            { "F_ReadFail", new[] { "Cannot read the settings: {0}", "Lecture des réglages impossible : {0}" } },
            { "F_Waiting", new[] { "Waiting for the module to start...", "Attente du démarrage du module..." } },
            { "F_NotYet", new[] { "The module does not answer yet: check with Connect.", "Le module ne répond pas encore : vérifier avec Connecter." } },
            { "F_NewFw", new[] { "New firmware: {0}", "Nouveau firmware : {0}" } },
            { "F_RestoreMode", new[] { "Mode {0}: {1}", "Mode {0} : {1}" } },
            { "F_RestoreOpen", new[] { "Open angle {0}°: {1}", "Angle ouvert {0}° : {1}" } },
            { "F_RestoreClose", new[] { "Closed angle {0}°: {1}", "Angle fermé {0}° : {1}" } },
            { "F_RestoreBox", new[] { "Router \"{0}\": {1}", "Box « {0} » : {1}" } },
            { "F_RestoreCswi", new[] { "Router \"{0}\" (CSWI): {1}", "Box « {0} » (CSWI) : {1}" } },
            { "F_RejoinBox", new[] { "The module restarts to join the router.", "Le module redémarre pour rejoindre la box." } },
            { "F_RestoreFail", new[] { "Restoring the settings: {0}", "Remise des réglages : {0}" } },
            { "Close", new[] { "Close", "Fermer" } },
            { "E_TooShort", new[] { "Command too short (the firmware ignores less than 6 characters): {0}", "Commande trop courte (le firmware ignore moins de 6 caractères) : {0}" } },
            { "E_SerialNotConnected", new[] { "Serial port not connected.", "Port série non connecté." } },
            { "E_NotCalibLight", new[] { "the device answering is not a CalibLight ({0})", "ce n'est pas un module CalibLight qui répond ({0})" } },
            { "E_NotConnected", new[] { "Module not connected.", "Module non connecté." } },
            { "E_NoMoreAnswer", new[] { "the module no longer answers at {0}", "le module ne répond plus à {0}" } },
            { "E_Timeout", new[] { "connection timed out", "délai de connexion dépassé" } },
            { "E_Empty", new[] { "empty answer", "réponse vide" } },
            { "Router", new[] { "router", "box" } }
        };
    }
}
