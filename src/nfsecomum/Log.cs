using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        /// <summary>
        /// Appends the line, with date and time, to log/yyyyMMdd.log under the program's folder.
        /// </summary>
        public static void WriteLine(string linha)
        {
            string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            Directory.CreateDirectory(pasta);
            File.AppendAllText(Path.Combine(pasta, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }
}
