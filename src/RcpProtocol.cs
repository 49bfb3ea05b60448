/*
 * Builds and sends command packets to a reader through the shared Sio serial port, and rebuilds
 * the reader's reply packets from the received bytes. On the way out, BuildCmdPacketByte frames a
 * packet and SendBytePkt appends a CRC, logs it, sends it, then either sleeps or spins until a
 * reply arrives. On the way in, SioDataReceived buffers the bytes, cuts out complete packets by
 * their length field and hands each to ParseRxData, which raises RxRspParsed and logs the packet
 * through RcpLog. The volatile m_bRcpReceivedPacket flag is shared by the sending thread, the
 * receive handler, the 5-second RxCheckTimer and AbortRcpProtocol; any of the last three releases
 * a waiting sender. A single instance is created through Instance, and creating it subscribes to
 * the Sio events.
 */
using System;
using System.Threading;
using System.Timers;
using Peldevia.Driver;
using Peldevia.Helper;

namespace Peldevia.Rcp
{
    public class RcpProtocol
    {
        //Packet def
        public const byte PREAMBLE = 187;
        public const byte ENDMARK = 126;
        public const byte HEADER_CMD = 0;

        /// <summary>
        /// Values for packet byte 1. ParseRxData ignores RCP_MSG_CMD and sends the other four types
        /// on to ParseMsgRspType.
        /// </summary>
        public const byte RCP_MSG_CMD = 0;
        public const byte RCP_MSG_RSP = 1;
        public const byte RCP_MSG_NOTI = 2;
        public const byte RCP_MSG_TEST = 3;
        public const byte RCP_MSG_CAP = 4;

        /// <summary>
        /// Command codes for packet byte 2. Several codes share a value (0xB3, 0x8E, 0xD8, 0xDA,
        /// 0xDD, 0xFF), so code that switches on the byte cannot tell those pairs apart. For
        /// example, any reply with 0xB3 takes the dump branch in ParseMsgRspType.
        /// </summary>
        public const byte RCP_CMD_INVALID = (0x00);
        public const byte RCP_CMD_CTL_RD_PWR = (0x01);
        public const byte RCP_CMD_CTL_RD_CON = (0x02);
        public const byte RCP_CMD_GET_RD_INF = (0x03);
        public const byte RCP_CMD_GET_SIG_ST = (0x04);
        public const byte RCP_CMD_SET_SIG_ST = (0x05);
        public const byte RCP_CMD_GET_REGION = (0x06);
        public const byte RCP_CMD_SET_REGION = (0x07);

        public const byte RCP_CMD_CTL_RESET = (0x08);

        public const byte RCP_CMD_GET_C_SEL_PARM = (0x0b);
        public const byte RCP_CMD_SET_C_SEL_PARM = (0x0c);
        public const byte RCP_CMD_GET_C_QRY_PARM = (0x0d);
        public const byte RCP_CMD_SET_C_QRY_PARM = (0x0e);
        public const byte RCP_CMD_GET_AT_RD_PARM = (0x0f);
        public const byte RCP_CMD_SET_AT_RD_PARM = (0x10);
        public const byte RCP_CMD_GET_CH = (0x11);
        public const byte RCP_CMD_SET_CH = (0x12);
        public const byte RCP_CMD_GET_FH_LBT = (0x13);
        public const byte RCP_CMD_SET_FH_LBT = (0x14);
        public const byte RCP_CMD_GET_MODULE_TX_PWR = (0x15);
        public const byte RCP_CMD_SET_MODULE_TX_PWR = (0x16);
        public const byte RCP_CMD_SET_CW = (0x17);
        public const byte RCP_CMD_SET_ANT = (0x1B);

