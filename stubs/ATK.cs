// Stand-in for the keyboard and thermal driver (ATK): the keyboard's state is the file keyboard.txt
// and the thermal level the file thermal.txt, beside the service.
using System;
using System.IO;

namespace ATK {
    public static class Program {
        public static bool SetKeyboardAvailable(int value) {
            return Write("keyboard.txt", value);
        }

        public static bool SetThermalLevel(int level) {
            return Write("thermal.txt", level);
        }

        /// <summary>
        /// Returns whether the driver state was written.
        /// </summary>
        private static bool Write(string name, int value) {
            try {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), value.ToString());
                return true;
            }
            catch (Exception) {
                return false;
            }
        }
    }
}
