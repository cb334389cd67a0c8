using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The installs share the user's profile, the registry and the update log, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldeNex.Setup.Tests
{
    public class SetupTests
    {
        [Fact]
        public void StartShowsBadgeAndThreeEnabledButtonsAndDraws()
        {
            using (SetupForm form = new SetupForm())
            using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
            {
                Assert.Single(form.Controls.OfType<GardenBadge>());
                GardenButton[] buttons = form.Controls.OfType<GardenButton>().ToArray();
                Assert.Equal(3, buttons.Length);
                Assert.All(buttons, button => Assert.True(button.Enabled));
                // Drawing off-screen must complete without throwing.
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
            }
        }

        [Fact]
        public void OperatorInstallRegistersAndReplacesTheInstalledProgram()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeNex", "Operator");
            string executable = Path.Combine(root, "TaldeNex.Operator.exe");
            byte[] payload = ReadPayload("TALDENEX.Payload.Operator.Exe");

            SetupForm.InstallOperator();

            Assert.Equal(payload, File.ReadAllBytes(executable));
            Assert.True(File.Exists(executable + ".config"));
            using (RegistryKey command = Registry.CurrentUser.OpenSubKey("Software\\Classes\\taldenex-operator\\shell\\open\\command"))
            {
                // The default value of the command key launches the program with the link as its
                // one quoted argument.
                Assert.Equal("\"" + executable + "\" \"%1\"", command.GetValue(null));
            }
            using (RegistryKey product = Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TaldeNexOperator"))
            {
                Assert.Equal("0.8.34", product.GetValue("DisplayVersion"));
            }

            // An update replaces whatever is installed, through CommitFile's replace path.
            File.WriteAllText(executable, "older version");
            SetupForm.InstallOperator();
            Assert.Equal(payload, File.ReadAllBytes(executable));
            // The replace path must not leave its backup copy next to the installed program.
            Assert.False(File.Exists(executable + ".previous"));
        }

        [Fact]
        public void UnsignedProgramIsRefusedAndDeleted()
        {
            string unsigned = Path.GetTempFileName();
            // A copy of the test assembly acts as the unsigned program. The check must delete it,
            // not just refuse it.
            File.Copy(Assembly.GetExecutingAssembly().Location, unsigned, true);

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => SetupForm.EnsureSigned(unsigned));

            Assert.Equal("서명되지 않은 프로그램이 감지되어 설치를 중단했습니다.", error.Message);
            Assert.False(File.Exists(unsigned));
        }

        [Fact]
        public void PublisherCheckAcceptsTheSignedPayloadOnly()
        {
            string signed = Path.Combine(Path.GetTempPath(), "TaldeNex.AutoConnect.exe");
            // The payload is written out through the same path the installer uses, so its
            // signature is the one shipped.
            SetupForm.WriteSignedResource("TALDENEX.Payload.AutoConnect.Exe", signed);
            MachineServiceInstaller.VerifyInstalledPayloadPublisher(signed);
            File.Delete(signed);

            string unsigned = Path.GetTempFileName();
            File.Copy(Assembly.GetExecutingAssembly().Location, unsigned, true);
            Assert.Throws<InvalidOperationException>(() => MachineServiceInstaller.VerifyInstalledPayloadPublisher(unsigned));
            File.Delete(unsigned);
        }

        [Fact]
        public void MachineFolderOutsideProgramFilesIsRefused()
        {
            // The target shares the "Program Files" text as a prefix but sits beside it, not
            // inside, so a plain string-prefix test would wrongly accept it.
            string programFiles = Path.Combine(Path.GetTempPath(), "Program Files");
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() =>
                MachineServiceInstaller.EnsureProtectedProgramFilesAcl(programFiles + " Old", programFiles));
            Assert.Contains("Program Files 밖", error.Message);
        }

        [Fact]
        public void FailedElevatedCustomerInstallIsReportedAndLogged()
        {
            // Here Program Files is empty, so the elevated copy stops at its own check.
            string log = Program.UpdateLogPath();
            // Capture the earlier log so that only lines from this run are checked. With no log
            // yet, everything counts as new.
            string logged = File.Exists(log) ? File.ReadAllText(log) : string.Empty;

            // The returned exit code of the elevated copy is what decides success below.
            int before = Program.RelaunchElevatedAndWait("--elevated-install-role customer");

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() =>
                Program.EnsureElevatedInstallSucceeded(before, "고객 PC 프로그램"));
            Assert.Contains("고객 PC 프로그램", error.Message);
            // The log is only appended to, so the text past the earlier length is what this run
            // wrote.
            string added = File.ReadAllText(log).Substring(logged.Length);
            Assert.Contains("[elevated-role-customer]", added);
            Assert.Contains("Program Files 폴더를 찾지 못했습니다.", added);
        }

        [Fact]
        public void CustomerFinalizeRefusesWithoutTheProgramFilesInstall()
        {
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() =>
                SetupForm.FinalizeCustomerInstallForCurrentUser(string.Empty, false));
            Assert.Equal("Program Files에 설치된 고객 원격지원 프로그램을 찾지 못했습니다.", error.Message);
        }

        private static byte[] ReadPayload(string name)
        {
            // The expected bytes come from the same embedded resource the installer writes.
            using (Stream source = typeof(SetupForm).Assembly.GetManifestResourceStream(name))
            using (MemoryStream copy = new MemoryStream())
            {
                source.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
