using System;
using System.Diagnostics;
using System.ServiceProcess;
using Xunit;

using Service = TransformService.TransformService;

namespace TransformService.Tests {
    /// <summary>
    /// One test for each thing the service does, through the started service and the stand-in
    /// machine's files.
    /// </summary>
    public class ServiceTests : IDisposable {
        private readonly Machine _machine = new Machine();

        public void Dispose() {
            this._machine.Dispose();
        }

        private Service StartNotebook() {
            Service service = this._machine.Start(Machine.NotebookLid);
            Machine.WaitFor(Machine.Notebook + "; toasts: none");
            return service;
        }

        [Fact]
        public void FirstFormAfterStartIsAppliedSilently() {
            // The whole check is StartNotebook's wait.
            this.StartNotebook();
        }

        [Fact]
        public void FoldToTabletToastsAndAppliesTabletSettings() {
            this.StartNotebook();
            Machine.Write("lid-sensor.txt", Machine.TabletLid);
            Machine.WaitFor(Machine.Tablet + "; toasts: Tablet");
        }

        [Fact]
        public void BackToNotebookToastsAndAppliesNotebookSettings() {
            this.StartNotebook();
            Machine.Write("lid-sensor.txt", Machine.TabletLid);
            Machine.WaitFor(Machine.Tablet + "; toasts: Tablet");
            Machine.Write("lid-sensor.txt", Machine.NotebookLid);
            // toasts.txt keeps every toast shown, in order.
            Machine.WaitFor(Machine.Notebook + "; toasts: Tablet Notebook");
        }

        [Theory]
        [InlineData("nobody", "<Setting><ShowToast>false</ShowToast></Setting>")]
        [InlineData(null, null)]
        public void NoToastWhenTheUserTurnedItOffOrNobodyIsLoggedOn(string user, string setting) {
            // Null removes the variable, so no console user token is found; Machine's constructor
            // sets it back to nobody for later tests.
            Environment.SetEnvironmentVariable("TRANSFORM_CONSOLE_USER", user);
            if (setting != null) {
                Machine.WriteSetting(setting);
            }
            this.StartNotebook();
            Machine.Write("lid-sensor.txt", Machine.TabletLid);
            Machine.WaitFor(Machine.Tablet + "; toasts: none");
        }

        [Fact]
        public void SuspendStopsPollingAndResumeStartsOver() {
            Service service = this.StartNotebook();
            Machine.Call(service, "OnPowerEvent", PowerBroadcastStatus.Suspend);
            Machine.Write("lid-sensor.txt", Machine.TabletLid);
            // Four seconds with the keyboard still at 1 shows no tablet action was taken while
            // suspended.
            Assert.False(Machine.Wait(() => Machine.Read("keyboard.txt") != "1", 4));
            Machine.Call(service, "OnPowerEvent", PowerBroadcastStatus.ResumeSuspend);
            // After resume the tablet form is applied silently, as the first form after a start
            // is.
            Machine.WaitFor(Machine.Tablet + "; toasts: none");
        }

        [Fact]
        public void LogonResetsTheStates() {
            Service service = this.StartNotebook();
            var logon = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null,
                new object[] { SessionChangeReason.SessionLogon, 1 }, null);
            Machine.Call(service, "OnSessionChange", logon);
            Machine.Write("lid-sensor.txt", Machine.TabletLid);
            // No toast: after logon the next form is handled as the first.
            Machine.WaitFor(Machine.Tablet + "; toasts: none");
        }

        [Fact]
        public void StopStopsPolling() {
            Service service = this.StartNotebook();
            Machine.Call(service, "OnStop");
            // With the notebook lid, FoldedBase reads as a tablet, so a service still polling
            // would move the keyboard off 1.
            Machine.Write("base-sensor.txt", Machine.FoldedBase);
            Assert.False(Machine.Wait(() => Machine.Read("keyboard.txt") != "1", 4));
        }

        [Fact]
        public void InstallUtilRunsProjectInstaller() {
            // Runs Mono's installutil on the built service in Machine.Dir. A zero exit code alone
            // would not show that the installer was found and run.
            var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe TransformService.exe") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Machine.Dir
            };
            using (Process installUtil = Process.Start(info)) {
                string output = installUtil.StandardOutput.ReadToEnd() + installUtil.StandardError.ReadToEnd();
                installUtil.WaitForExit();
                Assert.Equal(0, installUtil.ExitCode);
                // Mono's installutil names the steps of each installer it ran, and says so when one fails.
                Assert.Contains("OnCommitted", output);
                Assert.DoesNotContain("Can not create installer", output);
            }
        }
    }
}
