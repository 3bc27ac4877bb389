/*
 * Checks the helpers that build and read command frames: turning a command into ':CODE;fields;#',
 * taking its code, mapping a code to the awaited reply prefix and to a timeout, reading reply
 * fields, tagging serial ports, parsing discovery answers, hex text encoding and translated
 * strings. No module or network is involved. Only the Lang test changes shared state, and its
 * finally block restores English so that later tests compare against English text.
 */
using System;
using Xunit;

namespace CalibLightControl.Tests
{
    /// <summary>The frame and text rules that every link job rests on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Normalize_AddsColonAndEnd_UppercasesOnlyTheCode()
        {
            // Normalize trims, adds the leading colon and a trailing ';#', and uppercases only the
            // code, so 'csmo;Ab' keeps 'Ab'. An existing colon or '#' is not doubled, trailing
            // empty fields collapse (':cfil;;' gives ':CFIL;#'), and null or blank input gives the
            // empty string.
            Assert.Equal(":CGMO;#", CalibLightSerial.Normalize(" cgmo "));
            Assert.Equal(":CSMO;Ab;#", CalibLightSerial.Normalize("csmo;Ab"));
            Assert.Equal(":CSLV;5;#", CalibLightSerial.Normalize(":CSLV;5#"));
            Assert.Equal(":CFIL;#", CalibLightSerial.Normalize(":cfil;;"));
            Assert.Equal("", CalibLightSerial.Normalize(null));
            Assert.Equal("", CalibLightSerial.Normalize("   "));
        }

        [Fact]
        public void CodeOf_IsTheCodeOfTheNormalizedFrame()
        {
            // 'fil1;10;1;30' normalizes to ':FIL1;10;1;30;#', and its code is the text between the
            // colon and the first semicolon.
            Assert.Equal("FIL1", CalibLightSerial.CodeOf("fil1;10;1;30"));
            Assert.Equal("CFIL", CalibLightSerial.CodeOf(":CFIL;#"));
            Assert.Equal("", CalibLightSerial.CodeOf(""));
        }

        [Fact]
        public void ExpectedPrefix_MapsQueriesToTheirAnswers_SetCommandsToImes_OthersToAny()
        {
            // Queries map to the code of their reply: FIL3 and CFIL both await ':CFIL;', and IVE3
            // awaits ':WVE3;'. Set commands such as CSAF await an ':IMES;' message, and an unknown
            // code gives null.
            Assert.Equal(":CFIL;", CalibLightSerial.ExpectedPrefix("FIL3"));
            Assert.Equal(":CFIL;", CalibLightSerial.ExpectedPrefix("CFIL"));
            Assert.Equal(":WVE3;", CalibLightSerial.ExpectedPrefix("IVE3"));
            Assert.Equal(":CRWI;", CalibLightSerial.ExpectedPrefix("CGWI"));
            Assert.Equal(":IMES;", CalibLightSerial.ExpectedPrefix("CSAF"));
            Assert.Null(CalibLightSerial.ExpectedPrefix("XYZW"));
        }

        [Fact]
        public void TimeoutFor_LongerForMovesAndScan()
        {
            // The serial link waits 4000 ms for moves (CSPO, FIL2), 15000 ms for the WSCN scan and
            // 2000 ms otherwise. The TCP link waits longer for a move (6000 ms) but only 3000 ms
            // for WSCN.
            Assert.Equal(4000, CalibLightSerial.TimeoutFor("CSPO"));
            Assert.Equal(4000, CalibLightSerial.TimeoutFor("FIL2"));
            Assert.Equal(15000, CalibLightSerial.TimeoutFor("WSCN"));
            Assert.Equal(2000, CalibLightSerial.TimeoutFor("CGMO"));
            Assert.Equal(6000, CalibLightTcp.TimeoutFor("FIL2"));
            Assert.Equal(3000, CalibLightTcp.TimeoutFor("WSCN"));
        }

