/*
 * Wraps one SerialPort for the whole program through a lazily created singleton. Open builds the
 * port from mSioConfig, starts a background read thread and raises EventPortOpened. The thread
 * raises DataReceived with a copy of each chunk it reads, until Close clears m_bReading or a read
 * fails. Close then waits for the thread, closes the port and raises EventPortClosed.
 * strConnectionStatus records the outcome of the last Open or Close.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Peldevia.Helper;

namespace Peldevia.Driver
{
    /// <summary>
    /// The serial driver under RcpProtocol. A background thread reads what arrives and raises
    /// DataReceived, since Mono's SerialPort does not raise its own DataReceived event.
    /// </summary>
    public class Sio
    {
        private static Sio m_oInstance = null;
        private SerialPort m_port = null;
        private Thread m_readThread = null;
        /// <summary>
        /// Volatile so that the read thread sees Close clearing it.
        /// </summary>
        private volatile bool m_bReading = false;

        /// <summary>
        /// Loaded once, when the singleton is created; FormConfig edits this same object.
        /// </summary>
        public SioConfig mSioConfig = SioSerializeHelper.LoadConfig();
        public string strConnectionStatus = "";

        public event EventHandler<byteEventArg> DataReceived;
        public event EventHandler<StringEventArg> EventPortOpened;
        public event EventHandler<StringEventArg> EventPortClosed;

        public static Sio Instance
        {
            get
            {
                if (m_oInstance == null)
                    m_oInstance = new Sio();
                return m_oInstance;
            }
        }

        private string PortAndRate
        {
            // For example "COM1, 115200 bps: ", to which Open and Close append the outcome or the
            // exception message.
            get { return mSioConfig.Port + ", " + mSioConfig.Baud + " bps: "; }
        }

        public bool Open()
        {
            try
            {
                m_port = new SerialPort(mSioConfig.Port, mSioConfig.Baud, Parity.None, 8, StopBits.One);
                // Read then blocks for at most 100 ms, so the loop rechecks m_bReading and Close's
                // Join returns soon after the flag is cleared.
                m_port.ReadTimeout = 100;
                m_port.Open();
            }
            catch (Exception ex)
            {
                // A failed Open leaves m_port null, so IsOpened, Send and Close treat the port as
                // closed.
                m_port = null;
                strConnectionStatus = PortAndRate + ex.Message;
                return false;
            }
            strConnectionStatus = PortAndRate + "opened";
            m_bReading = true;
            m_readThread = new Thread(ReadLoop);
            m_readThread.IsBackground = true;
            m_readThread.Start();
            if (EventPortOpened != null)
                EventPortOpened(this, new StringEventArg(mSioConfig.Port));
            return true;
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[4096];
            while (m_bReading)
            {
                int n;
                try
                {
                    n = m_port.Read(buf, 0, buf.Length);
                }
                catch (TimeoutException)
                {
                    // A timeout only means nothing arrived within 100 ms, so the loop keeps
                    // waiting.
                    continue;
                }
                catch (Exception)
                {
                    // Any other read error ends the thread without raising further events.
                    return;
                }
                if (n == 0 || DataReceived == null) continue;
                // Handlers get their own copy, because buf is reused by the next Read.
                byte[] data = new byte[n];
                Array.Copy(buf, data, n);
                DataReceived(this, new byteEventArg(data));
            }
        }

        public void Close()
        {
            if (m_port == null) return;
            m_bReading = false;
            // Skips the wait when Close is called from a DataReceived handler on the read thread,
            // since a thread can never join itself.
            if (m_readThread != Thread.CurrentThread)
                m_readThread.Join();
            m_port.Close();
            m_port = null;
            strConnectionStatus = PortAndRate + "closed";
            if (EventPortClosed != null)
                EventPortClosed(this, new StringEventArg(mSioConfig.Port));
        }

        public void Dispose()
        {
            // Taken before Close, which sets m_port to null.
            SerialPort port = m_port;
            Close();
            if (port != null)
                port.Dispose();
        }

        public bool IsOpened()
        {
            return m_port != null && m_port.IsOpen;
        }

        public bool IsOpenable()
        {
            if (IsOpened()) return false;
            try
            {
                // Probes by opening and immediately closing a temporary port at the saved
                // settings.
                using (SerialPort port = new SerialPort(mSioConfig.Port, mSioConfig.Baud))
                {
                    port.Open();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Send(byte[] data)
        {
            if (!IsOpened()) return false;
            try
            {
                m_port.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ShowFormConfig()
        {
            using (FormConfig form = new FormConfig())
            {
                form.ShowDialog();
            }
        }
    }
}