        public const byte RCP_CMD_READ_C_UII = (0x22);
        public const byte RCP_CMD_READ_C_UII_RSSI = (0x23);
        public const byte RCP_CMD_READ_C_UII_DT = (0x24);
        public const byte RCP_CMD_READ_C_UII_TID = (0x25);
        public const byte RCP_CMD_READ_C_EX = (0x26);
        public const byte RCP_CMD_READ_C_DT = (0x29);
        public const byte RCP_CMD_READ_C_DT_EX = (0x2A);
        public const byte RCP_CMD_READ_MAGNUS_S_SENSOR = (0x2B);
        public const byte RCP_CMD_GET_SESSION = (0x2e);
        public const byte RCP_CMD_SET_SESSION = (0x2F);
        public const byte RCP_CMD_GET_HOPPING_TBL = (0x30);
        public const byte RCP_CMD_SET_HOPPING_TBL = (0x31);
        public const byte RCP_CMD_GET_MODULATION = (0x32);
        public const byte RCP_CMD_SET_MODULATION = (0x33);
        public const byte RCP_CMD_GET_ANTICOL_MODE = (0x34);
        public const byte RCP_CMD_SET_ANTICOL_MODE = (0x35);

        public const byte RCP_CMD_STRT_AUTO_READ = (0x27);
        public const byte RCP_CMD_STOP_AUTO_READ = (0x28);
        public const byte RCP_CMD_STRT_AUTO_READ_EX = (0x36);
        public const byte RCP_CMD_STOP_AUTO_READ_EX = (0x37);
        public const byte RCP_CMD_STRT_AUTO_READ_RSSI = (0x38);
        public const byte RCP_CMD_STOP_AUTO_READ_RSSI = (0x39);
        public const byte RCP_CMD_START_AUTO_READ_MULTI = (0x3A);
        public const byte RCP_CMD_START_AUTO_READ_AXZON = (0x3B);
        public const byte RCP_CMD_START_AUTO_READ_EM = (0x3C);
        public const byte RCP_CMD_GET_IMPINJ_FASTID_STATE = (0x3D);
        public const byte RCP_CMD_SET_IMPINJ_FASTID_STATE = (0x3E);

        public const byte RCP_CMD_GET_CH_INFO = (0x44);
        public const byte RCP_CMD_SET_CH_INFO = (0x45);

        public const byte RCP_CMD_WRIT_C_DT = (0x46);
        public const byte RCP_CMD_BLOCKWRITE_C_DT = (0x47);
        public const byte RCP_CMD_BLOCKERASE_C_DT = (0x48);

        public const byte RCP_CMD_EM_GETSENSORDATA = (0x4A);
        public const byte RCP_CMD_EM_SENDSPI = (0x4B);
        public const byte RCP_CMD_EM_RESETALARMS = (0x4C);

        public const byte RCP_CMD_NXP_READPROTECT = (0x52);
        public const byte RCP_CMD_NXP_RESET_READPROTECT = (0x53);
        public const byte RCP_CMD_NXP_CHANGE_EAS = (0x54);
        public const byte RCP_CMD_NXP_EAS_ALARM = (0x55);
        public const byte RCP_CMD_NXP_CALIBRATE = (0x56);

        public const byte RCP_CMD_KILL_RECOM_C = (0x65);
        public const byte RCP_CMD_SET_GAIN_CTRL = (0x66);
        public const byte RCP_CMD_GET_GAIN_CTRL = (0x67);

        public const byte RCP_CMD_LOCK_C = (0x82);
        public const byte RCP_CMD_PERMALOCK_C = (0x83);

        public const byte RCP_CMD_GET_SEL_ENABLE = (0x8E);
        public const byte RCP_CMD_SET_SEL_ENABLE = (0x8F);

        public const byte RCP_CMD_SET_DOWNLOAD = (0xB1);
        public const byte RCP_CMD_SET_DUMP = (0xB3);

        public const byte RCP_CMD_SET_MODEM92_REG = (0x8D);
        public const byte RCP_CMD_GET_MODEM92_REG = (0x8E);
        public const byte RCP_CMD_BACKUP_REGISTRY = (0x90);
        public const byte RCP_CMD_RESTORE_REGISTRY = (0x91);

        public const byte RCP_CMD_GET_ANT_PORT_BIT = (0x9C);
        public const byte RCP_CMD_SET_ANT_PORT_BIT = (0x9D);

