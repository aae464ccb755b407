/*
 * Holds shared strings: a WMI namespace and antivirus query, the directory passed to the MSS
 * plugin, and tile command and argument values.
 */
namespace McAfeeVS
{
    internal class Constants
    {
        public const string SECURITY_CENTER2 = @"root\SecurityCenter2";
        public const string SELECT = "SELECT * FROM AntiVirusProduct";
        public const string MSS_DIR = @"Sony\MSS";
        public const string ANTIMALWARE_FIX_ISSUE = "AntimalwareFixIssue";
        /// <summary>
        /// Tile argument for message code 11 only; every other code gets Launch_mss.
        /// </summary>
        public const string ANTIMALWARE_ND = "ND&T";
        public const string ANTIMALWARE_LAUNCH_MSS = "Launch_mss";
        public const string HIDE_ANTIMALWARE = "HideAntimalware";
    }
}
