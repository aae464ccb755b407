// Stand-in for the host's plug-in API: the interface through which the host loads a virus check plug-in.
namespace BasicVirusCheckAPI
{
    /// <summary>
    /// A virus check plug-in as the host loads it.
    /// </summary>
    public interface IVirusCheckMechanism
    {
        /// <summary>
        /// Tells whether the plug-in's scanner can run on this PC.
        /// </summary>
        /// <returns>true when supported</returns>
        bool IsVirusScannerSupported();

        /// <summary>
        /// Sets the culture of the texts the plug-in returns.
        /// </summary>
        /// <param name="cultureName">culture name, such as en-US</param>
        void SetUICultureName(string cultureName);

        /// <summary>
        /// Sets the culture of the locale the plug-in hands to its engine.
        /// </summary>
        /// <param name="cultureName">culture name, such as en-US</param>
        void SetCurrentCultureName(string cultureName);

        /// <summary>
        /// Runs the basic virus check and returns the tile to show.
        /// </summary>
        /// <returns>the tile</returns>
        BasicVirusCheckResult BasicVirusCheckForOneClickCare();

        /// <summary>
        /// Cancels a running check.
        /// </summary>
        /// <returns>0 when the scan was aborted</returns>
        int CancelScan();

        /// <summary>
        /// Fixes the issues that the check found.
        /// </summary>
        /// <param name="fixAction">the tile's fix action</param>
        /// <returns>0 when fixed</returns>
        int FixCheckIssue(string fixAction);
    }
}