        public const byte RCP_CMD_SET_AXZON_SELECT = (0x9E);
        public const byte RCP_CMD_SET_AXZON_DESELECT = (0x9F);

        public const byte RCP_CMD_GET_LAST_RST = (0xA1);

        public const byte RCP_CMD_STRT_TEST_MOD = (0xA2);
        public const byte RCP_CMD_STOP_TEST_MOD = (0xA3);
        public const byte RCP_CMD_STRT_RX_TEST = (0xA4);
        public const byte RCP_CMD_STOP_RX_TEST = (0xA5);
        public const byte RCP_CMD_SET_MODEM_REG = (0xA6);
        public const byte RCP_CMD_SET_RF_REG = (0xA7);
        public const byte RCP_CMD_GET_MODEM_REG = (0xA8);
        public const byte RCP_CMD_GET_RF_REG = (0xA9);
        public const byte RCP_CMD_GET_PLOTDATA = (0xAA);
        public const byte RCP_CMD_SET_BEEP_ONOFF = (0xAB);

        public const byte RCP_CMD_GET_SELECTION_INFO = (0xAE);
        public const byte RCP_CMD_SET_SELECTION_INFO = (0xAF);

        public const byte RCP_CMD_ISP_DUMP = (0xB3);
        public const byte RCP_CMD_SET_ANT_PATH = (0xB4);
        public const byte RCP_CMD_SET_LEAK_CAL_MODE = (0xB5);
        public const byte RCP_CMD_GET_IAP_VER = (0xB6);
        public const byte RCP_GET_TEMPERATURE = (0xB7);
        public const byte RCP_CMD_SET_TX_OFFSET = (0xB8);
        public const byte RCP_CMD_GET_TX_OFFSET = (0xB9);
        public const byte RCP_CMD_SET_MOD_DEPTH = (0xBC);
        public const byte RCP_CMD_SET_MODULE_TABLE = (0xBD);
        public const byte RCP_CMD_SET_DELI = (0xBE);
        public const byte RCP_CMD_SET_MOD_BLF = (0xBF);
        public const byte RCP_CMD_GET_RX_GAIN = (0xC0);
        public const byte RCP_CMD_SET_RX_GAIN = (0xC1);
        public const byte RCP_CMD_GET_TX_PWR = (0xC2);
        public const byte RCP_CMD_SET_TX_PWR = (0xC3);
        public const byte RCP_CMD_GET_RSSI = (0xC5);
        public const byte RCP_CMD_SCAN_RSSI = (0xC6);
        public const byte RCP_CMD_SET_INDUCTOR = (0xC4);
        public const byte RCP_CMD_SET_SAW_FILTER = (0xC8);
        public const byte RCP_CMD_SET_DTC = (0xC9);
        public const byte RCP_CMD_GET_DTC_RESULT = (0xCA);
        public const byte RCP_CMD_GET_DTC = (0xCB);
        public const byte RCP_CMD_GET_SUPPORT_REGION = (0xCC);
        public const byte RCP_CMD_SET_SUPPORT_REGION = (0xCD);
        public const byte RCP_SET_INT_PARAM = (0xD0);
        public const byte RCP_UPDATE_FLASH = (0xD2);
        public const byte RCP_ERASE_FLASH = (0xD3);
        public const byte RCP_GET_REGISTRY_ITEM = (0xD4);
        public const byte RCP_SET_REGISTRY_ITEM = (0xD5);
        public const byte RCP_GET_MSG_BUF_CNT = (0xD8);
        public const byte RCP_SET_LT = (0xDA);
        public const byte RCP_CMD_GET_MODULE_PWR_TBL = (0xD8);
        public const byte RCP_GET_ADC = (0xDD);
        public const byte RCP_CMD_SET_MODULE_PWR_TBL = (0xD9);
        public const byte RCP_CMD_GET_FB_PARAM = (0xDA);
        public const byte RCP_CMD_SET_FB_PARAM = (0xDB);
        public const byte RCP_CMD_SET_PART_NUMBER = (0xDC);
        public const byte RCP_CMD_CALC_DTC = (0xDD);
        public const byte CUST_RCP_CMD_SET_READERMODE = (0xE1);
        public const byte RCP_CMD_ATTENUATOR_CTRL = (0xE2);
        public const byte RCP_CMD_UART_BAUDRATE_CTRL = (0xE3);
        public const byte RCP_CMD_SET_OPT_FH_TABLE = (0xE4);

#pragma warning disable 1591        
        // below commands are only for ERA(Emerge) module
        public const byte RCP_CMD_GET_FH_MODE = (0xE5);
        public const byte RCP_CMD_SET_FH_MODE = (0xE6);
        public const byte RCP_CMD_GET_FH_MODE_REF_LEVEL = (0xE7);
        public const byte RCP_CMD_SET_FH_MODE_REF_LEVEL = (0xE8);
#pragma warning restore 1591

