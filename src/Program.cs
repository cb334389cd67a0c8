using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TaldeNex.Setup
{
    internal static class Program
    {
        // The elevated copy writes this stage to the update log when its step succeeds. The window
        // counts these lines before and after the relaunch, so one failed or cancelled elevated
        // run is never mistaken for an earlier success.
        private const string ElevatedSuccessStage = "elevated-install-succeeded";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--elevated-install-role")
            {
                return RunElevatedRole(args.Length > 1 ? args[1] : string.Empty);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }

        /// <summary>
        /// One machine-wide step, without a window. The exit code and the update log both tell
        /// whether it succeeded.
        /// </summary>
        private static int RunElevatedRole(string role)
        {
            try
            {
                if (role == "customer")
                {
                    SetupForm.InstallCustomerFilesOnly();
                }
                else if (role == "autoconnect")
                {
                    SetupForm.InstallAutoConnect(false, 0);
                }
                else
                {
                    throw new InvalidOperationException("알 수 없는 설치 역할입니다: " + role);
                }
                AppendUpdateLog(ElevatedSuccessStage, role);
                return 0;
            }
            catch (Exception error)
            {
                WriteUpdateLog("elevated-role-" + role, error);
                return 1;
            }
        }

        /// <summary>
        /// Starts this setup again with administrator rights and waits for it to end. Returns the
        /// count of elevated successes recorded before the start, for EnsureElevatedInstallSucceeded.
        /// </summary>
        internal static int RelaunchElevatedAndWait(string arguments)
        {
            int before = CountElevatedSuccesses();
            // The assembly's own location is used, so the relaunch works wherever the setup was
            // started from.
            using (Process process = Process.Start(new ProcessStartInfo
            {
                FileName = Assembly.GetExecutingAssembly().Location,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas"
            }))
            {
                if (process != null) process.WaitForExit();
            }
            return before;
        }

        internal static void EnsureElevatedInstallSucceeded(int before, string name)
        {
            if (CountElevatedSuccesses() <= before)
            {
                throw new InvalidOperationException(
                    name + " 설치가 관리자 권한으로 완료되지 않았습니다. 자세한 내용은 업데이트 로그를 확인해 주세요.");
            }
        }

        /// <summary>
        /// Never throws: it runs inside catch blocks, where a second error would hide the first.
        /// </summary>
        internal static void WriteUpdateLog(string stage, Exception error)
        {
            try
            {
                AppendUpdateLog(stage, error);
            }
            catch { }
        }

        private static void AppendUpdateLog(string stage, object detail)
        {
            string path = UpdateLogPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + stage + "] " + detail + Environment.NewLine);
        }

        private static int CountElevatedSuccesses()
        {
            string path = UpdateLogPath();
            if (!File.Exists(path)) return 0;
            int count = 0;
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains(" [" + ElevatedSuccessStage + "] ")) count++;
            }
            return count;
        }

        internal static string UpdateLogPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TaldeNex", "update.log");
        }
    }
}
