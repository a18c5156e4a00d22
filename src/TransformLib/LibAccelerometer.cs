using System;
using System.Linq;

using Windows7.Sensors;

namespace TransformLib {
    /// <summary>
    /// The lid accelerometer over the sensor API. Each new reading calls the handler with an empty
    /// message, a sensor error with the error's text; nothing is thrown into the sensor's thread.
    /// </summary>
    public class LibAccelerometer {
        public delegate void AccelerometerEventHandler(object sender, ClassEventArgs e);

        private AccelerometerEventHandler _handler;
        private Accelerometer3D _sensor;

        public double X;
        public double Y;
        public double Z;

        public LibAccelerometer(AccelerometerEventHandler handler) {
            this._handler = handler;
        }

        public bool Available {
            get {
                return this._sensor != null;
            }
        }

        /// <summary>
        /// Gets the accelerometer and subscribes to its readings; with none, Available stays false.
        /// </summary>
        public void SetupSensor() {
            this._sensor = SensorManager.GetSensorsByTypeId<Accelerometer3D>().FirstOrDefault();
            if (this._sensor != null) {
                this._sensor.DataReportChanged += this.Sensor_DataReportChanged;
            }
        }

        /// <summary>
        /// Copies the latest reading, in g, into X, Y and Z.
        /// </summary>
        public void Refresh() {
            double[] acceleration = this._sensor.CurrentAcceleration;
            this.X = acceleration[0];
            this.Y = acceleration[1];
            this.Z = acceleration[2];
        }

        /// <summary>
        /// Unsubscribes and drops the sensor, so it is set up again on next use.
        /// </summary>
        public void ResetSensor() {
            if (this._sensor != null) {
                this._sensor.DataReportChanged -= this.Sensor_DataReportChanged;
                this._sensor = null;
            }
        }

        private void Sensor_DataReportChanged(Sensor sender, EventArgs e) {
            string message = string.Empty;
            try {
                this.Refresh();
            }
            catch (Exception ex) {
                message = ex.Message;
            }
            this._handler(this, new ClassEventArgs(message));
        }
    }
}
