namespace TAG08.Configure
{
    using System;
    using System.IO;

    public static class LogHelper
    {
        private static readonly object _Lock = new object();

        /// <summary>
        /// Appends one line (time, the type's full name, the message) to Log/&lt;file&gt;.log beside the
        /// program.
        /// </summary>
        public static void WriteLog(LogFile file, Type type, string message)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (_Lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, file + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, type.FullName, message, Environment.NewLine));
            }
        }
    }
}
