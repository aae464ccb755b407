namespace McAfeeVS
{
    using System;
    using System.Security;
    using System.Threading;

    using Microsoft.Win32;

    using MssPlugin;

    using BasicVirusCheckAPI;
    using System.Globalization;
    using System.Runtime.InteropServices;

    /// <summary>
    /// MaAfee Anti-virus scanner
    /// </summary>
    public class McAfeeVirusScanner : IVirusCheckMechanism
    {
        #region

        /// <summary>
        /// McAfee version path 
        /// </summary>
        private const string MCAFEE_VERSION_PATH = @"SOFTWARE\McAfee\MSC\AppInfo\Substitute";

        /// <summary>
        /// buildLD key
        /// </summary>
        private const string MCAFEE_BUILDLD = "buildLD";

        /// <summary>
        /// build key
        /// </summary>
        private const string MCAFEE_BUILD = "build";

        /// <summary>
        /// The WSC_SECURITY_PROVIDER_ANTIVIRUS constant 
        /// </summary>
        private const int WSC_ANTIVIRUS = 4;

        /// <summary>
        /// The WSC_SECURITY_PROVIDER_HEALTH_GOOD constant 
        /// </summary>
        private const int WSC_GOOD = 0;

        /// <summary>
        ///  The DllImport of wscapi.dll 
        /// </summary>
        /// <param name="providers">int value for checking antivirus software</param>
        /// <param name="health">int value for checking antivirus status</param>
        /// <returns>int value whether the antivirus software is installed or not</returns>
        [DllImport("wscapi.dll", EntryPoint = "WscGetSecurityProviderHealth")]
        internal static extern int WscGetSecurityProviderHealth(int providers, ref int health);

        #endregion

        #region safe handles

        /// <summary>
        /// McAfee MSS plugin object
        /// </summary>
        private MssPlugin mss = new MssPlugin();

        /// <summary>
        /// Wait for scanComplete
        /// </summary>
        private EventWaitHandle scanComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

        #endregion

        private string uiCultureName = string.Empty;
        private string currentCultureName = string.Empty;
        private Logger logger = null;
        private bool scanResult;

        #region constructor

        /// <summary>
        /// McAfeeVirusScanner constructor
        /// </summary>
        public McAfeeVirusScanner()
        {
            this.logger = new Logger();
            this.logger.SetLogName("BasicVirusChecking");
        }

        #endregion

        /// <summary>
        /// Determines if virus scanner is supported
        /// Check for the Mcafee Antivirus assembly version. If the assembly version matches the required version
        /// perform the SetMssAppDir to verify whether the local Mcafee installation is supported or not
        /// </summary>
        /// <returns>true, if successful else false returned</returns>
        public bool IsVirusScannerSupported()
        {
            bool ret = false;
            try
            {
                if (McAfeeVersionCheck())
                {
                    // SetMssAppDir must return 0 for the engine to count as supported. A failed
                    // version check skips this call and returns false.
                    int result = this.mss.SetMssAppDir(Constants.MSS_DIR);
                    if (result == 0)
                    {
                        ret = true;
                    }

                    // The result code is logged whether or not it was 0, so a rejected directory
                    // can be traced.
                    this.logger.Log("SetMssAppDir function result code is: " + result.ToString(), Category.Info, Priority.Medium);
                }
            }
            catch (Exception e)
            {
                // Any exception here means the scanner is reported as unsupported.
                this.logger.Log("Exception in McAfee construct: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return ret;
        }

        /// <summary>
        /// Sets the cultureName to the uiCultureName
        /// </summary>
        /// <param name="cultureName">cultureName to set</param>
        public void SetUICultureName(string cultureName)
        {
            this.uiCultureName = cultureName;
        }

        /// <summary>
        /// Sets the cultureName to the currentCultureName
        /// </summary>
        /// <param name="cultureName">cultureName to set</param>
        public void SetCurrentCultureName(string cultureName)
        {
            this.currentCultureName = cultureName;
        }

        /// <summary>
        /// Perform basic virus check for OneClickCare
        /// </summary>
        /// <returns>BasicVirusCheckResult object</returns>
        public BasicVirusCheckResult BasicVirusCheckForOneClickCare()
        {
            BasicVirusCheckResult result = new BasicVirusCheckResult();
            // ResultCode is always 1. Only the four text fields change, depending on the scan
            // outcome.
            result.ResultCode = 1;
            result.TestName = string.Empty;
            result.TestDescription = string.Empty;
            result.TestCommand = string.Empty;
            result.TestArg = string.Empty;
            string testName = string.Empty;
            string testDescription = string.Empty;
            string testCommand = string.Empty;
            string testArg = string.Empty;
            // The scan runs before any licence or status check, because the message chosen below
            // depends on whether threats were found.
            ScanResult scanResult = this.PerformBasicVirusScan();
            switch (scanResult)
            {
                // A disallowed connection gets message 11. SetMessage pairs only that code with
                // the ND&T argument.
                case ScanResult.PLUGIN_API_FAIL:
                    {
                        this.SetMessage(11, ref testName, ref testDescription, ref testCommand, ref testArg);
                        break;
                    }

                // SCAN_COMPLETE also stands for a failed data update. It is only logged, so the
                // tile falls through to the hide command.
                case ScanResult.SCAN_COMPLETE:
                    {
                        this.logger.Log(this.GetLocalizeResource("05.01_AntivirusMessage_M12").ToString(), Category.Info, Priority.Heigh);
                        break;
                    }

                case ScanResult.SCAN_FAIL:
                    {
                        this.logger.Log(this.GetLocalizeResource("05.01_AntivirusMessage_M13").ToString(), Category.Info, Priority.Heigh);
                        break;
                    }

                default:
                    {
                        // Licence checks are ordered: expired or deactivated first, then out of
                        // grace, then disabled. The first match sets the message. Each check
                        // queries the status again.
                        if (this.IsInstalled())
                        {
                            if (this.IsExpired() || this.IsDeactivated())
                            {
                                // With an expired or deactivated licence, only PROTECTED and
                                // THREATS_FOUND produce a message. Any other result leaves
                                // testName empty.
                                if (scanResult == ScanResult.PROTECTED)
                                {
                                    this.SetMessage(18, ref testName, ref testDescription, ref testCommand, ref testArg);
                                }
                                else if (scanResult == ScanResult.THREATS_FOUND)
                                {
                                    this.SetMessage(17, ref testName, ref testDescription, ref testCommand, ref testArg);
                                }
                            }
                            else if (this.IsOutOfGrace())
                            {
                                if (scanResult == ScanResult.PROTECTED)
                                {
                                    this.SetMessage(14, ref testName, ref testDescription, ref testCommand, ref testArg);
                                }
                                else if (scanResult == ScanResult.THREATS_FOUND)
                                {
                                    this.SetMessage(7, ref testName, ref testDescription, ref testCommand, ref testArg);
                                }
                            }
                            else if (this.IsDisabled())
                            {
                                this.SetMessage(21, ref testName, ref testDescription, ref testCommand, ref testArg);
                            }
                        }
                        else
                        {
                            // When the engine is not installed, Windows Security Center health
                            // decides. A healthy antivirus from another product leaves the tile
                            // hidden.
                            if (!this.IsPCProtected())
                            {
                                if (scanResult == ScanResult.PROTECTED)
                                {
                                    this.SetMessage(15, ref testName, ref testDescription, ref testCommand, ref testArg);
                                }
                                else if (scanResult == ScanResult.THREATS_FOUND)
                                {
                                    this.SetMessage(16, ref testName, ref testDescription, ref testCommand, ref testArg);
                                }
                            }
                        }

                        break;
                    }
            }

            // An empty testName means no issue was found. The tile then gets its default title and
            // the hide command.
            if (string.IsNullOrEmpty(testName))
            {
                testName = this.GetLocalizeResource("05.01_Tiles_6_basicviruscheck").ToString();
                testCommand = Constants.HIDE_ANTIMALWARE;
            }

            result.TestName = testName;
            result.TestDescription = testDescription;
            result.TestCommand = testCommand;
            result.TestArg = testArg;
            return result;
        }

        /// <summary>
        /// cancel scanning
        /// </summary>
        /// <returns>return status code : 0  - the scan is aborted.</returns>
        public int CancelScan()
        {
            // 0 means the scan was aborted. -1 is used only when the call throws. Other engine
            // codes are passed through unchanged.
            int returnCode = 0;
            try
            {
                returnCode = this.mss.AbortScan();
                this.logger.Log("AbortScan function result code is: " + returnCode.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                returnCode = -1;
                this.logger.Log("Exception in McAfeeVirusScanner.CancelScan: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return returnCode;
        }

        /// <summary>
        /// fix check issues
        /// </summary>
        /// <param name="fixAction">fix action</param>
        /// <returns>return status code</returns>
        public int FixCheckIssue(string fixAction)
        {
            int returnCode = 0;
            try
            {
                // An empty or unknown culture name throws here, and the catch then returns -1.
                CultureInfo cultureInfo = new CultureInfo(this.currentCultureName);
                int retMask = 0;
                int result = this.mss.QuerySecurityStatus(out retMask);
                // The locale is set before FixIssues runs. Both the status query and SetLocale
                // must return 0 before any fix is attempted.
                int returnValue = this.mss.SetLocale(cultureInfo.LCID);

                if (result == 0 && returnValue == 0)
                {
                    // Fix the issues, if possible, too.
                    returnCode = this.mss.FixIssues(retMask);
                    this.logger.Log("FixIssues function result code is: " + returnCode.ToString(), Category.Info, Priority.Medium);
                }

                // These are logged even when the fix was skipped, so a non-zero query or locale
                // code shows up in the log.
                this.logger.Log("FixCheckIssue function QuerySecurityStatus retMask code is: " + retMask.ToString(), Category.Info, Priority.Medium);
                this.logger.Log("FixCheckIssue function QuerySecurityStatus return code is: " + result.ToString(), Category.Info, Priority.Medium);
                this.logger.Log("FixCheckIssue function SetLocale return code is: " + returnValue.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                returnCode = -1;
                this.logger.Log("Exception in McAfeeVirusScanner.FixCheckIssue: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return returnCode;
        }

        /// <summary>
        /// This method will check whether the current versions of McAfee are lower or higher
        /// than the required versions for the program to run successfully.
        /// With buildLD (Language Dependent) and build (Language Independent) values we are verifying
        /// whether antivirus software is installed and what is the version of the assembly
        /// </summary>
        /// <returns>true if the current version is compatible with the required version else false</returns>
        private bool McAfeeVersionCheck()
        {
            // The method starts from true. A missing registry key or empty values count as
            // compatible. Only a readable version below 11.0 fails.
            bool returnValue = true;
            string buildLD = string.Empty;
            string build = string.Empty;
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(MCAFEE_VERSION_PATH, false);
                if (key != null)
                {
                    // If either value is absent, ToString throws. The empty catch then returns
                    // true.
                    buildLD = key.GetValue(MCAFEE_BUILDLD).ToString();
                    build = key.GetValue(MCAFEE_BUILD).ToString();
                }

                if (!string.IsNullOrEmpty(buildLD) && !string.IsNullOrEmpty(build))
                {
                    Version buildLDVer = new Version(buildLD);
                    Version buildVer = new Version(build);
                    Version reqVer = new Version("11.0");

                    // Both builds must be at least 11.0. For example, buildLD 12.1 with build 10.5
                    // fails, while 11.0 with 11.0 passes.
                    if (!(buildLDVer >= reqVer && buildVer >= reqVer))
                    {
                        returnValue = false;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// The antivirus scan
        /// This function is wrapping with muted error handling
        /// </summary>
        /// <returns>Scan status result: THREATS_FOUND  - means a virus is detected; PROTECTED - means a virus is not found.</returns>
        private ScanResult PerformBasicVirusScan()
        {
            // Each stage runs only when the one before it succeeded: connection, then data update,
            // then scan, then threat count.
            ScanResult returnCode = ScanResult.SCAN_COMPLETE;
            try
            {
                InternetConnect iconnect = new InternetConnect();
                if (!iconnect.IsConnectionAllowed(false, false))
                {
                    returnCode = ScanResult.PLUGIN_API_FAIL;
                }
                else if (!this.UpdateDataFiles())
                {
                    // A failed data update is reported as SCAN_COMPLETE, not SCAN_FAIL. The caller
                    // only logs it.
                    returnCode = ScanResult.SCAN_COMPLETE;
                }
                else if (!this.StartVirusScan())
                {
                    returnCode = ScanResult.SCAN_FAIL;
                }
                else
                {
                    // Infected and suspicious counts are added together. Any total above zero
                    // counts as threats found, for example 0 infected plus 2 suspicious.
                    returnCode = this.ParseScanResults() > 0 ? ScanResult.THREATS_FOUND : ScanResult.PROTECTED;
                }
            }
            catch (Exception ex)
            {
                returnCode = ScanResult.SCAN_FAIL;
                this.logger.Log("Exception in PerformBasicVirusScan: " + ex.StackTrace + ex.Message, Category.Exception, Priority.Medium);
            }

            return returnCode;
        }

        #region private methods

        /// <summary>
        /// Initiate scanning
        /// </summary>
        /// <returns>scan status returned.</returns>
        private bool StartVirusScan()
        {
            // The flag is cleared before every scan so a result from an earlier scan is not
            // reused. Only the callback sets it to true.
            this.scanResult = false;
            try
            {
                // The handle is manual-reset, so it must be reset here or WaitOne would return at
                // once after an earlier scan.
                this.scanComplete.Reset();             
                
                // Create a callback.
                ScanCallback scanCallback = new ScanCallback(this.OnScanStatusCallback);
                // Scan the local drive.
                int ret = this.mss.Scan(scanCallback);

                // Wait for the scan to complete before continuing. A scan that did not start
                // reports no status to wait for.
                if (ret == 0)
                {
                    this.scanComplete.WaitOne();
                }

                this.logger.Log("Scan function result code is: " + ret.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.StartVirusScan: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            // The Scan return code does not affect the result. Only a completed status from the
            // callback makes this true.
            return this.scanResult;
        }

        /// <summary>
        /// Scan status call back function
        /// </summary>
        /// <param name="status">scan status</param>
        /// <returns>will return whether the scanning is successful or not</returns>
        private bool OnScanStatusCallback(int status)
        {
            // Only SCAN_STATUS_COMPLETED sets the success flag. Found-malware and other statuses
            // leave it unchanged.
            switch (status)
            {
                case (int)ScanStatus.SCAN_STATUS_COMPLETED:
                    this.scanResult = true;
                    break;
                case (int)ScanStatus.SCAN_STATUS_FAILED_TO_INITIALIZE:
                    break;
                case (int)ScanStatus.SCAN_STATUS_FAILED:
                    break;
                case (int)ScanStatus.SCAN_STATUS_FOUND_MALWARE:
                    break;
                case (int)ScanStatus.SCAN_STATUS_UPDATE_NOT_FAIL_OVER:
                default:
                    break;
            }

            // Every status, a failure too, releases StartVirusScan.
            this.scanComplete.Set();

            // This always returns true, so the engine is always told to keep scanning.
            return true;
        }

        /// <summary>
        /// Update virus data files
        /// </summary>
        /// <returns>will return whether the data files are updated or not, true = updated, false = not updated.</returns>
        private bool UpdateDataFiles()
        {
            // The starting value of -1 makes an exception count as a failed update.
            int result = -1;
            try
            {
                result = this.mss.Update();
            }
            catch (Exception e)
            {
                this.logger.Log("Exception while Update database: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            this.logger.Log("Update function result code is:  " + result.ToString(), Category.Info, Priority.Medium);
            // Only an Update result of 0 counts as success.
            if (result != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the number of suspicious files found.
        /// </summary>
        /// <returns>return the number of suspicious files found</returns>
        private int ParseScanResults()
        {
            int infectedCount = 0;
            int suspiciousCount = 0;

            try
            {
                int result = this.mss.GetThreatCount(out infectedCount, out suspiciousCount);
                this.logger.Log("GetThreatCount function result code is: " + result.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.ParseScanResults: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            // The counts start at 0, so a failed or throwing GetThreatCount gives a total of 0 and
            // is reported as protected.
            return infectedCount + suspiciousCount;
        }

        /// <summary>
        /// To check whether the virus software is installed
        /// </summary>
        /// <returns>true = installed.</returns>
        private bool IsInstalled()
        {
            bool retResult = false;
            try
            {
                int retMask;
                int result = this.mss.QuerySecurityStatus(out retMask);
                // Bit 1 of the status mask means installed. A non-zero query result always gives
                // false.
                if (result == 0 && (retMask & 1) == 1)
                {
                    retResult = true;
                }

                this.logger.Log("QuertSecurityStatus function result code is: " + result.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.IsInstalled: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return retResult;
        }

        /// <summary>
        /// To check whether the virus software is deactivated
        /// </summary>
        /// <returns>true = deactivated.</returns>
        private bool IsDeactivated()
        {
            bool retResult = false;
            try
            {
                int retMask;
                int result = this.mss.QuerySecurityStatus(out retMask);
                // Bit 128 of the status mask means deactivated.
                if (result == 0 && (retMask & 128) == 128)
                {
                    retResult = true;
                }

                this.logger.Log("QuerySecurityStatus function result code is: " + result.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.IsDeactivated: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return retResult;
        }

        /// <summary>
        /// To check whether the virus software is out of grace period
        /// </summary>
        /// <returns>true = out of grace period.</returns>
        private bool IsOutOfGrace()
        {
            bool retResult = false;
            try
            {
                int retMask;
                int result = this.mss.QuerySecurityStatus(out retMask);
                // Bit 64 of the status mask means out of grace period.
                if (result == 0 && (retMask & 64) == 64)
                {
                    retResult = true;
                }

                this.logger.Log("QuerySecurityStatus function result code is: " + result.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.IsOutOfGrace: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return retResult;
        }

        /// <summary>
        /// to check whether the virus is disabled
        /// </summary>
        /// <returns>true = disabled, false = not disabled</returns>
        private bool IsDisabled()
        {
            bool retResult = false;
            try
            {
                int retMask;
                int result = this.mss.QuerySecurityStatus(out retMask);
                // Bit 4 of the status mask means disabled.
                if (result == 0 && (retMask & 4) == 4)
                {
                    retResult = true;
                }

                this.logger.Log("QuerySecurityStatus function result code is: " + result.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.IsDisabled: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return retResult;
        }

        /// <summary>
        /// To check whether the virus software expired or not
        /// </summary>
        /// <returns>true = expired.</returns>
        private bool IsExpired()
        {
            bool retResult = false;
            try
            {
                int retMask;
                int result = this.mss.QuerySecurityStatus(out retMask);
                // Bit 32 of the status mask means expired.
                if (result == 0 && (retMask & 32) == 32)
                {
                    retResult = true;
                }

                this.logger.Log("QuerySecurityStatus function result code is: " + result.ToString(), Category.Info, Priority.Medium);
            }
            catch (Exception e)
            {
                this.logger.Log("Exception in McAfeeVirusScanner.IsExpired: " + e.Message + e.StackTrace, Category.Exception, Priority.Medium);
            }

            return retResult;
        }

        /// <summary>
        /// .To check whether the antivirus product is installed
        /// </summary>
        /// <returns>true = PC protected, false = not protected.</returns>
        private bool IsPCProtected()
        {
            bool retValue = false;
            try
            {
                // The health value starts at -1, so if the call leaves it unchanged, the PC counts
                // as not protected. The API return code is not checked.
                int wscHealth = -1;
                // This asks for the combined antivirus health from Windows Security Center, not
                // this engine's own status.
                WscGetSecurityProviderHealth(WSC_ANTIVIRUS, ref wscHealth);
                if (wscHealth == WSC_GOOD)
                {
                    retValue = true;
                }
            }
            catch (Exception)
            {
            }

            return retValue;
        }

        /// <summary>
        /// Set Message with respect to each message code
        /// </summary>
        /// <param name="message">message to display on toaster</param>
        /// <param name="testName">name of the virus software</param>
        /// <param name="testDescription">description for the testname</param>
        /// <param name="testCommand">command for tile</param>
        /// <param name="testArg">arg for the command to be executed on tile</param>
        private void SetMessage(int message, ref string testName, ref string testDescription, ref string testCommand, ref string testArg)
        {
            testName = this.GetLocalizeResource("05.01_Tiles_6_basicviruscheck").ToString();
            // The message number chooses the resource key, for example 15 gives
            // "05.01_AntivirusMessage_M15". The localized product name is inserted at {0}.
            string testDesc = this.GetLocalizeResource("05.01_AntivirusMessage_M" + message.ToString()).ToString();
            testDescription = string.Format(testDesc, this.GetLocalizeResource("05.01_McAfeeName_1").ToString());
            testCommand = Constants.ANTIMALWARE_FIX_ISSUE;
            // Message 11 is the no-connection case and gets the ND&T argument. Every other message
            // launches MSS.
            if (message == 11)
            {
                testArg = Constants.ANTIMALWARE_ND;
            }
            else
            {
                testArg = Constants.ANTIMALWARE_LAUNCH_MSS;
            }
        }

        /// <summary>
        /// Returns the localized resource for given resource key
        /// </summary>
        /// <param name="resourceKey">resource key</param>
        /// <returns>Returns the localized resource</returns>
        private object GetLocalizeResource(string resourceKey)
        {
            if (string.IsNullOrEmpty(resourceKey))
            {
                return string.Empty;
            }

            // The uiCultureName field starts empty, which selects the invariant culture. An
            // unknown name throws.
            object result = Properties.Resources.ResourceManager.GetObject(resourceKey, new CultureInfo(this.uiCultureName));
            // A missing resource comes back as the key in brackets, so callers can call ToString
            // without a null check.
            return result ?? string.Format("[{0}]", resourceKey);
        }

        #endregion    
    }
}
