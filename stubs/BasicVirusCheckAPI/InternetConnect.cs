// Stand-in for the host's plug-in API: the user's consent to go online.
namespace BasicVirusCheckAPI
{
    using System;

    /// <summary>
    /// Tells whether the user allows the plug-in to go online.
    /// </summary>
    public class InternetConnect
    {
        /// <summary>
        /// Reads the consent from the setting INTERNET_CONNECTION_ALLOWED: 0 refuses, anything else or unset allows.
        /// </summary>
        /// <param name="askUser">whether the host may ask the user; the stand-in asks no one</param>
        /// <param name="remember">whether the host keeps the answer; the stand-in keeps nothing</param>
        /// <returns>true when allowed</returns>
        public bool IsConnectionAllowed(bool askUser, bool remember)
        {
            return Environment.GetEnvironmentVariable("INTERNET_CONNECTION_ALLOWED") != "0";
        }
    }
}
