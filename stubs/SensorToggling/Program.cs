// Stand-in for the helper that switches the system's auto-rotation: flips the registry value that
// LibGSensorState reads (absent or 0 becomes 1, 1 becomes 0).
using Microsoft.Win32;

namespace SensorToggling {
    static class Program {
        static void Main() {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AutoRotation")) {
                object value = key.GetValue("Enable");
                key.SetValue("Enable", (value is int && (int)value == 1) ? 0 : 1, RegistryValueKind.DWord);
                // Mono writes its registry lazily; write it out before the program ends.
                key.Flush();
            }
        }
    }
}
