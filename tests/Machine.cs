using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Windows7.Sensors;
using Xunit;

using Service = TransformService.TransformService;

// One service at a time: the services share a named mutex and the stand-in machine's files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransformService.Tests {
    /// <summary>
    /// The stand-in machine's files beside the service, and the host's calls into the service.
    /// </summary>
    public sealed class Machine : IDisposable {
        /// <summary>
        /// With FlatBase: an open notebook, 110 degrees.
        /// </summary>
        public const string NotebookLid = "0 -0.94 -0.342";
        /// <summary>
        /// With FlatBase: folded to a tablet, 270 degrees.
        /// </summary>
        public const string TabletLid = "0 1 0";
        public const string FlatBase = "0 0 1024\n1 0 1024";
        /// <summary>
        /// With NotebookLid: folded to a tablet, 270 degrees, shown by the base alone.
        /// </summary>
        public const string FoldedBase = "0 -350 -962\n1 -350 -962";
        public const string Notebook = "keyboard 1, thermal 0, wifi 1, touchpad 0, rotation 0";
        public const string Tablet = "keyboard 0, thermal 1, wifi 0, touchpad 1, rotation 1";

        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Config = Path.Combine(Path.GetTempPath(), "transform-tests-config");
        private const string RotationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AutoRotation";

        private readonly List<Service> _services = new List<Service>();

        public Machine() {
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "eventlog"));
            Environment.SetEnvironmentVariable("TRANSFORM_CONSOLE_USER", "nobody");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            foreach (string name in new[] { "keyboard.txt", "thermal.txt", "touchpad.txt", "toasts.txt", "base-sensor.next" }) {
                File.Delete(Path.Combine(Dir, name));
            }
            if (Directory.Exists(Config)) {
                Directory.Delete(Config, true);
            }
            Write("wifi.txt", "0");
            Write("base-sensor.txt", FlatBase);
            SetRotation(1);
        }

        /// <summary>
        /// Creates the service as Program.Main does, without starting it.
        /// </summary>
        public Service Create() {
            this.StopAll();
            Service service = new Service();
            this._services.Add(service);
            return service;
        }

        /// <summary>
        /// Starts the service as its host does; the lid sensor appears with the given reading, if any.
        /// </summary>
        public Service Start(string lid) {
            Service service = this.Create();
            Call(service, "OnStart", new object[] { new string[0] });
            if (lid != null) {
                Write("lid-sensor.txt", lid);
            }
            return service;
        }

        /// <summary>
        /// Stops the services and unplugs the lid sensor, so no stopped service hears its readings.
        /// </summary>
        private void StopAll() {
            foreach (Service service in this._services) {
                Call(service, "OnStop");
            }
            this._services.Clear();
            File.Delete(Path.Combine(Dir, "lid-sensor.txt"));
            Wait(() => SensorManager.GetSensorsByTypeId<Accelerometer3D>().Length == 0);
        }

        public void Dispose() {
            this.StopAll();
        }

        public static object Call(object target, string method, params object[] args) {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        public static object Get(object target, string field) {
            return target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Set(object target, string field, object value) {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static void Write(string name, string text) {
            File.WriteAllText(Path.Combine(Dir, name), text);
        }

        /// <summary>
        /// Reads a file, or null when there is none; it shares writing, as the service runs in this
        /// process and Mono keeps Windows' sharing rules within a process.
        /// </summary>
        public static string Read(string name) {
            try {
                using (var reader = new StreamReader(new FileStream(Path.Combine(Dir, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) {
                    return reader.ReadToEnd().Trim();
                }
            }
            catch (FileNotFoundException) {
                return null;
            }
        }

        public static void WriteSetting(string xml) {
            Directory.CreateDirectory(Path.Combine(Config, "BRIVERIA Flip"));
            File.WriteAllText(Path.Combine(Config, "BRIVERIA Flip", "setting.xml"), xml);
        }

        /// <summary>
        /// Sets the auto-rotation value that LibGSensorState reads; null removes it.
        /// </summary>
        public static void SetRotation(int? value) {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RotationKey)) {
                if (value == null) {
                    key.DeleteValue("Enable", false);
                }
                else {
                    key.SetValue("Enable", value.Value, RegistryValueKind.DWord);
                }
                key.Flush();
            }
        }

        public static object Rotation() {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RotationKey)) {
                return key.GetValue("Enable");
            }
        }

        /// <summary>
        /// The devices and the toasts shown so far, one line.
        /// </summary>
        public static string State() {
            string toasts = Read("toasts.txt");
            return String.Format("keyboard {0}, thermal {1}, wifi {2}, touchpad {3}, rotation {4}; toasts: {5}",
                Read("keyboard.txt"), Read("thermal.txt"), Read("wifi.txt"), Read("touchpad.txt"), Rotation(),
                toasts == null ? "none" : string.Join(" ", toasts.Split('\n')));
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out; returns the condition.
        /// </summary>
        public static bool Wait(Func<bool> condition, double seconds = 30) {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end) {
                Thread.Sleep(100);
            }
            return condition();
        }

        public static void WaitFor(string state) {
            Wait(() => State() == state);
            Assert.Equal(state, State());
        }
    }
}
