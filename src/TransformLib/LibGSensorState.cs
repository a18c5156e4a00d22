using System;
using Microsoft.Win32;

namespace TransformLib {
    public static class LibGSensorState {
        public enum AutoRotationState {
            Fail, Enable, Disable
        }

        /// <summary>
        /// Reads the system's auto-rotation setting, the DWORD Enable under
        /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\AutoRotation: 1 rotation on, 0 locked. A
        /// missing key or value, or a read error, is Fail.
        /// </summary>
        public static AutoRotationState GetAutoRotationState() {
            try {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AutoRotation")) {
                    object value = (key == null) ? null : key.GetValue("Enable");
                    if (value is int) {
                        switch ((int)value) {
                            case 1:
                                return AutoRotationState.Enable;
                            case 0:
                                return AutoRotationState.Disable;
                        }
                    }
                }
            }
            catch (Exception) {
            }
            return AutoRotationState.Fail;
        }
    }
}
