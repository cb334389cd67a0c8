/*
 * A fixed-size Windows Forms dialog offers three install roles. Picking one copies embedded
 * payload files to disk, registers a URL protocol, shortcuts and an uninstall entry for the
 * current user, then starts the installed program. InstallSelected locks the buttons and
 * dispatches on a role number. For the customer and auto-connect roles, it either does the work in
 * place when already elevated or relaunches itself elevated and waits through Program helpers.
 * Executables pass through WriteSignedResource, which writes a temporary file, checks its
 * Authenticode signature with WinVerifyTrust, and only then swaps it in with CommitFile. The
 * install methods are static, so they need no form instance.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TaldeNex.Setup
{
    /// <summary>
    /// The three role buttons are kept as fields so InstallSelected can disable and re-enable them
    /// together. The status label is reused for the idle version list, progress, success and
    /// failure text.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Only the operator uninstall entry reads this constant. The customer version appears as a
        /// literal in the install paths, the orphan-shortcut check, the status label and the
        /// messages, so a version change must touch each of them.
        /// </summary>
        private const string OperatorVersion = "0.8.34";
        private readonly Button operatorButton;
        private readonly Button customerButton;
        private readonly Button autoConnectButton;
        private readonly Label statusLabel;

        /// <summary>
        /// Layout uses absolute bounds in a 590 by 470 client area. The three action buttons sit at
        /// tops 100, 190 and 280, each 78 high, leaving 12-pixel gaps, and the status label starts
        /// at 380, below the last button's bottom at 358.
        /// </summary>
        internal SetupForm()
        {
            Text = "MELVENO 원격 통합 SETUP";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(590, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(248, 243, 249);
            // Child controls that do not set their own font inherit this one; the title and the
            // buttons override it.
            Font = new Font("맑은 고딕", 9F);
            DoubleBuffered = true;

            GardenBadge badge = new GardenBadge();
            badge.SetBounds(32, 28, 56, 56);
            Controls.Add(badge);

            Label title = new Label();
            title.Text = "TALDENEX 업데이트";
            title.SetBounds(108, 26, 430, 34);
            title.Font = new Font("맑은 고딕", 16F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(15, 23, 42);
            Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "설치할 PC에 맞는 버튼 하나를 눌러 주세요.";
            subtitle.SetBounds(110, 62, 430, 24);
            subtitle.ForeColor = Color.FromArgb(100, 116, 139);
            Controls.Add(subtitle);

            operatorButton = CreateActionButton(
                "상담원 프로그램 업데이트",
                "파일전송 폴더 관리·공유 그리기·제어 도구",
                100,
                Color.FromArgb(133, 207, 180));
            // Role 1 is the operator, 2 is the customer and 3 is auto-connect. InstallSelected
            // treats any value other than 1 or 2 as auto-connect.
            operatorButton.Click += delegate { InstallSelected(1); };
            Controls.Add(operatorButton);

            customerButton = CreateActionButton(
                "고객 PC 프로그램 업데이트",
                "접속번호 고객용·원격 폴더 관리",
                190,
                Color.FromArgb(148, 186, 236));
            customerButton.Click += delegate { InstallSelected(2); };
            Controls.Add(customerButton);

            autoConnectButton = CreateActionButton(
                "자동연결 프로그램 업데이트",
                "등록정보 보존·원격 폴더 관리",
                280,
                Color.FromArgb(193, 171, 224));
            autoConnectButton.Click += delegate { InstallSelected(3); };
            Controls.Add(autoConnectButton);

            statusLabel = new Label();
            statusLabel.Text = "상담원 v0.8.34  ·  고객 v0.5.10.62  ·  자동연결 v0.5.10.62";
            statusLabel.SetBounds(32, 380, 526, 30);
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            Controls.Add(statusLabel);

            Label footer = new Label();
            footer.Text = "MELVENO  |  https://support-desk.example";
            footer.SetBounds(32, 420, 526, 24);
            footer.TextAlign = ContentAlignment.MiddleCenter;
            footer.ForeColor = Color.FromArgb(148, 163, 184);
            Controls.Add(footer);
        }

        /// <summary>
        /// The base method is not called, so the gradient replaces the plain BackColor fill. The
        /// early return matters because a LinearGradientBrush built from an empty rectangle throws,
        /// for example while the client area has zero size.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ClientRectangle.Width < 1 || ClientRectangle.Height < 1) return;
            using (LinearGradientBrush brush = new LinearGradientBrush(
                ClientRectangle,
                Color.FromArgb(255, 250, 244),
                Color.FromArgb(244, 237, 252),
                LinearGradientMode.ForwardDiagonal))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            // Antialiasing is switched on only after the rectangle fill, so it affects the
            // ellipses of the two corner flowers. The first flower sits at (548, 42) for the
            // 590-pixel width.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            DrawFlower(e.Graphics, ClientSize.Width - 42, 42, Color.FromArgb(244, 154, 188));
            DrawFlower(e.Graphics, 42, ClientSize.Height - 35, Color.FromArgb(151, 202, 145));
        }

        /// <summary>
        /// Draws four petals above, right of, below and left of (x, y), then a centre disc on top,
        /// all semi-transparent. For (548, 42), the top petal spans y 25 to 38, ending where the
        /// centre disc spanning 38 to 47 begins.
        /// </summary>
        private static void DrawFlower(Graphics graphics, int x, int y, Color color)
        {
            using (SolidBrush flower = new SolidBrush(Color.FromArgb(78, color)))
            using (SolidBrush center = new SolidBrush(Color.FromArgb(120, 247, 190, 70)))
            {
                graphics.FillEllipse(flower, x - 4, y - 17, 9, 13);
                graphics.FillEllipse(flower, x + 4, y - 5, 13, 9);
                graphics.FillEllipse(flower, x - 4, y + 4, 9, 13);
                graphics.FillEllipse(flower, x - 16, y - 5, 13, 9);
                graphics.FillEllipse(center, x - 4, y - 4, 9, 9);
            }
        }

        /// <summary>
        /// The title and the detail line are joined with a newline so the button shows two lines.
        /// The left edge at 32 and width of 526 match the status and footer labels, so all edges
        /// align.
        /// </summary>
        private static Button CreateActionButton(string title, string detail, int top, Color color)
        {
            GardenButton button = new GardenButton();
            button.Text = title + Environment.NewLine + detail;
            button.SetBounds(32, top, 526, 78);
            button.BackColor = color;
            button.ForeColor = Color.FromArgb(48, 54, 51);
            button.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// The install runs synchronously on the UI thread. Refresh forces the disabled buttons and
        /// progress text to paint before the work blocks the message loop. Success ends in Close.
        /// Any exception is logged and shown, and the buttons are re-enabled so the user can retry.
        /// The finally block clears the wait cursor on every path, including the early return.
        /// </summary>
        private void InstallSelected(int role)
        {
            operatorButton.Enabled = false;
            customerButton.Enabled = false;
            autoConnectButton.Enabled = false;
            UseWaitCursor = true;
            statusLabel.Text = "프로그램을 안전하게 설치하고 있습니다...";
            statusLabel.ForeColor = Color.FromArgb(82, 91, 178);
            Refresh();
            try
            {
                if (role == 1)
                {
                    InstallOperator();
                    ShowCompletedStatus("상담원 프로그램 설치가 완료되었습니다.");
                    ShowSuccess("상담원 프로그램 v0.8.34 업데이트가 완료되었습니다.\r\n\r\n원격 고객 PC와 같은 공유기에 연결된 PC·장비 IP를 세로 목록으로 확인할 수 있습니다.\r\n\r\n기존 6자리 접속번호와 상담원별 통계는 그대로 유지됩니다.");
                }
                else if (role == 2)
                {
                    // From an unelevated process, the elevated child writes the protected files.
                    // This process, still running as the ordinary user, then writes the per-user
                    // protocol, shortcuts and uninstall entry and starts the program. An empty
                    // resume code and false start it with no arguments.
                    if (!MachineServiceInstaller.IsAdministrator())
                    {
                        int before = Program.RelaunchElevatedAndWait("--elevated-install-role customer");
                        Program.EnsureElevatedInstallSucceeded(before, "고객 PC 프로그램");
                        FinalizeCustomerInstallForCurrentUser(string.Empty, false);
                    }
                    else
                    {
                        // When SETUP itself runs elevated, only the machine-wide files are
                        // written. The per-user steps and the program launch are skipped, and the
                        // user is told to reopen it unelevated and press the customer button
                        // again.
                        InstallCustomerFilesOnly();
                        statusLabel.Text = "고객 PC 보호 파일 설치가 완료되었습니다.";
                        statusLabel.ForeColor = Color.FromArgb(82, 91, 178);
                        MessageBox.Show(
                            "보호 파일만 Program Files에 설치했습니다.\r\n\r\n이 SETUP을 닫고 관리자 권한 실행이 아닌 일반 실행으로 다시 연 뒤 '고객 PC 프로그램 업데이트'를 눌러 바로가기와 사용자 설정을 완료해 주세요.\r\n\r\n고객 프로그램은 높은 권한으로 자동 실행하지 않았습니다.",
                            "TALDENEX 사용자 설정 필요",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        // Close and return happen inside the try block, so the finally block still
                        // resets the wait cursor.
                        Close();
                        return;
                    }

                    ShowCompletedStatus("고객 PC 프로그램 설치가 완료되었습니다.");
                    ShowSuccess("고객 PC 프로그램 v0.5.10.62 업데이트가 완료되었습니다.\r\n\r\nProgram Files에 보호 설치되어 일반 데스크톱의 관리자 권한 POS도 제어할 수 있습니다. 기존 6자리 접속번호는 그대로 사용하며 Windows UAC 보안 화면 자체는 지원하지 않습니다.");
                }
                else
                {
                    // Unlike the customer role, there is no per-user follow-up after the elevated
                    // relaunch. When already elevated, the install runs in this process with
                    // caller PID 0.
                    if (!MachineServiceInstaller.IsAdministrator())
                    {
                        int before = Program.RelaunchElevatedAndWait("--elevated-install-role autoconnect");
                        Program.EnsureElevatedInstallSucceeded(before, "자동연결 서비스");
                    }
                    else
                    {
                        InstallAutoConnect(false, 0);
                    }
                    ShowCompletedStatus("자동연결 프로그램 설치가 완료되었습니다.");
                    ShowSuccess("자동연결 프로그램 v0.5.10.62 및 Windows 서비스 설치가 완료되었습니다.\r\n\r\n연결 상태 창은 처음 한 번 표시된 뒤 자동으로 트레이에 숨겨지며 원격 연결은 계속 유지됩니다. 관리자 권한으로 실행되는 POS 프로그램도 제어할 수 있도록 서비스형 화면 제어 채널을 적용했습니다. Windows UAC 보안 화면 자체는 지원하지 않습니다.");
                }
                Close();
            }
            catch (Exception error)
            {
                // The log key carries the role number, for example "interactive-role-2" for a
                // failed customer install.
                Program.WriteUpdateLog("interactive-role-" + role, error);
                statusLabel.Text = "설치가 완료되지 않았습니다.";
                statusLabel.ForeColor = Color.FromArgb(181, 65, 92);
                MessageBox.Show(error.Message, "MELVENO 원격 설치 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                operatorButton.Enabled = true;
                customerButton.Enabled = true;
                autoConnectButton.Enabled = true;
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Repaints the green completion text before the modal success box blocks the thread.
        /// </summary>
        private void ShowCompletedStatus(string message)
        {
            statusLabel.Text = message;
            statusLabel.ForeColor = Color.FromArgb(48, 132, 96);
            Refresh();
        }

        /// <summary>
        /// This is a per-user install under LocalApplicationData, so it needs no elevation. The
        /// running copy is stopped first so the executable can be replaced, and a copy that refuses
        /// to close aborts before any file is written. The protocol, shortcuts and uninstall entry
        /// all point at the final path, and both old shortcut names are removed before the current
        /// one is recreated.
        /// </summary>
        internal static void InstallOperator()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TaldeNex", "Operator");
            Directory.CreateDirectory(root);
            StopProcesses(new string[] { "TaldeNex.Operator" });
            string executable = Path.Combine(root, "TaldeNex.Operator.exe");
            WriteSignedResource("TALDENEX.Payload.Operator.Exe", executable);
            WriteResource("TALDENEX.Payload.Operator.Config", executable + ".config");
            RegisterOperatorProtocol(executable);
            DeleteShortcuts("TALDENEX 상담원.lnk", "TALDENEX 원격지원.lnk");
            CreateShortcuts("TALDENEX 상담원.lnk", executable, "MELVENO 원격지원 상담원 프로그램");
            RegisterProduct("TaldeNexOperator", "MELVENO 원격지원 상담원", OperatorVersion, root);
            StartInstalledProgram(executable);
        }

        /// <summary>
        /// Requires administrator rights and a rooted Program Files path, and throws otherwise.
        /// Files go into a folder named for the version. MachineServiceInstaller applies its ACL
        /// step both before and after the payload is written. The publisher check runs on the
        /// committed executable.
        /// </summary>
        internal static void InstallCustomerFilesOnly()
        {
            if (!MachineServiceInstaller.IsAdministrator())
            {
                throw new InvalidOperationException("고객 PC 프로그램의 보호 설치에는 Windows 관리자 승인이 필요합니다.");
            }
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrWhiteSpace(programFiles) || !Path.IsPathRooted(programFiles))
            {
                throw new InvalidOperationException("Program Files 폴더를 찾지 못했습니다.");
            }
            string machineRoot = Path.Combine(programFiles, "MELVENO", "TaldeNex", "Customer", "0.5.10.62");
            Directory.CreateDirectory(machineRoot);
            MachineServiceInstaller.EnsureProtectedProgramFilesAcl(machineRoot, programFiles);

            // Only processes whose image lies under the parent Customer folder are stopped. That
            // covers every versioned subfolder and leaves same-named programs elsewhere running.
            StopProcessesAtPath(
                new string[] { "MELVENO-Remote", "TaldeNex-Customer", "TaldeNex.CustomerAgent" },
                Path.Combine(programFiles, "MELVENO", "TaldeNex", "Customer"));
            string executable = Path.Combine(machineRoot, "MELVENO-Remote.exe");
            WriteSignedResource("TALDENEX.Payload.Customer.Exe", executable);
            WriteResource("TALDENEX.Payload.Customer.Config", executable + ".config");
            WriteResource("TALDENEX.Payload.Customer.ServerUrl", Path.Combine(machineRoot, "server-url.txt"));
            MachineServiceInstaller.EnsureProtectedProgramFilesAcl(machineRoot, programFiles);
            MachineServiceInstaller.VerifyInstalledPayloadPublisher(executable);
        }

        /// <summary>
        /// Runs as the current user. It throws if the elevated step left no executable and
        /// re-checks the publisher before writing any HKCU entries. The old shortcut names are
        /// deleted before the current one is created, so only one shortcut remains per folder.
        /// </summary>
        internal static void FinalizeCustomerInstallForCurrentUser(string resumeCode, bool resumeSession)
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string machineRoot = Path.Combine(programFiles, "MELVENO", "TaldeNex", "Customer", "0.5.10.62");
            string executable = Path.Combine(machineRoot, "MELVENO-Remote.exe");
            if (!File.Exists(executable))
            {
                throw new InvalidOperationException("Program Files에 설치된 고객 원격지원 프로그램을 찾지 못했습니다.");
            }
            MachineServiceInstaller.VerifyInstalledPayloadPublisher(executable);
            RegisterCustomerProtocol(executable);
            DeleteShortcuts("MELVENO 원격.lnk", "MELVENO 원격 접속.lnk", "TALDENEX 고객용 원격.lnk");
            CreateShortcuts("MELVENO 원격.lnk", executable, "MELVENO 고객 원격지원 프로그램");
            RegisterProduct("TaldeNexCustomer", "MELVENO 고객 원격지원", "0.5.10.62", machineRoot);
            // A resumed session wins over a code. Otherwise an empty code means no arguments. For
            // a code, quotes are removed and trailing backslashes trimmed so the code cannot break
            // out of, or escape, the closing quote. For example, 12"34\ becomes --code "1234".
            string arguments = resumeSession ? "--resume-reboot" :
                string.IsNullOrEmpty(resumeCode) ? string.Empty :
                "--code \"" + resumeCode.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
            StartInstalledProgram(executable, arguments);
        }

        /// <summary>
        /// Both shorter overloads forward defaults: caller PID 0 and an empty handover file.
        /// </summary>
        internal static void InstallAutoConnect(bool background)
        {
            InstallAutoConnect(background, 0);
        }

        internal static void InstallAutoConnect(bool background, int callerPid)
        {
            InstallAutoConnect(background, callerPid, string.Empty);
        }

        internal static void InstallAutoConnect(bool background, int callerPid, string handoverReadyFile)
        {
            // Service install or upgrade is delegated first. The root is the per-user parent of
            // the Operator and Customer folders, and the orphan check uses it to find installed
            // role executables.
            MachineServiceInstaller.InstallOrUpgrade(callerPid, handoverReadyFile);
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TaldeNex");
            CleanupAutoConnectShortcuts();
            CleanupOrphanedRoleShortcuts(root);
        }

        /// <summary>
        /// Each matching process is asked to close its main window. A process with no window to
        /// close, or one still running after 5 seconds, throws and aborts the install. The short
        /// sleep after the loop gives exited processes a moment before the caller overwrites their
        /// files.
        /// </summary>
        private static void StopProcesses(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Process[] processes = Process.GetProcessesByName(names[i]);
                for (int j = 0; j < processes.Length; j++)
                {
                    try
                    {
                        Process process = processes[j];
                        if (process.HasExited) continue;
                        if (!process.CloseMainWindow())
                        {
                            throw new InvalidOperationException(
                                "실행 중인 원격지원 프로그램을 먼저 정상 종료한 뒤 다시 설치해 주세요.");
                        }
                        if (!process.WaitForExit(5000))
                        {
                            throw new InvalidOperationException(
                                "연결 중인 원격지원이 있습니다. 원격지원을 먼저 종료하고 프로그램을 닫은 뒤 다시 설치해 주세요.");
                        }
                    }
                    finally
                    {
                        processes[j].Dispose();
                    }
                }
            }
            System.Threading.Thread.Sleep(350);
        }

        private static void StopProcessesAtPath(string[] names, string expectedDirectory)
        {
            // Trimming separators and then appending exactly one keeps the prefix test from
            // matching a sibling folder. For example, the prefix "C:\X\Customer\" does not match
            // "C:\X\CustomerOld\a.exe".
            string expected = Path.GetFullPath(expectedDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            for (int i = 0; i < names.Length; i++)
            {
                Process[] processes = Process.GetProcessesByName(names[i]);
                for (int j = 0; j < processes.Length; j++)
                {
                    try
                    {
                        Process process = processes[j];
                        if (process.HasExited) continue;
                        string path = process.MainModule == null ? string.Empty : process.MainModule.FileName;
                        if (string.IsNullOrWhiteSpace(path) ||
                            !Path.GetFullPath(path).StartsWith(expected, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A process under the path counts as stopped only if it accepts the close
                        // request and exits within 5 seconds; otherwise the install aborts.
                        if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                        {
                            throw new InvalidOperationException(
                                "실행 중인 고객 원격지원 프로그램을 먼저 정상 종료한 뒤 다시 설치해 주세요.");
                        }
                    }
                    finally
                    {
                        processes[j].Dispose();
                    }
                }
            }
            System.Threading.Thread.Sleep(350);
        }

        /// <summary>
        /// A missing resource throws with its name. Data is written to a ".new" sibling and flushed
        /// through to disk with Flush(true) before CommitFile moves it into place, so the
        /// destination never holds a half-written copy.
        /// </summary>
        internal static void WriteResource(string resourceName, string destination)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream source = assembly.GetManifestResourceStream(resourceName))
            {
                if (source == null)
                {
                    throw new InvalidOperationException(
                        "설치파일 내부 구성요소를 찾지 못했습니다: " + resourceName);
                }
                string parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                string temporary = destination + ".new";
                using (FileStream output = new FileStream(
                    temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(output);
                    output.Flush(true);
                }
                CommitFile(temporary, destination);
            }
        }

        /// <summary>
        /// Uses a ".signed-new" temporary file, so the signature check runs before the destination
        /// is touched. If the check or the commit fails, the temporary file is deleted and the
        /// original exception is rethrown, leaving any existing destination file in place.
        /// </summary>
        internal static void WriteSignedResource(string resourceName, string destination)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream source = assembly.GetManifestResourceStream(resourceName))
            {
                if (source == null)
                {
                    throw new InvalidOperationException(
                        "설치파일 내부 구성요소를 찾지 못했습니다: " + resourceName);
                }
                string parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                string temporary = destination + ".signed-new";
                using (FileStream output = new FileStream(
                    temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(output);
                    output.Flush(true);
                }
                try
                {
                    EnsureSigned(temporary);
                    CommitFile(temporary, destination);
                }
                catch
                {
                    try { if (File.Exists(temporary)) File.Delete(temporary); }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// A new destination is a plain move. An existing one is swapped with File.Replace after
        /// any stale ".previous" backup is removed. If the replace fails, the temporary file is
        /// deleted and the error rethrown. After success, the backup is removed on a best-effort
        /// basis.
        /// </summary>
        private static void CommitFile(string source, string destination)
        {
            if (!File.Exists(destination))
            {
                File.Move(source, destination);
                return;
            }

            string backup = destination + ".previous";
            try
            {
                if (File.Exists(backup)) File.Delete(backup);
                File.Replace(source, destination, backup, true);
            }
            catch
            {
                try { if (File.Exists(source)) File.Delete(source); }
                catch { }
                throw;
            }
            try { if (File.Exists(backup)) File.Delete(backup); }
            catch { }
        }

        /// <summary>
        /// Two checks must both pass: WinVerifyTrust must accept the file, and the embedded
        /// certificate must have a non-blank subject. Any failure, including CreateFromSignedFile
        /// throwing on an unsigned file, deletes the file and raises one generic error.
        /// </summary>
        internal static void EnsureSigned(string executable)
        {
            try
            {
                if (!AuthenticodeTrusted(executable)) throw new InvalidOperationException();
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(executable);
                if (certificate == null || string.IsNullOrWhiteSpace(certificate.Subject))
                {
                    throw new InvalidOperationException();
                }
            }
            catch
            {
                try { File.Delete(executable); } catch { }
                throw new InvalidOperationException(
                    "서명되지 않은 프로그램이 감지되어 설치를 중단했습니다.");
            }
        }

        internal static bool AuthenticodeTrustedFile(string executable)
        {
            return AuthenticodeTrusted(executable);
        }

        /// <summary>
        /// Builds the native file-info and trust-data structures in unmanaged memory, with the path
        /// as a UTF-16 string, then calls WinVerifyTrust. A result of 0 means trusted. Any managed
        /// exception yields false, and all three buffers are freed in the finally block.
        /// </summary>
        private static bool AuthenticodeTrusted(string executable)
        {
            IntPtr pathPointer = IntPtr.Zero;
            IntPtr filePointer = IntPtr.Zero;
            IntPtr dataPointer = IntPtr.Zero;
            try
            {
                pathPointer = Marshal.StringToCoTaskMemUni(executable);
                WinTrustFileInfo fileInfo = new WinTrustFileInfo();
                fileInfo.StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
                fileInfo.FilePath = pathPointer;
                filePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                // False is passed because the buffer is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(fileInfo, filePointer, false);

                WinTrustData trustData = new WinTrustData();
                trustData.StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
                trustData.UiChoice = 2; // WTD_UI_NONE
                trustData.RevocationChecks = 1; // WTD_REVOKE_WHOLECHAIN
                trustData.UnionChoice = 1; // WTD_CHOICE_FILE
                trustData.FileInfo = filePointer;
                trustData.ProviderFlags = 0x00000080; // WTD_REVOCATION_CHECK_CHAIN
                dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(trustData, dataPointer, false);

                // This GUID selects the generic Authenticode verification action of
                // WinVerifyTrust.
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, ref action, dataPointer) == 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (dataPointer != IntPtr.Zero) Marshal.FreeHGlobal(dataPointer);
                if (filePointer != IntPtr.Zero) Marshal.FreeHGlobal(filePointer);
                if (pathPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPointer);
            }
        }

        /// <summary>
        /// A zero window handle is passed, and UiChoice is set to no UI, so verification never
        /// shows a dialog.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(
            IntPtr window,
            ref Guid action,
            IntPtr trustData);

        /// <summary>
        /// Registers a per-user URL scheme. The empty "URL Protocol" value marks the key as a
        /// protocol handler, and the command quotes the executable and passes the whole URL as %1.
        /// Running the installer again overwrites the path.
        /// </summary>
        private static void RegisterOperatorProtocol(string executable)
        {
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey("Software\\Classes\\taldenex-operator"))
            {
                root.SetValue(null, "URL:MELVENO 상담원 원격연결");
                root.SetValue("URL Protocol", string.Empty);
                using (RegistryKey command = root.CreateSubKey("shell\\open\\command"))
                {
                    command.SetValue(null, "\"" + executable + "\" \"%1\"");
                }
            }
        }

        /// <summary>
        /// A separate scheme name from the operator's lets both handlers coexist for one user.
        /// </summary>
        private static void RegisterCustomerProtocol(string executable)
        {
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey("Software\\Classes\\taldenex"))
            {
                root.SetValue(null, "URL:MELVENO 원격지원");
                root.SetValue("URL Protocol", string.Empty);
                using (RegistryKey command = root.CreateSubKey("shell\\open\\command"))
                {
                    command.SetValue(null, "\"" + executable + "\" \"%1\"");
                }
            }
        }

        /// <summary>
        /// Removes older auto-start entries on a best-effort basis: scheduled tasks deleted with
        /// schtasks /F, waiting up to 3 seconds each; Run values with the same names; an old
        /// uninstall key; and startup-folder command files. Each failure is swallowed, so a missing
        /// item does not stop the later steps.
        /// </summary>
        internal static void CleanupLegacyAutoStart()
        {
            string[] taskNames = new string[] {
                "TaldeNex POS Agent", "TALDENEX POS Agent",
                "TaldeNex AutoConnect", "MELVENO 원격 자동연결"
            };
            for (int i = 0; i < taskNames.Length; i++)
            {
                try
                {
                    using (Process process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "schtasks.exe",
                        Arguments = "/Delete /TN \"" + taskNames[i] + "\" /F",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    })) { if (process != null) process.WaitForExit(3000); }
                }
                catch { }
            }
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                for (int i = 0; i < taskNames.Length; i++)
                {
                    try { run.DeleteValue(taskNames[i], false); } catch { }
                }
            }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TaldeNexAutoConnect", false);
            }
            catch { }
            try
            {
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string[] cmdNames = new string[] {
                    "MELVENO-Remote-AutoConnect.cmd", "TaldeNex-POS-Agent.cmd",
                    "TALDENEX-AutoConnect.cmd"
                };
                for (int i = 0; i < cmdNames.Length; i++)
                {
                    string path = Path.Combine(startup, cmdNames[i]);
                    if (File.Exists(path)) File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes under the HKCU uninstall key. Values are overwritten on each install, so
        /// DisplayVersion and InstallLocation follow the most recent one.
        /// </summary>
        private static void RegisterProduct(
            string keyName,
            string displayName,
            string version,
            string location)
        {
            using (RegistryKey product = Registry.CurrentUser.CreateSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + keyName))
            {
                product.SetValue("DisplayName", displayName);
                product.SetValue("DisplayVersion", version);
                product.SetValue("Publisher", "MELVENO");
                product.SetValue("InstallLocation", location);
            }
        }

        /// <summary>
        /// Creates the same shortcut on the user's desktop and in the Start Menu programs folder
        /// through late-bound WScript.Shell COM calls. If the ProgID is absent, it returns
        /// silently, and every error is swallowed, so a shortcut failure never fails an install.
        /// The icon is index 0 of the executable.
        /// </summary>
        private static void CreateShortcuts(string name, string executable, string description)
        {
            string[] folders = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };
            object shell = null;
            try
            {
                Type type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null) return;
                shell = Activator.CreateInstance(type);
                for (int i = 0; i < folders.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(folders[i])) continue;
                    string shortcut = Path.Combine(folders[i], name);
                    object link = type.InvokeMember("CreateShortcut",
                        BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                    Type linkType = link.GetType();
                    linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { executable });
                    linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(executable) });
                    linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { executable + ",0" });
                    linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
                    linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                    // Each link COM object is released inside the loop; the shell object is
                    // released once in the finally block.
                    if (Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                }
            }
            catch { }
            finally
            {
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        private static void CleanupAutoConnectShortcuts()
        {
            DeleteShortcuts(new string[] {
                "MELVENO 원격 자동연결.lnk",
                "MELVENO 원격 자동 연결.lnk",
                "TALDENEX 자동연결.lnk",
                "TALDENEX AutoConnect.lnk",
                "TALDENEX POS 자동연결.lnk"
            });
        }

        /// <summary>
        /// Customer shortcuts are removed only when neither the per-user nor the Program Files
        /// customer executable exists. Operator shortcuts are removed when the per-user operator
        /// executable is missing.
        /// </summary>
        private static void CleanupOrphanedRoleShortcuts(string root)
        {
            string customerExecutable = Path.Combine(root, "Customer", "MELVENO-Remote.exe");
            string machineCustomerExecutable = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "MELVENO", "TaldeNex", "Customer", "0.5.10.62", "MELVENO-Remote.exe");
            if (!File.Exists(customerExecutable) && !File.Exists(machineCustomerExecutable))
            {
                DeleteShortcuts(new string[] {
                    "MELVENO 원격.lnk",
                    "MELVENO 원격 접속.lnk",
                    "TALDENEX 고객용 원격.lnk"
                });
            }
            string operatorExecutable = Path.Combine(root, "Operator", "TaldeNex.Operator.exe");
            if (!File.Exists(operatorExecutable))
            {
                DeleteShortcuts(new string[] {
                    "TALDENEX 상담원.lnk",
                    "TALDENEX 원격지원.lnk"
                });
            }
        }

        /// <summary>
        /// One try block wraps both loops, so the first failed delete silently skips the remaining
        /// names and folders.
        /// </summary>
        private static void DeleteShortcuts(params string[] names)
        {
            string[] folders = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };
            try
            {
                for (int i = 0; i < folders.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(folders[i])) continue;
                    for (int j = 0; j < names.Length; j++)
                    {
                        string path = Path.Combine(folders[i], names[j]);
                        if (File.Exists(path)) File.Delete(path);
                    }
                }
            }
            catch { }
        }

        private static void StartInstalledProgram(string executable)
        {
            StartInstalledProgram(executable, string.Empty);
        }

        /// <summary>
        /// UseShellExecute starts the program through the shell, and null arguments become an empty
        /// string. Exceptions are not caught here, so a launch failure reaches InstallSelected as
        /// an install error after the files are already in place.
        /// </summary>
        private static void StartInstalledProgram(string executable, string arguments)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments ?? string.Empty,
                WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Modal, so InstallSelected closes the form only after the user dismisses this box.
        /// </summary>
        private static void ShowSuccess(string message)
        {
            MessageBox.Show(
                message,
                "MELVENO 원격 SETUP",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Mirrors the native file-info layout. Only the size and path are set, and the file handle
        /// and known subject stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Field order must match the native trust-data structure because it is marshalled
        /// sequentially. StateAction stays 0, so no verification state is kept and none needs
        /// closing after the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
        }
    }
}
