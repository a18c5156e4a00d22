/*
 * Drives the service's private decision methods directly through Machine's reflection helpers,
 * without waiting on its timers. The tests cover the angle thresholds for each form, the
 * three-readings-in-a-row rule, dropped readings, the first-tablet exception, base-reading
 * parsing, and failed rotation or setting reads. Each test gets a fresh Machine, so no test sees
 * another's service or sensor.
 */
using System;
using System.Linq;
using System.Security.Principal;
using TransformService.MyClass;
using Windows7.Sensors;
using Xunit;

using FlipStatus = TransformService.TransformService.FlipStatus;
using Service = TransformService.TransformService;

namespace TransformService.Tests {
    /// <summary>
    /// The rules the service acts on, through the service's own decision methods.
    /// </summary>
    public class RuleTests : IDisposable {
        private readonly Machine _machine = new Machine();

        public void Dispose() {
            this._machine.Dispose();
        }

        /// <summary>
        /// The decisions for each angle, from the given form, with the lid at the given g-force.
        /// </summary>
        private static string Decide(Service service, FlipStatus form, double gForce, params double[] angles) {
            // _toastStatus is set once, before any angle. string.Join enumerates the Select left
            // to right, so AngleAnalysis runs once per angle in the given order, each time with a
            // lid reading of (0, gForce, 0).
            Machine.Set(service, "_toastStatus", form);
            return string.Join(" ", angles.Select(angle => Machine.Call(service, "AngleAnalysis", angle, new GSensorData(0, gForce, 0))));
        }

        /// <summary>
        /// A service past its start-up wait whose lid sensor is set up, so each Analyse is one reading.
        /// </summary>
        private Service Prepare(string lid, string baseReadings) {
            // Create comes first because its StopAll deletes lid-sensor.txt, which would undo a
            // reading written before it.
            Service service = this._machine.Create();
            Machine.Set(service, "_startCounter", 8);
            Machine.Set(service, "_sensorReady", true);
            Machine.Write("lid-sensor.txt", lid);
            Machine.Write("base-sensor.txt", baseReadings);
            // SensorManager checks the file every 250 ms, so the accelerometer may not exist yet;
            // without this wait the first Analyse could find no sensor.
            Assert.True(Machine.Wait(() => SensorManager.GetSensorsByTypeId<Accelerometer3D>().Length == 1));
            Analyse(service, 1);
            return service;
        }

        private static void Analyse(Service service, int readings) {
            for (int i = 0; i < readings; i++) {
                Machine.Call(service, "TwoSensorAnalysis");
            }
        }

        [Fact]
        public void DecisionThresholdsDependOnTheForm() {
            Service service = this._machine.Create();
            Assert.Equal("JustStart Tablet Notebook JustStart Tablet", Decide(service, FlipStatus.JustStart, 1, 190, 200, 100, 25, 10));
            Assert.Equal("JustStart Tablet Notebook JustStart", Decide(service, FlipStatus.Notebook, 1, 190, 200, 40, 10));
            // From tablet, notebook needs more than 60 degrees, and only a lid at rest counts.
            Assert.Equal("JustStart Tablet Notebook JustStart", Decide(service, FlipStatus.Tablet, 1, 190, 200, 100, 50));
            Assert.Equal("JustStart JustStart", Decide(service, FlipStatus.Tablet, 1.5, 200, 100));
            // A small angle right after one above 180 wrapped past 360: tablet; the band stays undecided.
            Machine.Set(service, "_lastAngle", 200.0);
            Assert.Equal("Tablet JustStart", Decide(service, FlipStatus.Notebook, 1, 10, 190));
        }

        [Fact]
        public void ActsOnlyOnThreeAgreeingReadingsInARow() {
            Service service = this.Prepare(Machine.NotebookLid, Machine.FlatBase);
            // Prepare's own Analyse set the sensor up, so these are the first two notebook
            // readings. The folded reading breaks the run, the next two start a new one, and only
            // the third acts.
            Analyse(service, 2);
            Machine.Write("base-sensor.txt", Machine.FoldedBase);
            Analyse(service, 1);
            Machine.Write("base-sensor.txt", Machine.FlatBase);
            Analyse(service, 2);
            Assert.Equal(FlipStatus.JustStart, service.ActionStatus);
            Analyse(service, 1);
            Assert.Equal(FlipStatus.Notebook, service.ActionStatus);
        }

