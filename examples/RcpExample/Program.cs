using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Peldevia.Rcp.Example
{
    /// <summary>
    /// Sends one RCP command to the reader on the saved port and prints its replies, or, with
    /// the argument config, shows the serial settings dialog.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            RcpProtocol rcp = RcpProtocol.Instance;
            if (args.Length == 1 && args[0] == "config")
            {
                rcp.ShowFormConfig();
                return 0;
            }

            byte[] bytes;
            try
            {
                bytes = args.Select(a => byte.Parse(a, NumberStyles.HexNumber)).ToArray();
            }
            catch (Exception)
            {
                bytes = new byte[0];
            }
            if (bytes.Length == 0)
            {
                Console.WriteLine("usage: RcpExample config | RcpExample CODE [ARG ...]   (hex bytes, e.g. 03 00)");
                return 2;
            }

            bool opened = rcp.Open();
            Console.WriteLine(rcp.strConnectionStatus());
            if (!opened) return 1;
            rcp.RxRspParsed += (s, e) => Console.WriteLine("reply: " + BitConverter.ToString(e.Data).Replace("-", " "));
            rcp.RcpLogEventReceived += (s, e) =>
            {
                if (e.Data.Length == 2 && e.Data[0] == 0xFF && e.Data[1] == 0xFF)
                    Console.WriteLine("timeout: no reply (FF FF)");
            };
            rcp.Wait_PacketReceived_Flag = true;
            rcp.SendBytePkt(rcp.BuildCmdPacketByte(RcpProtocol.RCP_MSG_CMD, bytes[0], bytes.Skip(1).ToArray()));
            // Replies are handed to the handlers on the thread pool: give them time to print.
            Thread.Sleep(500);
            rcp.Close();
            return 0;
        }
    }
}
