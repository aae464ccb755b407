// Plain stand-in for the vendor's scan engine wrapper: a folder named by the setting MSS_ROOT stands for
// the local drive, the app folder below it holds the status mask ("status") and the signatures ("signatures").
namespace MssPlugin
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Receives the status of a running scan.
    /// </summary>
    /// <param name="status">a <see cref="ScanStatus"/> value</param>
    /// <returns>true to keep scanning</returns>
    public delegate bool ScanCallback(int status);

    /// <summary>
    /// The statuses a scan reports.
    /// </summary>
    public enum ScanStatus
    {
        SCAN_STATUS_COMPLETED,
        SCAN_STATUS_FAILED_TO_INITIALIZE,
        SCAN_STATUS_FAILED,
        SCAN_STATUS_FOUND_MALWARE,
        SCAN_STATUS_UPDATE_NOT_FAIL_OVER
    }

    /// <summary>
    /// The scan engine: status, fixes, signature update and scan of the drive.
    /// </summary>
    public class MssPlugin
    {
        /// <summary>
        /// The status bit for disabled protection.
        /// </summary>
        private const int DISABLED = 4;

        /// <summary>
        /// The status bits for an expired, out of grace or deactivated licence.
        /// </summary>
        private const int LICENCE = 32 | 64 | 128;

        private string appDir;
        private int locale;
        private string[] signatures = new string[0];
        private volatile bool scanning;
        private volatile bool aborted;
        private int infectedCount = -1;

        /// <summary>
        /// Sets the app folder: dir under MSS_ROOT, backslashes read as separators.
        /// </summary>
        /// <param name="dir">app folder</param>
        /// <returns>0 when it exists</returns>
        public int SetMssAppDir(string dir)
        {
            string root = Environment.GetEnvironmentVariable("MSS_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                return 1;
            }

            this.appDir = Path.Combine(root, dir.Replace('\\', Path.DirectorySeparatorChar));
            return Directory.Exists(this.appDir) ? 0 : 1;
        }

        /// <summary>
        /// Reads the status mask from the app folder's file status.
        /// </summary>
        /// <param name="mask">1 installed, 4 disabled, 32 expired, 64 out of grace, 128 deactivated</param>
        /// <returns>0 when read</returns>
        public int QuerySecurityStatus(out int mask)
        {
            mask = 0;
            string path = this.AppFile("status");
            if (path == null || !File.Exists(path))
            {
                return 1;
            }

            mask = int.Parse(File.ReadAllText(path).Trim());
            return 0;
        }

        /// <summary>
        /// Keeps the locale.
        /// </summary>
        /// <param name="lcid">locale id</param>
        /// <returns>0</returns>
        public int SetLocale(int lcid)
        {
            this.locale = lcid;
            return 0;
        }

        /// <summary>
        /// Turns protection back on where the mask has it off; licence bits stay.
        /// </summary>
        /// <param name="mask">the status mask</param>
        /// <returns>0 when no issue is left</returns>
        public int FixIssues(int mask)
        {
            int status;
            if ((mask & DISABLED) != 0 && this.QuerySecurityStatus(out status) == 0)
            {
                File.WriteAllText(this.AppFile("status"), (status & ~DISABLED).ToString());
                mask &= ~DISABLED;
            }

            return (mask & (DISABLED | LICENCE)) == 0 ? 0 : 1;
        }

        /// <summary>
        /// Loads the signatures, one a line, from the app folder's file signatures.
        /// </summary>
        /// <returns>0 when loaded</returns>
        public int Update()
        {
            string path = this.AppFile("signatures");
            if (path == null || !File.Exists(path))
            {
                return 1;
            }

            this.signatures = File.ReadAllLines(path).Where(line => line.Length > 0).ToArray();
            return 0;
        }

        /// <summary>
        /// Reads every file under MSS_ROOT outside the app folder on the calling thread and reports each
        /// infected one, then the end of the scan: failed when a file can't be read.
        /// </summary>
        /// <param name="callback">receives the statuses</param>
        /// <returns>0</returns>
        public int Scan(ScanCallback callback)
        {
            this.aborted = false;
            this.scanning = true;
            int infected = 0;
            ScanStatus end = ScanStatus.SCAN_STATUS_COMPLETED;
            try
            {
                string skip = this.appDir + Path.DirectorySeparatorChar;
                foreach (string file in Directory.EnumerateFiles(Environment.GetEnvironmentVariable("MSS_ROOT"), "*", SearchOption.AllDirectories))
                {
                    if (this.aborted)
                    {
                        break;
                    }

                    if (file.StartsWith(skip))
                    {
                        continue;
                    }

                    string content = File.ReadAllText(file);
                    if (this.signatures.Any(content.Contains))
                    {
                        infected++;
                        callback((int)ScanStatus.SCAN_STATUS_FOUND_MALWARE);
                    }
                }
            }
            catch (IOException)
            {
                end = ScanStatus.SCAN_STATUS_FAILED;
            }
            finally
            {
                this.scanning = false;
                this.infectedCount = infected;
            }

            callback((int)end);
            return 0;
        }

        /// <summary>
        /// Stops a running scan before its next file.
        /// </summary>
        /// <returns>0 when a scan was running</returns>
        public int AbortScan()
        {
            if (!this.scanning)
            {
                return 1;
            }

            this.aborted = true;
            return 0;
        }

        /// <summary>
        /// Gives the last scan's counts; with no heuristics, nothing is suspicious.
        /// </summary>
        /// <param name="infected">infected files</param>
        /// <param name="suspicious">suspicious files</param>
        /// <returns>0 after a scan</returns>
        public int GetThreatCount(out int infected, out int suspicious)
        {
            infected = Math.Max(this.infectedCount, 0);
            suspicious = 0;
            return this.infectedCount < 0 ? 1 : 0;
        }

        /// <summary>
        /// Gives the path of a file in the app folder.
        /// </summary>
        /// <param name="name">file name</param>
        /// <returns>the path, or null with no app folder</returns>
        private string AppFile(string name)
        {
            return this.appDir == null ? null : Path.Combine(this.appDir, name);
        }
    }
}