        [Theory]
        [InlineData("0.95 -0.94 -0.342", Machine.FlatBase)]
        [InlineData(Machine.NotebookLid, "5 5 5\n7 7 7")]
        [InlineData(Machine.NotebookLid, "0 0 1024")]
        [InlineData(Machine.NotebookLid, "0 0 3000\n1 0 3000")]
        public void BlockedStaleOrOutOfRangeReadingsAreDropped(string lid, string baseReadings) {
            Service service = this.Prepare(lid, baseReadings);
            // Four readings are more than the three an action needs, so JustStart in every case
            // shows each reading was dropped.
            Analyse(service, 4);
            Assert.Equal(FlipStatus.JustStart, service.ActionStatus);
        }

        [Fact]
        public void FirstTabletAfterStartOrPast330FromNotebookIsOnlyRecorded() {
            Service service = this._machine.Create();
            foreach (var last in new[] { Tuple.Create(FlipStatus.JustStart, 270.0), Tuple.Create(FlipStatus.Notebook, 340.0) }) {
                Machine.Set(service, "_lastStatus", last.Item1);
                // Both fields are reset for each case, so the second case does not start from the
                // Tablet that the first one recorded.
                Machine.Set(service, "_counterTb", 3);
                Machine.Call(service, "FunctionTablet", last.Item2);
                Assert.Equal(FlipStatus.Tablet, Machine.Get(service, "_lastStatus"));
                Assert.Equal(FlipStatus.JustStart, service.ActionStatus);
            }
            // _lastStatus is now Tablet from the loop, so the same 340 degrees acts this time.
            Machine.Call(service, "FunctionTablet", 340.0);
            Assert.Equal(FlipStatus.Tablet, service.ActionStatus);
        }

        [Fact]
        public void BaseReadingIsTakenFromTheHelpersLastLine() {
            Service service = this._machine.Create();
            Machine.Write("base-sensor.txt", "12 -34 1020");
            var data = (GSensorData)Machine.Call(service, "GetGSensor2");
            Assert.Equal(new[] { 12.0, -34, 1020 }, new[] { data.X, data.Y, data.Z });
            Machine.Write("base-sensor.txt", "12 x 1020");
            // A non-number or a missing value gives null rather than a reading.
            Assert.Null(Machine.Call(service, "GetGSensor2"));
            Machine.Write("base-sensor.txt", "12 -34");
            Assert.Null(Machine.Call(service, "GetGSensor2"));
        }

        [Fact]
        public void FailedRotationReadAppliesTheActionsAgain() {
            Machine.SetRotation(null);
            this._machine.Start(Machine.NotebookLid);
            Assert.True(Machine.Wait(() => Machine.Read("touchpad.txt") == "0"));
            // Seeing 0 again after the overwrite shows the actions are applied again while the
            // rotation read keeps failing. The value staying absent shows the toggle helper, which
            // would write 1, never ran.
            Machine.Write("touchpad.txt", "gone");
            Assert.True(Machine.Wait(() => Machine.Read("touchpad.txt") == "0"));
            Assert.Null(Machine.Rotation());
        }

        [Fact]
        public void MalformedSettingLeavesTheServiceIdentityRestored() {
            Service service = this._machine.Create();
            // An unclosed element makes XmlDocument.Load throw. CheckUserSetting must return false
            // and leave the process running under its own identity.
            Machine.WriteSetting("<Setting><ShowToast>");
            string self = WindowsIdentity.GetCurrent().Name;
            Assert.False((bool)Machine.Call(service, "CheckUserSetting"));
            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void LidSensorThatAppearsAfterStartIsWaitedFor() {
            Service service = this._machine.Start(null);
            // A positive _sensorError shows the service has already looked for the sensor and
            // missed before it appears.
            Assert.True(Machine.Wait(() => (int)Machine.Get(service, "_sensorError") > 0));
            Machine.Write("lid-sensor.txt", Machine.NotebookLid);
            // The late sensor is picked up and its first form applied with no toast.
            Machine.WaitFor(Machine.Notebook + "; toasts: none");
        }
    }
}
