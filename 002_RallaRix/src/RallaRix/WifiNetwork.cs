/*
 * Holds one scanned Wi-Fi network and renders it as a single pipe-separated line of key=value
 * pairs.
 */
namespace RallaRix
{
    public class WifiNetwork
    {
        public string SSID { get; set; }
        public string BSSID { get; set; }
        public int RSSI { get; set; }
        public bool IsConnected { get; set; }
        public string Authentication { get; set; }

        public override string ToString()
        {
            // Null strings become empty values, and IsConnected prints as True or False.
            return "SSID=" + SSID + "|BSSID=" + BSSID + "|RSSI=" + RSSI + "|IsConnected=" + IsConnected + "|Authentication=" + Authentication;
        }
    }
}
