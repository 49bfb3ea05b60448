// Stand-in for the UHF RFID reader module: reads RCP frames on standard input and writes its
// replies on standard output (stubs/reader.sh puts it behind a pseudo-terminal with socat).
// A command gets a response with the same code and arguments (0x00 when it had none); after
// 0x36 it sends a notification every 100 ms until 0x37. A frame with a wrong end mark or CRC
// gets no reply.
using System;
using System.IO;
using System.Threading;
using Peldevia.Helper;
using Peldevia.Rcp;

namespace Peldevia.Stubs
{
    public class ReaderStub
    {
        private static readonly Stream output = Console.OpenStandardOutput();
        private static readonly object outputLock = new object();
        private static bool notifying = false;
        private static byte notificationCount = 0;
        private static Timer notificationTimer;

        public static void Main()
        {
            notificationTimer = new Timer(SendNotification, null, 100, 100);
            Stream input = Console.OpenStandardInput();
            ByteBuilder rx = new ByteBuilder();
            byte[] buf = new byte[4096];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                    if (rx.Length > 0 || buf[i] == RcpProtocol.PREAMBLE)
                        rx.Append(buf[i]);
                while (rx.Length >= 8)
                {
                    int len = (rx.GetAt(3) << 8) + rx.GetAt(4);
                    if (rx.Length < len + 8) break;
                    byte[] frame = rx.GetByteArray(0, len + 6);
                    ushort crc = (ushort)((rx.GetAt(len + 6) << 8) + rx.GetAt(len + 7));
                    byte[] rest = rx.GetByteArray(len + 8, rx.Length - len - 8);
                    rx.Clear();
                    int start = Array.IndexOf(rest, RcpProtocol.PREAMBLE);
                    if (start >= 0)
                        rx.Append(new ByteBuilder(rest).GetByteArray(start, rest.Length - start));
                    if (frame[len + 5] == RcpProtocol.ENDMARK && CRCCalculator.Cal_CRC16(frame) == crc && frame[1] == RcpProtocol.RCP_MSG_CMD)
                        Answer(frame[2], new ByteBuilder(frame).GetByteArray(5, len));
                }
            }
        }

        private static void Answer(byte cmd, byte[] args)
        {
            lock (outputLock)
            {
                if (cmd == RcpProtocol.RCP_CMD_STOP_AUTO_READ_EX)
                    notifying = false;
                Write(RcpProtocol.RCP_MSG_RSP, cmd, args.Length > 0 ? args : new byte[] { 0x00 });
                if (cmd == RcpProtocol.RCP_CMD_STRT_AUTO_READ_EX)
                    notifying = true;
            }
        }

        private static void SendNotification(object state)
        {
            lock (outputLock)
            {
                if (notifying)
                    Write(RcpProtocol.RCP_MSG_NOTI, RcpProtocol.RCP_CMD_READ_C_UII, new byte[] { ++notificationCount });
            }
        }

        private static void Write(byte type, byte cmd, byte[] args)
        {
            ByteBuilder bb = new ByteBuilder();
            bb.Append(RcpProtocol.PREAMBLE);
            bb.Append(type);
            bb.Append(cmd);
            bb.Append((ushort)args.Length);
            bb.Append(args);
            bb.Append(RcpProtocol.ENDMARK);
            bb.Append(CRCCalculator.Cal_CRC16(bb.GetByteArray()));
            output.Write(bb.GetByteArray(), 0, bb.Length);
            output.Flush();
        }
    }
}
