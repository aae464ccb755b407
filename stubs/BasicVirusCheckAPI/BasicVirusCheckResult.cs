// Stand-in for the host's plug-in API: the tile a check returns and the outcomes of a scan.
namespace BasicVirusCheckAPI
{
    /// <summary>
    /// The outcome of a plug-in's scan.
    /// </summary>
    public enum ScanResult
    {
        PLUGIN_API_FAIL,
        SCAN_COMPLETE,
        SCAN_FAIL,
        PROTECTED,
        THREATS_FOUND
    }

    /// <summary>
    /// The tile that the host shows for a basic virus check.
    /// </summary>
    public class BasicVirusCheckResult
    {
        /// <summary>
        /// Gets or sets the result code.
        /// </summary>
        public int ResultCode { get; set; }

        /// <summary>
        /// Gets or sets the tile's title.
        /// </summary>
        public string TestName { get; set; }

        /// <summary>
        /// Gets or sets the tile's text.
        /// </summary>
        public string TestDescription { get; set; }

        /// <summary>
        /// Gets or sets the command the tile runs.
        /// </summary>
        public string TestCommand { get; set; }

        /// <summary>
        /// Gets or sets the argument of that command.
        /// </summary>
        public string TestArg { get; set; }
    }
}
