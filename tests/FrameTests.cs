/*
 * Checks frame building, the CRC, dump parsing and the settings dialog on the shared
 * RcpProtocol.Instance, with no reader attached.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Peldevia.Driver;
using Peldevia.Helper;
using Peldevia.Rcp;
using Xunit;

namespace Peldevia.Rcp.Tests
{
    public class FrameTests
    {
        private readonly RcpProtocol rcp = RcpProtocol.Instance;

        [Fact]
        public void BuildCmdPacketByteFramesArgumentsWithTheLengthHighByteFirst()
        {
            // Layout: preamble BB, type 00, code 10, length 00 02, arguments AB CD, end mark 7E.
            // No CRC is expected in the built packet.
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x10, 0x00, 0x02, 0xAB, 0xCD, 0x7E },
                rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, 0x10, new byte[] { 0xAB, 0xCD }));
            Assert.Equal(new byte[] { 0xBB, 0x00, 0x03, 0x00, 0x00, 0x7E },
                rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, 0x03, null));

            // With 258 argument bytes, the length field must read 01 02 and the packet must be 264
            // bytes long.
            byte[] longPkt = rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, 0x10, new byte[0x0102]);
            Assert.Equal(new byte[] { 0x01, 0x02 }, longPkt.Skip(3).Take(2));
            Assert.Equal(0x0102 + 6, longPkt.Length);
        }

        [Fact]
        public void Crc16GivesTheCcittCheckValue()
        {
            // 0x29B1 is the standard check value for "123456789".
            Assert.Equal(0x29B1, CRCCalculator.Cal_CRC16(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void ParseRxDataKeepsTheDumpAndPassesNoCommandPacketOn()
        {
            // A type-01, code-B3 frame with arguments 1 to 20, an end mark and a zero CRC. Only
            // the first 16 arguments are expected back from GetDump.
            ByteBuilder dump = new ByteBuilder(new byte[] { 0xBB, 0x01, 0xB3, 0x00, 20 });
            for (byte i = 1; i <= 20; i++)
                dump.Append(i);
            dump.Append(new byte[] { 0x7E, 0x00, 0x00 });
            Assert.True(rcp.ParseRxData(dump));
            Assert.Equal(Enumerable.Range(1, 16).Select(i => (byte)i), rcp.GetDump());

            BlockingCollection<byte[]> parsed = new BlockingCollection<byte[]>();
            EventHandler<byteEventArg> onParsed = (s, e) => parsed.Add(e.Data);
            rcp.RxRspParsed += onParsed;
            try
            {
                // A valid command-type frame (type 00, CRC 0E 2E): ParseRxData must accept it, yet
                // no RxRspParsed may follow within 300 ms.
                Assert.True(rcp.ParseRxData(new ByteBuilder(new byte[] { 0xBB, 0x00, 0x03, 0x00, 0x01, 0x00, 0x7E, 0x0E, 0x2E })));
                byte[] data;
                Assert.False(parsed.TryTake(out data, 300));
            }
            finally
            {
                rcp.RxRspParsed -= onParsed;
            }
        }

        [Fact]
        public void SettingsDialogSavesThePortAndRateOnOK()
        {
            EventHandler fill = null;
            // ShowDialog blocks this thread, so the dialog is filled from Application.Idle once it
            // is open. The handler removes itself so that it acts only once.
            fill = (s, e) =>
            {
                FormConfig form = Application.OpenForms.OfType<FormConfig>().FirstOrDefault();
                if (form == null) return;
                Application.Idle -= fill;
                // Index 0 is the port box and index 1 the rate list, in the order the dialog adds
                // them.
                ComboBox[] boxes = form.Controls.OfType<ComboBox>().ToArray();
                boxes[0].Text = "/dev/ttyUSB7";
                boxes[1].SelectedItem = "57600";
                form.Controls.OfType<Button>().First(b => b.DialogResult == DialogResult.OK).PerformClick();
            };
            Application.Idle += fill;
            rcp.ShowFormConfig();

            SioConfig saved = SioSerializeHelper.LoadConfig();
            Assert.Equal("/dev/ttyUSB7", saved.Port);
            Assert.Equal(57600, saved.Baud);
        }
    }
}