        public const byte RCP_CMD_START_READ_FAST_LEKAGE_CANCELLATION = (0xEC);
        public const byte RCP_RSP_REQUESTFAST_LEKAGE_CANCELLATION = (0xED);
        public const byte RCP_CMD_GET_LEAK_CAL_MODE = (0xEE);
        public const byte RCP_RSP_BOOTLOADER_ALARM = (0xEF);
        public const byte RCP_CMD_NACK = (0xFF);
        
        // Reserved for future amendments to RCP, response from downloadable firmware through USB,serial.
        public const byte RCP_RSP_FAILURE = (0xFF);

        /// <summary>
        /// Test sub-codes; these overlap the command code range and are told apart only by context.
        /// </summary>
        public const byte RCP_TEST_MODEM_RX = (0x01);
        public const byte RCP_TEST_SEL_REP = (0x02);
        public const byte RCP_TEST_MODEM_SEL_REP_E = (0x03);
        public const byte RCP_TEST_QRY_REP = (0x04);
        public const byte RCP_TEST_QRYREP_REP = (0x05);
        public const byte RCP_TEST_EPC_SEL = (0x20);
        public const byte RCP_TEST_EPC_SELQRY = (0x21);
        public const byte RCP_TEST_EPC_QRYACK = (0x22);
        public const byte RCP_TEST_EPC_QRYQRYREP = (0x23);
        public const byte RCP_TEST_PKT_CAPTURE = (0x10);
        public const byte RCP_TEST_PKT_CAP_ACK = (0x11);
        public const byte RCP_TEST_PKT_CAP_UII = (0x12);

        //CONSTANT    
        // item of reader information
        public enum InfoType : byte
        {
            RDR_MODEL = 0,
            RDR_SN = 1,
            RDR_MANFACT = 2,
            RDR_FREQ = 3,
            RDR_TAG_TYPE = 4,
            RDR_FW_TIME = 0xA0,
            RDR_CHIP_VER = 0xA1
        }

        /// <summary>
        /// Created on first access to Instance; the constructor is private, so every caller shares
        /// this one object and its receive buffer.
        /// </summary>
        private static RcpProtocol m_oInstance = null;    
        /// <summary>
        /// Set to false just before each send and set to true by a received packet, a timeout or
        /// AbortRcpProtocol. Volatile keeps the sender's spin loop reading the current value
        /// written by other threads.
        /// </summary>
        public volatile bool m_bRcpReceivedPacket = false;
        public byte Readlong_count;
        public string MemoryValue;
        /// <summary>
        /// Holds received bytes that do not yet form a complete packet, across calls to
        /// SioDataReceived.
        /// </summary>
        private ByteBuilder m_oByteRxPkt = new ByteBuilder();
        /// <summary>
        /// Holds up to the first 16 parameter bytes of the latest 0xB3 reply; GetDump hands out
        /// this same array.
        /// </summary>
        byte[] dump_data = new byte[16];
        /// <summary>
        /// Runs once, on first access to Instance, so the Sio handlers are attached exactly once
        /// for the life of the process.
        /// </summary>
        private RcpProtocol()
        {
            // register for receive event of Serial com
            Sio.Instance.DataReceived += new EventHandler<byteEventArg>(SioDataReceived);
            Sio.Instance.EventPortOpened += new EventHandler<StringEventArg>(SendEventPortOpened);
            Sio.Instance.EventPortClosed += new EventHandler<StringEventArg>(SendEventPortClosed);

            // Five seconds without a complete packet after SendBytePkt starts the timer counts as
            // a timeout in RxCheckTimer_Elapsed.
            RxCheckTimer.Interval = 5000 ;
            RxCheckTimer.Elapsed += new ElapsedEventHandler(RxCheckTimer_Elapsed);

        }

