// Stand-in for the host's plug-in API: the log that plug-ins write to.
namespace BasicVirusCheckAPI
{
    using System;
    using System.IO;

    /// <summary>
    /// The kind of a log line.
    /// </summary>
    public enum Category
    {
        Info,
        Exception
    }

    /// <summary>
    /// The priority of a log line, spelled as the host spells it.
    /// </summary>
    public enum Priority
    {
        Medium,
        Heigh
    }

    /// <summary>
    /// Appends lines to a log file in the temporary folder.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Keeps two threads from writing at once.
        /// </summary>
        private static readonly object Sync = new object();

        private string logName;

        /// <summary>
        /// Sets the log's name: the file is that name with .log in the temporary folder.
        /// </summary>
        /// <param name="name">log name</param>
        public void SetLogName(string name)
        {
            this.logName = name;
        }

        /// <summary>
        /// Appends one line: time, category, priority and message.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="category">category</param>
        /// <param name="priority">priority</param>
        public void Log(string message, Category category, Priority priority)
        {
            string line = string.Format("{0:O}\t{1}\t{2}\t{3}{4}", DateTime.Now, category, priority, message, Environment.NewLine);
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), this.logName + ".log"), line);
            }
        }
    }
}
