using System;

namespace Zenrerix.Metric.Agent
{
    /// <summary>
    /// Writes one line a call to standard error: local time, level, the logger's name, the message
    /// and the exception where there is one.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void Debug(string message)
        {
            Write("DEBUG", message, null);
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Error(Exception exception, string message = null)
        {
            Write("ERROR", message, exception);
        }

        private void Write(string level, string message, Exception exception)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{_name}] {message}{(exception == null ? string.Empty : $" {exception.GetType()}: {exception.Message}")}");
        }
    }
}