        public static RcpProtocol Instance
        {
            get
            {
                if (m_oInstance == null)
                    m_oInstance = new RcpProtocol();
                return m_oInstance;
            }
        }

        /// <summary>
        /// Reloads the saved port settings on every call, so changes made to mSioConfig since the
        /// last open are replaced.
        /// </summary>
        public bool Open()
        {
            Sio.Instance.mSioConfig = SioSerializeHelper.LoadConfig();
            return Sio.Instance.Open();
        }

        /// <summary>
        /// Closes the port first because the baud rate takes effect only when the port is reopened.
        /// The new rate is set on the freshly loaded config object only; this method does not save
        /// it.
        /// </summary>
        public bool ChangeBaudRate(int baudrate)
        {
            Sio.Instance.Close();
            Sio.Instance.mSioConfig = SioSerializeHelper.LoadConfig();
            Sio.Instance.mSioConfig.Baud = baudrate;
            return Sio.Instance.Open();
        }

        /// <summary>
        /// Reports the baud rate of the config currently held by Sio, which ChangeBaudRate may have
        /// overridden.
        /// </summary>
        public int GetBaudRate()
        {
            return Sio.Instance.mSioConfig.Baud;
        }

        public void Close()
        {
            Sio.Instance.Close();
        }

        public void Dispose()
        {
            Sio.Instance.Dispose();
        }

        public bool IsOpened()
        {
            return Sio.Instance.IsOpened();
        }

        public bool IsOpenable()
        {
            return Sio.Instance.IsOpenable();
        }

        public string strConnectionStatus()
        {
            return Sio.Instance.strConnectionStatus;
        }
        public string mSioConfigPort()
        {
            return Sio.Instance.mSioConfig.Port;
        }
        public string mSioConfigBaud()
        {
            return Sio.Instance.mSioConfig.Baud.ToString();
        }
        public void ShowFormConfig()
        {
            Sio.Instance.ShowFormConfig();
        }

        // Register events for open and close port.
        // After open or close port(USB, RS232) , events are performed.
        public delegate void deleEventPortOpened(object obj, StringEventArg e);
        /// <summary>
        /// Raised when Sio reports an open or close. Both arguments are passed as null, so handlers
        /// get neither the sender nor Sio's message.
        /// </summary>
        public event deleEventPortOpened EventPortOpened;
        public delegate void deleEventPortClosed(object obj, StringEventArg e);
        public event deleEventPortClosed EventPortClosed;
        /// <summary>
        /// Notifies event handlers that the port has been opened
        /// </summary>
        private void SendEventPortOpened(object obj, StringEventArg e)
        {
            if (EventPortOpened != null)
                EventPortOpened(null, null);
        }

        /// <summary>
        /// Notifies event handlers that the port has been closed
        /// </summary>
        private void SendEventPortClosed(object obj, StringEventArg e)
        {
            if (EventPortClosed != null)
                EventPortClosed(null, null);
        }
        /// <summary>
        /// Frames a packet without a CRC: PREAMBLE, message type, command, a two-byte parameter
        /// length, the parameters, then ENDMARK. A null ArgByte gives length 0. For example,
        /// command 0x03 with one argument byte gives 1 + 1 + 1 + 2 + 1 + 1 = 7 bytes. SendBytePkt
        /// then appends the CRC.
        /// </summary>
        public byte[] BuildCmdPacketByte(byte nMsg, byte nCmd, byte[] ArgByte)
        {
            ByteBuilder bb = new ByteBuilder(); // Default size = 256 byte

            ushort nLen = 0;
            if (ArgByte != null)
            {
                nLen = (ushort)ArgByte.Length;
            }

            bb.Append(PREAMBLE); // 0xBB Indicates start of a command.

            bb.Append(nMsg); // All commands from host : RCP_MSG_CMD  = 0x00, 
            // numbers after them are invalid to host.

            bb.Append(nCmd); // Command type.
            bb.Append(nLen);        // The Length of 'Par' part.

            bb.Append(ArgByte);

            bb.Append(ENDMARK); // 0x7E indicates end of a command.

            return bb.GetByteArray();
        }
       
