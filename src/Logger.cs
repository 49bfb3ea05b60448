using System;
using System.IO;

namespace Peldevia.Driver
{
    /// <summary>
    /// Appends each packet, with the time, in hex to RcpLog.txt in the program's folder.
    /// </summary>
    public class Logger
    {
        private static readonly Logger m_oInstance = new Logger();
        private readonly object m_lock = new object();
        private readonly string m_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RcpLog.txt");

        public static Logger Instance
        {
            get { return m_oInstance; }
        }

        public void LogWriteLine(byte[] data)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + BitConverter.ToString(data).Replace("-", " ");
            lock (m_lock)
            {
                File.AppendAllText(m_path, line + Environment.NewLine);
            }
        }
    }
}