        [Fact]
        public void Field_IntField_Message_ReadFramesByIndex()
        {
            // Field indexes count the values after the code, so index 0 of ':CRMO;2;1#' is '2'. An
            // empty value before the end is '', while an index past the end or a null frame is
            // null. IntField reads '045' as 45 and non-digits as null, and Message reads only IMES
            // frames.
            Assert.Equal("2", CalibLightSerial.Field(":CRMO;2;1#", 0));
            Assert.Equal("1", CalibLightSerial.Field(":CRMO;2;1#", 1));
            Assert.Equal("", CalibLightSerial.Field(":CRMO;2;#", 1));
            Assert.Null(CalibLightSerial.Field(":CRMO;2;#", 2));
            Assert.Null(CalibLightSerial.Field(null, 0));
            Assert.Equal(45, CalibLightSerial.IntField(":CRAO;045;#", 0));
            Assert.Null(CalibLightSerial.IntField(":CRAO;abc;#", 0));
            Assert.Equal("mode change", CalibLightSerial.Message(":IMES;mode change;#"));
            Assert.Null(CalibLightSerial.Message(":CRMO;2;#"));
        }

        [Fact]
        public void PortInfo_TagsArduinoAndShowsTheDescriptionWithoutThePortName()
        {
            // A port counts as an Arduino by the USB vendor id 2341 or by the word Arduino in its
            // description. ToString drops the trailing '(COM5)' and omits a null description.
            Assert.True(new PortInfo("COM5", "USB VID_2341&PID_8057").IsArduino);
            Assert.True(new PortInfo("COM5", "Arduino NANO 33 IoT (COM5)").IsArduino);
            Assert.False(new PortInfo("COM1", "Communications Port (COM1)").IsArduino);
            Assert.Equal("COM5 - USB Serial Device", new PortInfo("COM5", "USB Serial Device (COM5)").ToString());
            Assert.Equal("/dev/ttyACM0", new PortInfo("/dev/ttyACM0", null).ToString());
        }

        [Fact]
        public void DiscoveredModule_TryParse_ReadsTheDiscoveryAnswer()
        {
            var m = DiscoveredModule.TryParse(":CDIS;192.168.1.50;192.168.4.15;1.5.0;AA:BB;lab#\n", "192.168.1.50");
            Assert.Equal("192.168.1.50", m.Address);
            Assert.Equal("1.5.0", m.Version);
            Assert.Equal("AA:BB", m.Mac);
            Assert.Equal("lab", m.Hostname);
            Assert.False(m.ViaAccessPoint);
            var ap = DiscoveredModule.TryParse(":CDIS;0.0.0.0;192.168.4.15;1.5.0;AA:BB#", "192.168.4.15");
            Assert.True(ap.ViaAccessPoint);
            Assert.Equal("caliblight", ap.Hostname);
            Assert.Null(DiscoveredModule.TryParse(":CDIS;1;2;3#", "x"));
            Assert.Null(DiscoveredModule.TryParse(":WVE3;1.5.0;3;#", "x"));
        }

        [Fact]
        public void Hex_RoundTripsUtf8_AndRejectsOddLength()
        {
            // Each UTF-8 byte becomes two hex digits ('A' is 41), so 'é' and the frame characters
            // ';' and '#' survive the round trip. An odd number of digits throws FormatException.
            Assert.Equal("4142", CalibLightTcp.ToHex("AB"));
            Assert.Equal("", CalibLightTcp.ToHex(null));
            Assert.Equal("Box é;#", CalibLightTcp.FromHex(CalibLightTcp.ToHex("Box é;#")));
            Assert.Throws<FormatException>(() => CalibLightTcp.FromHex("414"));
        }

        [Fact]
        public void LangT_FallsBackToKey_KeepsUnformattableText_TranslatesToFrench()
        {
            try
            {
                // An unknown key returns the key itself, and a template given too few arguments
                // comes back unformatted. French keeps the dot in 21.5. An unrecognized code such
                // as upper-case 'FR' leaves English set.
                Lang.Set("en");
                Assert.Equal("NoSuchKey", Lang.T("NoSuchKey", 1));
                Assert.Equal("Firmware {0} (protocol {1})", Lang.T("FwVersion", "1.5.0"));
                Assert.Equal("Temperature: 21.5 °C", Lang.T("Temperature", 21.5));
                Lang.Set("fr");
                Assert.Equal("Température : 21.5 °C", Lang.T("Temperature", 21.5));
                Lang.Set("FR");
                Assert.Equal("en", Lang.Code);
            }
            finally { Lang.Set("en"); }
        }
    }
}