        /// <summary>
        /// Uses a fixed 100 ms delay. The boolean comes only from whether Sio accepted the bytes; a
        /// missing reply does not make it false.
        /// </summary>
        public bool SendBytePkt(byte[] pkt)
        {
            // The timeout timer is started before sending, so its five seconds count from here.
            RxCheckTimer.Start();
            if (SendBytePktNoMsg(pkt, 100) == false)
            {
                return false;
            
            }
            else return true;
        }
        /// <summary>
        /// send_delay is in milliseconds. A value of 0 returns right after sending, without waiting
        /// or sleeping.
        /// </summary>
        public bool SendBytePkt(byte[] pkt, byte send_delay)
        {
            RxCheckTimer.Start();
            if (SendBytePktNoMsg(pkt, send_delay) == false)
                return false;
            else return true;
        }

        /// <summary>
        /// The CRC is computed over the whole framed packet, preamble included, and appended after
        /// ENDMARK. The packet is logged before it is sent, so the log shows it even when Send
        /// fails.
        /// </summary>
        private bool SendBytePktNoMsg(byte[] pkt, byte send_delay)
        {
            ByteBuilder bb = new ByteBuilder();
            bb.Append(pkt);
            bb.Append(CRCCalculator.Cal_CRC16(pkt));

            // Cleared before Send so that a reply arriving during or right after the send is not
            // missed by the wait below.
            m_bRcpReceivedPacket = false;
            RcpLog(bb);
            if (Sio.Instance.Send(bb.GetByteArray()) == false)
            {
                return false;
            }
            if (send_delay == 0) return true;
            // With Wait_PacketReceived_Flag set, the caller spins until a packet arrives, the
            // receive timer fires, or AbortRcpProtocol is called.
            if (Wait_PacketReceived_Flag)
            {
                // Blocks the calling thread at full CPU. If the timer was not started, only a
                // received packet or AbortRcpProtocol ends the loop.
                while (m_bRcpReceivedPacket == false)
                {
                }
            }
            else
            {

                // Without the wait flag, the pause is fixed and does not depend on whether a reply
                // has come.
                Thread.Sleep(send_delay);
            }
            return true;
        }

        /// <summary>
        /// Sends the stop-auto-read-ex command framed by hand, with two zero length bytes and a
        /// CRC. Unlike SendBytePkt, it does not start the timeout timer, does not wait, does not
        /// log, and ignores whether Send succeeded.
        /// </summary>
        public void StopInventory()
        {
            ByteBuilder bb = new ByteBuilder();
            bb.Append(PREAMBLE);    // preamble
            bb.Append(HEADER_CMD);          // tram type u8
            bb.Append(RCP_CMD_STOP_AUTO_READ_EX);  // tram type u8
            bb.Append((SByte)0); //par lenth as 0
            bb.Append((SByte)0);
            bb.Append(ENDMARK);
            bb.Append(CRCCalculator.Cal_CRC16(bb.GetByteArray()));
            m_bRcpReceivedPacket = false;
            if (Sio.Instance.Send(bb.GetByteArray()) == false)
            {
            }
        }
        /// <summary>
        /// Releases a sender spinning in SendBytePktNoMsg without any packet arriving.
        /// </summary>
        public void AbortRcpProtocol()
        {
            m_bRcpReceivedPacket = true;
        }

