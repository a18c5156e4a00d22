// Stand-in for the Windows sensor API library (Windows7.Sensors): the lid accelerometer is the file
// lid-sensor.txt beside the service, one reading "x y z" in g. It is checked a few times a second;
// its appearance connects the sensor and each changed reading is a new report.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Windows7.Sensors {
    public enum SensorState {
        Ready
    }

    public delegate void SensorEnterEventHandler(Sensor sensor, SensorState state);

    public delegate void DataReportChangedEventHandler(Sensor sender, EventArgs e);

    public class Sensor {
        public string FriendlyName { get; internal set; }
    }

    /// <summary>
    /// The lid's three-axis accelerometer.
    /// </summary>
    public class Accelerometer3D : Sensor {
        internal string Report;

        public event DataReportChangedEventHandler DataReportChanged;

        /// <summary>
        /// The latest reading as x, y, z in g; a reading that can't be parsed is a sensor error.
        /// </summary>
        public double[] CurrentAcceleration {
            get {
                string[] parts = this.Report.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3) {
                    throw new FormatException("lid sensor: unreadable report '" + this.Report.Trim() + "'");
                }
                return Array.ConvertAll(parts, p => double.Parse(p, CultureInfo.InvariantCulture));
            }
        }

        internal void OnReport(string report) {
            this.Report = report;
            DataReportChangedEventHandler handler = this.DataReportChanged;
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public static class SensorManager {
        private static readonly string _devicePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lid-sensor.txt");
        private static readonly Timer _poll = new Timer(Poll, null, 250, 250);
        private static Accelerometer3D _accelerometer;

        public static event SensorEnterEventHandler SensorEnter;

        /// <summary>
        /// The connected sensors of type T; empty while the device is absent.
        /// </summary>
        public static T[] GetSensorsByTypeId<T>() where T : Sensor {
            return new Sensor[] { _accelerometer }.OfType<T>().ToArray();
        }

        private static void Poll(object state) {
            string report = null;
            try {
                // Shared, so that a program writing or removing the reading is never refused.
                using (var reader = new StreamReader(new FileStream(_devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))) {
                    report = reader.ReadToEnd();
                }
            }
            catch (IOException) {
            }

            if (report == null) {
                _accelerometer = null;
            }
            else if (_accelerometer == null) {
                _accelerometer = new Accelerometer3D { FriendlyName = "Lid Orientation Sensor", Report = report };
                SensorEnterEventHandler handler = SensorEnter;
                if (handler != null) {
                    handler(_accelerometer, SensorState.Ready);
                }
            }
            else if (report != _accelerometer.Report) {
                _accelerometer.OnReport(report);
            }
        }
    }
}
