namespace McAfeeVS.Example
{
    using System;
    using System.Globalization;
    using System.Threading;

    using BasicVirusCheckAPI;

    /// <summary>
    /// Does the host's part: loads the plug-in, then runs a check or a fix.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Runs "check" (a line typed while it runs cancels the scan) or "fix ACTION".
        /// </summary>
        /// <param name="args">check, or fix and its action</param>
        /// <returns>0 when the plug-in ran</returns>
        private static int Main(string[] args)
        {
            IVirusCheckMechanism scanner = new McAfeeVirusScanner();
            scanner.SetUICultureName(CultureInfo.CurrentUICulture.Name);
            scanner.SetCurrentCultureName(CultureInfo.CurrentCulture.Name);
            if (!scanner.IsVirusScannerSupported())
            {
                Console.WriteLine("The virus scanner is not supported on this PC.");
                return 1;
            }

            if (args.Length == 2 && args[0] == "fix")
            {
                Console.WriteLine("FixCheckIssue: " + scanner.FixCheckIssue(args[1]));
                return 0;
            }

            if (args.Length != 1 || args[0] != "check")
            {
                Console.WriteLine("Usage: McAfeeVS.Example.exe check | fix ACTION");
                return 2;
            }

            BasicVirusCheckResult result = null;
            Thread worker = new Thread(() => result = scanner.BasicVirusCheckForOneClickCare());
            worker.Start();
            Thread canceller = new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    Console.WriteLine("CancelScan: " + scanner.CancelScan());
                }
            });
            canceller.IsBackground = true;
            canceller.Start();
            worker.Join();
            Console.WriteLine("ResultCode: " + result.ResultCode);
            Console.WriteLine("TestName: " + result.TestName);
            Console.WriteLine("TestDescription: " + result.TestDescription);
            Console.WriteLine("TestCommand: " + result.TestCommand);
            Console.WriteLine("TestArg: " + result.TestArg);
            return 0;
        }
    }
}