        /// <summary>
        /// Runs for each chunk Sio delivers. A packet can arrive in pieces, and one chunk can hold
        /// several packets, so bytes build up in m_oByteRxPkt between calls.
        /// </summary>
        private void SioDataReceived(object sender, byteEventArg e)
        {
            int nNumBytes = e.Data.Length;
            
            if (nNumBytes == 0) return;

            m_oByteRxPkt.Append(e.Data);
            // byte리스트 중에 패킷의 시작을 알리는 프리앰불이 시작하는 인덱스를 찾음.
            int pPreIdx = 0;
            // If no PREAMBLE is found, pPreIdx ends equal to the buffer length. The trim below
            // then keeps the empty range from there to the end, and the buffer is emptied.
            for (pPreIdx = 0; pPreIdx < m_oByteRxPkt.Length; pPreIdx++)
            {
                if (m_oByteRxPkt.GetAt(pPreIdx) == PREAMBLE) 
                {
                    break;
                }
            }

            // 패킷보다 먼저 되돌아오는 리턴이 있는경우
            // 패킷이 시작하는 인덱스부터 남김.
            if (pPreIdx != 0)
            {
                // Drops the bytes ahead of the preamble. For example, a buffer of 0x00 0x00 0xBB
                // ... keeps everything from index 2 on.
                ByteBuilder tmpArray = new ByteBuilder();
                tmpArray.Append(m_oByteRxPkt.GetByteArray(pPreIdx, m_oByteRxPkt.Length - pPreIdx));

                m_oByteRxPkt.Clear();
                m_oByteRxPkt.Append(tmpArray.GetByteArray());
            }

            // 최소한 패킷 하나를 만들 수 있는지 확인하기 위해 byte리스트의 길이가 SPEC 이상임.
            while (m_oByteRxPkt.Length >= 8)
            {
                // 바이트 리스트에서 패킷을 분리하여 바이트 배열을 생성함.
                int parLen = (m_oByteRxPkt.GetAt(3) << 8) + m_oByteRxPkt.GetAt(4);

                if (m_oByteRxPkt.Length >= parLen + 8)
                {
                    // ENDMARK should sit three bytes from the packet end, before the two CRC
                    // bytes. For parLen 3 that is index 8. The CRC itself is not checked here.
                    if (m_oByteRxPkt.GetAt(parLen + 8 - 3) == ENDMARK)
                    {
                        // Any complete packet stops the timeout and releases a waiting sender,
                        // whatever its command or type.
                        this.RxCheckTimer.Stop();
                        m_bRcpReceivedPacket = true;

                        ByteBuilder msg = new ByteBuilder(m_oByteRxPkt.GetByteArray(0, parLen + 8));

                        // ParseRxData always returns true, so parsing continues with the bytes
                        // that remain.
                        if (Instance.ParseRxData(msg) == false)
                        {
                            m_oByteRxPkt.Clear();
                            return;
                        }

                        msg.Clear();

                        // Keeps only the bytes after this packet. The loop then tries to cut the
                        // next packet from them.
                        if(m_oByteRxPkt.Length -(parLen+8)>0)
                            msg.Append(m_oByteRxPkt.GetByteArray(parLen + 8, m_oByteRxPkt.Length - (parLen + 8)));
                        
                        m_oByteRxPkt.Clear();
                        m_oByteRxPkt.Append(msg.GetByteArray());
                    }
                    else
                    {
                        // A misplaced ENDMARK discards the whole buffer, including any later
                        // packets already received.
                        m_oByteRxPkt.Clear();
                    }
                }
                else // 패킷을 만들기 위한 스트링 길이가 작음.
                {
                    // Continue in next loop.
                    return;
                }
            }
        }
        public event EventHandler<byteEventArg> RcpLogEventReceived ;       
        /// <summary>
        /// A System.Timers.Timer, so Elapsed runs on a thread-pool thread rather than the sending
        /// thread.
        /// </summary>
        private System.Timers.Timer RxCheckTimer = new System.Timers.Timer();
        /// <summary>
        /// A timeout is reported to log handlers as the two bytes 0xFF 0xFF. The waiting sender is
        /// released and the timer is stopped.
        /// </summary>
        private void RxCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_bRcpReceivedPacket = true;
            if (RcpLogEventReceived != null)
            {
                byte[] buf = new byte[] { 0xFF, 0xFF };
                this.RxCheckTimer.Stop();

                // general packet
                RcpLogEventReceived(this, new byteEventArg(buf));
            }
            // This second Stop covers the case where no log handler is attached and the branch
            // above is skipped.
            this.RxCheckTimer.Stop();
        }

