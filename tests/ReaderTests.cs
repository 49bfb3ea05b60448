/*
 * Runs each test against the reader stub over a real serial port. The constructor saves a config
 * naming that port and subscribes handlers that queue every reply and log entry. Dispose
 * unsubscribes them and closes the port, so each test starts with the port closed. Replies arrive
 * on other threads, so tests read them through Next, which waits against a deadline.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peldevia.Driver;
using Peldevia.Helper;
using Peldevia.Rcp;
using Xunit;

namespace Peldevia.Rcp.Tests
{
    /// <summary>
    /// Drives RcpProtocol.Instance over the real Sio and SerialPort against the stand-in reader
    /// (stubs/reader.sh), whose port test.sh names in RCP_READER_PORT.
    /// </summary>
    public class ReaderTests : IDisposable
    {
        private static readonly string ReaderPort = Environment.GetEnvironmentVariable("RCP_READER_PORT");
        // Bytes that are no frame: 01 02 03 and their CRC, AD AD, hold no preamble.
        private static readonly byte[] NoFrame = { 0x01, 0x02, 0x03 };
        private readonly RcpProtocol rcp = RcpProtocol.Instance;
        private readonly BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();
        private readonly BlockingCollection<byte[]> logs = new BlockingCollection<byte[]>();

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and Dispose
        /// runs after it.
        /// </summary>
        public ReaderTests()
        {
            SioSerializeHelper.SaveConfig(new SioConfig { Port = ReaderPort, Baud = 115200 });
            // Reset in case an earlier test left it set.
            rcp.Wait_PacketReceived_Flag = false;
            rcp.RxRspParsed += OnReply;
            rcp.RcpLogEventReceived += OnLog;
        }

        public void Dispose()
        {
            rcp.RxRspParsed -= OnReply;
            rcp.RcpLogEventReceived -= OnLog;
            rcp.Wait_PacketReceived_Flag = false;
            rcp.Close();
        }

        private void OnReply(object sender, byteEventArg e) { replies.Add(e.Data); }
        private void OnLog(object sender, byteEventArg e) { logs.Add(e.Data); }

        /// <summary>
        /// Takes items until one matches, dropping the rest, and returns null once ms have passed
        /// in total. For example, with ms at 2000 and 1500 already spent, the next take waits at
        /// most 500 ms.
        /// </summary>
        private static byte[] Next(BlockingCollection<byte[]> from, Func<byte[], bool> match, int ms = 2000)
        {
            byte[] data;
            Stopwatch sw = Stopwatch.StartNew();
            // Math.Max stops the timeout going negative: any negative value other than -1 would
            // throw, and -1 would wait forever.
            while (from.TryTake(out data, Math.Max(0, ms - (int)sw.ElapsedMilliseconds)))
                if (match(data)) return data;
            return null;
        }

        private byte[] GetReaderInfo()
        {
            // Command code 03 with the single argument 00; the stub echoes it back in a response
            // of type 01.
            return rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, RcpProtocol.RCP_CMD_GET_RD_INF, new byte[] { 0x00 });
        }

        /// A command that the reader answers stops the reply timer that an earlier send started.
        private void StopReplyTimer()
        {
            // Opens only if needed, because the test may have closed the port or never opened it.
            if (!rcp.IsOpened()) Assert.True(rcp.Open());
            rcp.Wait_PacketReceived_Flag = true;
            Assert.True(rcp.SendBytePkt(GetReaderInfo()));
        }

        [Fact]
        public void OpenAndCloseThePort()
        {
            bool opened = false, closed = false;
            RcpProtocol.deleEventPortOpened onOpened = (o, e) => opened = true;
            RcpProtocol.deleEventPortClosed onClosed = (o, e) => closed = true;
            rcp.EventPortOpened += onOpened;
            rcp.EventPortClosed += onClosed;
            try
            {
                Assert.True(rcp.Open());
                Assert.True(rcp.IsOpened());
                Assert.True(opened);
                Assert.Contains(ReaderPort, rcp.strConnectionStatus());
                Assert.Contains("115200", rcp.strConnectionStatus());
                Assert.Equal(ReaderPort, rcp.mSioConfigPort());
                Assert.Equal("115200", rcp.mSioConfigBaud());
                // IsOpenable is false while this instance holds the port, and true after Close.
                Assert.False(rcp.IsOpenable());

                rcp.Close();
                Assert.True(closed);
                Assert.False(rcp.IsOpened());
                Assert.True(rcp.IsOpenable());

                // A port that does not exist: Open must fail, yet the status must still name the
                // port.
                SioSerializeHelper.SaveConfig(new SioConfig { Port = "/dev/no-such-reader", Baud = 115200 });
                Assert.False(rcp.Open());
                Assert.False(rcp.IsOpened());
                Assert.False(rcp.IsOpenable());
                Assert.Contains("/dev/no-such-reader", rcp.strConnectionStatus());
            }
            finally
            {
                rcp.EventPortOpened -= onOpened;
                rcp.EventPortClosed -= onClosed;
            }
        }

        [Fact]
        public void ChangeBaudRateReopensAtTheNewRateAndKeepsTheSavedOne()
        {
            Assert.True(rcp.Open());
            // The open port must switch to 57600 while the saved file keeps 115200.
            Assert.True(rcp.ChangeBaudRate(57600));
            Assert.True(rcp.IsOpened());
            Assert.Equal(57600, rcp.GetBaudRate());
            Assert.Equal(115200, SioSerializeHelper.LoadConfig().Baud);
        }

        [Fact]
        public void ACommandGetsItsReplyAndBothAreLogged()
        {
            // The expected frames carry the CRCs 0E 2E and 4B 8E, which BuildCmdPacketByte does
            // not add, so the sent frame is expected in the log with its CRC appended.
            byte[] sent = { 0xBB, 0x00, 0x03, 0x00, 0x01, 0x00, 0x7E, 0x0E, 0x2E };
            byte[] received = { 0xBB, 0x01, 0x03, 0x00, 0x01, 0x00, 0x7E, 0x4B, 0x8E };
            Assert.True(rcp.Open());
            rcp.Wait_PacketReceived_Flag = true;

            Assert.True(rcp.SendBytePkt(GetReaderInfo()));

            Assert.Equal(received, Next(replies, r => true));
            Func<byte[], bool> either = l => l.SequenceEqual(sent) || l.SequenceEqual(received);
            // Two matching entries, in either order; other log entries are skipped.
            byte[][] logged = { Next(logs, either), Next(logs, either) };
            Assert.Contains(logged, l => l != null && l.SequenceEqual(sent));
            Assert.Contains(logged, l => l != null && l.SequenceEqual(received));
            // Logger also appends both frames to RcpLog.txt as spaced hex.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RcpLog.txt"));
            Assert.Contains("BB 00 03 00 01 00 7E 0E 2E", log);
            Assert.Contains("BB 01 03 00 01 00 7E 4B 8E", log);
        }

        [Fact]
        public void StopInventoryEndsTheNotifications()
        {
            Assert.True(rcp.Open());
            // After this command, the stub sends a READ_C_UII notification every 100 ms until the
            // stop command.
            Assert.True(rcp.SendBytePkt(rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, RcpProtocol.RCP_CMD_STRT_AUTO_READ_EX, null)));
            Assert.NotNull(Next(replies, r => r[1] == RcpProtocol.RCP_MSG_NOTI && r[2] == RcpProtocol.RCP_CMD_READ_C_UII));

            rcp.StopInventory();

            Assert.NotNull(Next(replies, r => r[1] == RcpProtocol.RCP_MSG_RSP && r[2] == RcpProtocol.RCP_CMD_STOP_AUTO_READ_EX));
            // Waits for notifications already in flight and drains them, then expects silence for
            // 500 ms, in which about five notifications would otherwise arrive.
            Thread.Sleep(300);
            while (replies.TryTake(out _)) { }
            Assert.Null(Next(replies, r => true, 500));
        }

        [Fact]
        public void AReplyThatDoesNotComeIsLoggedAsFFFFAfterFiveSeconds()
        {
            Assert.True(rcp.Open());
            Stopwatch sw = Stopwatch.StartNew();
            // The stub never answers these bytes, so only the reply timer can end the wait.
            Assert.True(rcp.SendBytePkt(NoFrame));

            Assert.NotNull(Next(logs, l => l.SequenceEqual(new byte[] { 0xFF, 0xFF }), 8000));
            // The FF FF entry must arrive about five seconds after the send, between 4.5 and 7 s.
            Assert.InRange(sw.ElapsedMilliseconds, 4500, 7000);
            Assert.Empty(replies);
        }

        [Fact]
        public void AbortRcpProtocolReleasesAWaitingSender()
        {
            Assert.True(rcp.Open());
            rcp.Wait_PacketReceived_Flag = true;
            // With the flag set, SendBytePkt blocks until a reply comes, so it runs on a task and
            // must still be waiting after 500 ms.
            Task<bool> send = Task.Run(() => rcp.SendBytePkt(NoFrame));
            Assert.False(send.Wait(500));

            rcp.AbortRcpProtocol();

            Assert.True(send.Wait(1000));
            // Stops the timer that the NoFrame send started, so no FF FF entry reaches a later
            // test.
            StopReplyTimer();
        }

        [Fact]
        public void SendBytePktOnAClosedPortReturnsFalse()
        {
            // No test leaves the port open, so this send finds it closed.
            Assert.False(rcp.SendBytePkt(GetReaderInfo()));
            StopReplyTimer();
        }

        [Fact]
        public void TheReplyTimeoutReleasesASenderWithoutALogHandler()
        {
            // Without a log handler, the timeout must still release the sender, and SendBytePkt
            // must then return true.
            rcp.RcpLogEventReceived -= OnLog;
            Assert.True(rcp.Open());
            rcp.Wait_PacketReceived_Flag = true;
            Task<bool> send = Task.Run(() => rcp.SendBytePkt(NoFrame));

            Assert.True(send.Wait(8000));
            Assert.True(send.Result);
        }

        [Fact]
        public void RepliesInARowEachArriveOnceAndWhole()
        {
            byte[] first = { 0xBB, 0x01, 0x03, 0x00, 0x01, 0x00, 0x7E, 0x4B, 0x8E };
            byte[] second = { 0xBB, 0x01, 0x10, 0x00, 0x02, 0xAB, 0xCD, 0x7E, 0xA1, 0x7D };
            Assert.True(rcp.Open());

            // Both commands are sent back to back before any reply is read.
            Assert.True(rcp.SendBytePkt(GetReaderInfo(), 0));
            Assert.True(rcp.SendBytePkt(rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, 0x10, new byte[] { 0xAB, 0xCD }), 0));
            // Replies are snapshotted after 500 ms; exactly two means none was split, merged or
            // repeated.
            Thread.Sleep(500);

            byte[][] got = replies.ToArray();
            Assert.Equal(2, got.Length);
            Assert.Contains(got, r => r.SequenceEqual(first));
            Assert.Contains(got, r => r.SequenceEqual(second));
        }
    }
}
