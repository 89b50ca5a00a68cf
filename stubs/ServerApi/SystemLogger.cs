// Stand-in for the home-automation server's logger (namespace SystemLogger): each entry is one
// console line.
using System;

namespace SystemLogger
{
    public class LogEntry
    {
        public string Domain { get; set; }
        public Logger.LogLevel Level { get; set; }
        public string Description { get; set; }
    }

    public class Logger
    {
        public enum LogLevel { DEBUG, info, error, ERROR = error }

        public static Logger Instance { get; } = new Logger();

        public void WriteToLog(LogEntry entry)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + entry.Level + " " + entry.Domain + ": " + entry.Description);
        }
    }
}