        /// <summary>
        /// Host-command echoes (type RCP_MSG_CMD) and unknown types are neither raised nor logged.
        /// Received packets are raised to RxRspParsed before they are logged.
        /// </summary>
        public bool ParseRxData(ByteBuilder bb)
        {
            byte nMsg = bb.GetAt(1);

            switch (nMsg)
            {
                case RCP_MSG_CMD:
                    break;
                case RCP_MSG_RSP:
                case RCP_MSG_NOTI:
                case RCP_MSG_TEST:
                case RCP_MSG_CAP:                    
                    this.ParseMsgRspType(bb);
                    this.RcpLog(bb);
                    break;
            }
            return true;
        }

        public event EventHandler<byteEventArg> RxRspParsed;
        /// <summary>
        /// Writes the packet to the Logger synchronously. Log handlers are started with
        /// BeginInvoke, so the receive or send thread does not wait for them.
        /// </summary>
        public void RcpLog(ByteBuilder bb)
        {
            byte[] pkt = bb.GetByteArray();

            Peldevia.Driver.Logger.Instance.LogWriteLine(pkt);

            if (RcpLogEventReceived != null)
                RcpLogEventReceived.BeginInvoke(this, new byteEventArg(pkt), null, null);
        }       

        /// <summary>
        /// Every branch raises RxRspParsed asynchronously with the whole packet, CRC included. The
        /// length is read again from bytes 3 and 4 for the dump copy.
        /// </summary>
        public void ParseMsgRspType(ByteBuilder bb)
        {
            byte[] pkt = bb.GetByteArray();

            int cmd = pkt[2];
            int length = (pkt[3] << 8) + pkt[4];
            switch (cmd)
            {              
                case RCP_CMD_SET_DOWNLOAD:
                    if (RxRspParsed != null)
                        RxRspParsed.BeginInvoke(this, new byteEventArg(pkt), null, null);
                    break;
                case RCP_CMD_SET_DUMP:
                    if (RxRspParsed != null)
                        RxRspParsed.BeginInvoke(this, new byteEventArg(pkt), null, null);
                    // Bounded three ways: the declared length, the 16-byte buffer, and the bytes
                    // actually present after the 5-byte header. For example, length 20 in a
                    // 28-byte packet copies min(20, 16, 23) = 16 bytes. Bytes past dumpLen keep
                    // their values from earlier dumps.
                    int dumpLen = Math.Min(length, Math.Min(dump_data.Length, pkt.Length - 5));
                    for (int i = 0; i < dumpLen; i++)
                    {
                        dump_data[i] = pkt[i + 5];
                    }
                    
                    break;               
                default:
                    if (RxRspParsed != null)
                        RxRspParsed.BeginInvoke(this, new byteEventArg(pkt), null, null);
                    break;                
            }
        }

        /// <summary>
        /// Returns the live array rather than a copy, so a later dump reply overwrites what the
        /// caller holds.
        /// </summary>
        public byte[] GetDump()
        {
            return dump_data;
        }

        /// <summary>
        /// Public state kept on the singleton for callers. Nothing shown in this class reads or
        /// writes these fields.
        /// </summary>
        public ushort uStartAdd = 0;
        public ushort uLength = 0;
        public bool Readlong_reportFlag = false;
        /// <summary>
        /// When true, SendBytePkt blocks until a packet, a timeout or AbortRcpProtocol sets
        /// m_bRcpReceivedPacket. When false, it sleeps for the given delay instead.
        /// </summary>
        public bool Wait_PacketReceived_Flag = false;
        public int _reg_ver;
    }
}
