/*
 * Signals two named kernel events in the global namespace through kernel32 P/Invoke. It sets or
 * resets a mode event to match the requested flag, then sets a separate change event. Each handle
 * is opened with modify-state access only and is closed right after use.
 */
using System;
using System.Runtime.InteropServices;

namespace TransformService.MyClass {
    public class ATKEvents {
        private const UInt32 STANDARD_RIGHTS_REQUIRED = 0xF0000;
        private const UInt32 SYNCHRONIZE = 0x100000;
        private const UInt32 EVENT_ALL_ACCESS = 0x1F0003;
        private const UInt32 EVENT_MODIFY_STATE = 0x0002;
        private const Int64 ERROR_FILE_NOT_FOUND = 2L;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll")]
        internal static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll")]
        internal static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Each event is opened on its own, so a mode event that cannot be opened does not stop the
        /// change event from being set.
        /// </summary>
        public static void SetLightKeyboardWithEvent(bool bEnable) {
            // Opening fails silently when no process has created the event; the mode event is then
            // left untouched.
            IntPtr modeEvent = ATKEvents.OpenEvent(EVENT_MODIFY_STATE, false, "Global\\BRIVERIA ASLDRSrv Laptop Mode Event");
            if (modeEvent != IntPtr.Zero) {
                if (bEnable) {
                    ATKEvents.SetEvent(modeEvent);
                }
                else {
                    ATKEvents.ResetEvent(modeEvent);
                }
                ATKEvents.CloseHandle(modeEvent);
            }
            // Set only after the mode event has been updated, so the mode state is already in
            // place whenever this event becomes signaled.
            IntPtr changeEvent = ATKEvents.OpenEvent(EVENT_MODIFY_STATE, false, "Global\\BRIVERIA ASLDRSrv Mode Change Event");
            if (changeEvent != IntPtr.Zero) {
                ATKEvents.SetEvent(changeEvent);
                ATKEvents.CloseHandle(changeEvent);
            }
        }
    }
}
