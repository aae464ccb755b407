namespace McAfeeVS.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;

    using BasicVirusCheckAPI;

    using Microsoft.Win32;

    using Xunit;

    /// <summary>
    /// The plug-in's jobs and the rules they rest on, through <see cref="McAfeeVirusScanner"/> as the host
    /// loads it, on a temporary drive of the engine stand-in. The settings are process-wide, so the tests
    /// stay in this one class and run one at a time.
    /// </summary>
    public class McAfeeVirusScannerTests : IDisposable
    {
        private const string Title = "Basic virus check";
        private const string Signature = "TEST-SIGNATURE";
        private const string VersionPath = @"SOFTWARE\McAfee\MSC\AppInfo\Substitute";

        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string appDir;

        /// <summary>
        /// Points Mono's registry at a temporary folder before its first use.
        /// </summary>
        static McAfeeVirusScannerTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        /// <summary>
        /// Lays an empty drive with its app folder, and clears the settings and the version key.
        /// </summary>
        public McAfeeVirusScannerTests()
        {
            this.appDir = Path.Combine(this.root, "Sony", "MSS");
            Directory.CreateDirectory(this.appDir);
            Environment.SetEnvironmentVariable("MSS_ROOT", this.root);
            Environment.SetEnvironmentVariable("INTERNET_CONNECTION_ALLOWED", null);
            Environment.SetEnvironmentVariable("WSC_ANTIVIRUS_HEALTH", null);
            Registry.LocalMachine.DeleteSubKeyTree(VersionPath, false);
        }

        /// <summary>
        /// Removes the drive.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        /// <summary>
        /// Support check: builds of 11.0 or more and an app folder are supported.
        /// </summary>
        [Fact]
        public void SupportCheckAcceptsBuild11WithAppFolder()
        {
            this.SetVersion("11.0", "11.2");
            IVirusCheckMechanism scanner = new McAfeeVirusScanner();
            Assert.True(scanner.IsVirusScannerSupported());
        }

        /// <summary>
        /// Support check: a build below 11.0, or no app folder, is unsupported.
        /// </summary>
        [Fact]
        public void SupportCheckRefusesOldBuildOrMissingAppFolder()
        {
            IVirusCheckMechanism scanner = new McAfeeVirusScanner();
            this.SetVersion("12.1", "10.5");
            Assert.False(scanner.IsVirusScannerSupported());
            this.SetVersion("11.0", "11.0");
            Directory.Delete(this.appDir, true);
            Assert.False(scanner.IsVirusScannerSupported());
        }

        /// <summary>
        /// Basic virus check: threats on an expired subscription give message 17 on the tile.
        /// </summary>
        [Fact]
        public void CheckReportsThreatsOnExpiredSubscription()
        {
            IVirusCheckMechanism scanner = this.Drive(1 | 32, true, true);
            scanner.SetUICultureName("en-US");
            BasicVirusCheckResult result = scanner.BasicVirusCheckForOneClickCare();
            Assert.Equal(1, result.ResultCode);
            Assert.Equal(Title, result.TestName);
            Assert.Equal("McAfee found threats, and its subscription has expired or was deactivated.", result.TestDescription);
            Assert.Equal("AntimalwareFixIssue", result.TestCommand);
            Assert.Equal("Launch_mss", result.TestArg);
        }

        /// <summary>
        /// Basic virus check: each outcome of the scan and the status gives its own tile.
        /// </summary>
        /// <param name="status">the status mask</param>
        /// <param name="signatures">whether the signatures are there to update from</param>
        /// <param name="infected">whether a file holds a signature</param>
        /// <param name="connection">the setting INTERNET_CONNECTION_ALLOWED</param>
        /// <param name="health">the setting WSC_ANTIVIRUS_HEALTH</param>
        /// <param name="description">the tile's text</param>
        /// <param name="command">the tile's command</param>
        /// <param name="arg">the command's argument</param>
        [Theory]
        [InlineData(1, true, false, "0", null, "McAfee could not check for viruses because the internet connection is not allowed.", "AntimalwareFixIssue", "ND&T")]
        [InlineData(1 | 32, false, true, null, null, "", "HideAntimalware", "")]
        [InlineData(1 | 64, true, false, null, null, "McAfee found no threats, but its subscription is past its grace period.", "AntimalwareFixIssue", "Launch_mss")]
        [InlineData(1 | 64, true, true, null, null, "McAfee found threats, and its subscription is past its grace period.", "AntimalwareFixIssue", "Launch_mss")]
        [InlineData(1 | 128, true, false, null, null, "McAfee found no threats, but its subscription has expired or was deactivated.", "AntimalwareFixIssue", "Launch_mss")]
        [InlineData(1 | 4, true, false, null, null, "McAfee protection is turned off.", "AntimalwareFixIssue", "Launch_mss")]
        [InlineData(1, true, true, null, null, "", "HideAntimalware", "")]
        [InlineData(0, true, true, null, "0", "", "HideAntimalware", "")]
        [InlineData(0, true, false, null, null, "No antivirus program protects this PC.", "AntimalwareFixIssue", "Launch_mss")]
        [InlineData(0, true, true, null, "1", "Threats were found, and no antivirus program protects this PC.", "AntimalwareFixIssue", "Launch_mss")]
        public void CheckPicksTheTileForEachOutcome(int status, bool signatures, bool infected, string connection, string health, string description, string command, string arg)
        {
            Environment.SetEnvironmentVariable("INTERNET_CONNECTION_ALLOWED", connection);
            Environment.SetEnvironmentVariable("WSC_ANTIVIRUS_HEALTH", health);
            BasicVirusCheckResult result = this.Drive(status, signatures, infected).BasicVirusCheckForOneClickCare();
            Assert.Equal(Title, result.TestName);
            Assert.Equal(description, result.TestDescription);
            Assert.Equal(command, result.TestCommand);
            Assert.Equal(arg, result.TestArg);
        }

        /// <summary>
        /// Basic virus check: a scan that fails on a file it can't read ends the check with the hidden tile.
        /// </summary>
        [Fact]
        public void CheckEndsWhenTheScanFails()
        {
            IVirusCheckMechanism scanner = this.Drive(1 | 64, true, false);
            Process.Start("ln", "-s missing " + Path.Combine(this.root, "link.txt")).WaitForExit();
            BasicVirusCheckResult result = null;
            Thread check = new Thread(() => result = scanner.BasicVirusCheckForOneClickCare());
            check.IsBackground = true;
            check.Start();
            Assert.True(check.Join(TimeSpan.FromSeconds(10)));
            Assert.Equal("HideAntimalware", result.TestCommand);
        }

        /// <summary>
        /// Cancel: the scan stops before the infected file, and the check still returns its tile.
        /// </summary>
        [Fact]
        public void CancelStopsARunningCheck()
        {
            IVirusCheckMechanism scanner = this.Drive(1 | 64, true, false);
            string pipe = Path.Combine(this.root, "pipe");
            Process.Start("mkfifo", pipe).WaitForExit();

            // The scan reads the top folder's files before the subfolders', so the pipe holds it before this file.
            Directory.CreateDirectory(Path.Combine(this.root, "later"));
            File.WriteAllText(Path.Combine(this.root, "later", "infected.txt"), Signature);
            BasicVirusCheckResult result = null;
            Thread check = new Thread(() => result = scanner.BasicVirusCheckForOneClickCare());
            check.Start();

            // The pipe opens for writing (O_WRONLY | O_NONBLOCK) once the scan reads it, and the scan waits on it
            // until it is closed. It is opened past Mono's file sharing checks, which would refuse a writer.
            int writer;
            while ((writer = open(pipe, 1 | 2048)) < 0 && check.IsAlive)
            {
                Thread.Sleep(10);
            }

            Assert.Equal(0, scanner.CancelScan());
            close(writer);
            check.Join();
            Assert.Equal("McAfee found no threats, but its subscription is past its grace period.", result.TestDescription);
        }

        /// <summary>
        /// Fix: disabled protection is turned back on, so the next check no longer reports it.
        /// </summary>
        [Fact]
        public void FixTurnsProtectionBackOn()
        {
            IVirusCheckMechanism scanner = this.Drive(1 | 4, true, false);
            scanner.SetCurrentCultureName("en-US");
            Assert.Equal(0, scanner.FixCheckIssue("AntimalwareFixIssue"));
            BasicVirusCheckResult result = scanner.BasicVirusCheckForOneClickCare();
            Assert.Equal(string.Empty, result.TestDescription);
            Assert.Equal("HideAntimalware", result.TestCommand);
        }

        /// <summary>
        /// Fix: an unknown culture name fails the fix.
        /// </summary>
        [Fact]
        public void FixFailsOnUnknownCulture()
        {
            IVirusCheckMechanism scanner = this.Drive(1 | 4, true, false);
            scanner.SetCurrentCultureName("no-such-culture");
            Assert.Equal(-1, scanner.FixCheckIssue("AntimalwareFixIssue"));
        }

        /// <summary>
        /// Opens a file with the C library, past Mono's file sharing checks.
        /// </summary>
        /// <param name="path">path</param>
        /// <param name="flags">open flags</param>
        /// <returns>the file descriptor, or -1</returns>
        [DllImport("libc")]
        private static extern int open(string path, int flags);

        /// <summary>
        /// Closes a file descriptor.
        /// </summary>
        /// <param name="fd">file descriptor</param>
        /// <returns>0 when closed</returns>
        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// Writes the version key that the support check reads.
        /// </summary>
        /// <param name="buildLD">language dependent build</param>
        /// <param name="build">language independent build</param>
        private void SetVersion(string buildLD, string build)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VersionPath))
            {
                key.SetValue("buildLD", buildLD);
                key.SetValue("build", build);
            }
        }

        /// <summary>
        /// Writes the status and files to scan, and loads a supported scanner on them.
        /// </summary>
        /// <param name="status">the status mask</param>
        /// <param name="signatures">whether the signatures are there to update from</param>
        /// <param name="infected">whether a file holds a signature</param>
        /// <returns>the scanner</returns>
        private IVirusCheckMechanism Drive(int status, bool signatures, bool infected)
        {
            File.WriteAllText(Path.Combine(this.appDir, "status"), status.ToString());
            if (signatures)
            {
                File.WriteAllText(Path.Combine(this.appDir, "signatures"), Signature);
            }

            File.WriteAllText(Path.Combine(this.root, "clean.txt"), "nothing here");
            if (infected)
            {
                File.WriteAllText(Path.Combine(this.root, "infected.txt"), "payload " + Signature);
            }

            IVirusCheckMechanism scanner = new McAfeeVirusScanner();
            Assert.True(scanner.IsVirusScannerSupported());
            return scanner;
        }
    }
}
