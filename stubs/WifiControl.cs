// Stand-in for the Wi-Fi radio's control library: the radio's power is the file wifi.txt beside the
// service, 1 on and 0 off; with no file the radio is on.
using System;
using System.IO;

namespace WifiControl {
    public static class Program {
        /// <summary>
        /// Changes the radio's power only when it differs, and then says so; else returns an empty
        /// string.
        /// </summary>
        public static string SetPowerWithCheck(int power) {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wifi.txt");
            string current = File.Exists(path) ? File.ReadAllText(path).Trim() : "1";
            if (current == power.ToString()) {
                return string.Empty;
            }
            File.WriteAllText(path, power.ToString());
            return String.Format("Wi-Fi power changed from {0} to {1}", current, power);
        }
    }
}
