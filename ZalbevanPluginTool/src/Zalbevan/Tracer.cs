namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Writes trace lines to the file that the environment variable ZALBEVAN_LOG_FILE names, when
    /// it names one.
    /// </summary>
    public static class Tracer
    {
        private static TextWriter logFile;

        public static void EnableLogFileIfRequired(Boolean debugCanWait)
        {
            var path = Environment.GetEnvironmentVariable("ZALBEVAN_LOG_FILE");
            if (String.IsNullOrEmpty(path))
            {
                return;
            }

            Tracer.logFile = TextWriter.Synchronized(new StreamWriter(path, append: true) { AutoFlush = debugCanWait == false });
        }

        public static void Info(String message)
        {
            Tracer.logFile?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO {message}");
        }
    }
}
