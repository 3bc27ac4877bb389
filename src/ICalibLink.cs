using System;

namespace CalibLightControl
{
    /// <summary>A link to the module: USB serial (CalibLightSerial) or WiFi (CalibLightTcp).</summary>
    public interface ICalibLink
    {
        bool IsConnected { get; }
        string Name { get; }
        bool IsWifi { get; }

        event Action<string> LineReceived;
        event Action<string> CommandSent;
        event Action<string> ConnectionLost;

        string Query(string command, int timeoutMs = 0, bool silent = false);
        void Disconnect();
    }
}
