/*
 * Wraps the native command calls of InsydeDCHU.dll in managed helpers that send integer command
 * codes with byte buffers. When a call throws, the helpers catch it and return 0 or a zero-filled
 * buffer. SetH2RAM and GetH2RAM first select an index with command 107. The EC helpers build
 * 256-byte request packets, send them with command 4 through SetWMIPackageEx, and read the reply
 * from its output array.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;


namespace Launcher
{
    public class DCHU
    {
        #region SysDll
        /// <summary>
        /// Each ref byte parameter receives element 0 of a managed array, so the native call works
        /// on that array's storage.
        /// </summary>
        [DllImport("InsydeDCHU.dll")]
        public static extern int GetDCHU_Data_Integer(int command, ref int data);

        [DllImport("InsydeDCHU.dll")]
        public static extern int SetDCHU_Data(int command, byte[] buffer, int length);

        [DllImport("InsydeDCHU.dll")]
        public static extern int SetDCHU_DataEx(int command, byte[] buffer, int length, ref byte OutputBuffer);

        [DllImport("InsydeDCHU.dll")]
        public static extern int GetDCHU_Data_Buffer(int command, ref byte buffer);

        [DllImport("InsydeDCHU.dll")]
        public static extern int ReadAppSettings(int page, int offset, int length, ref byte buffer);

        [DllImport("InsydeDCHU.dll")]
        public static extern int WriteAppSettings(int page, int offset, int length, ref byte buffer);
        #endregion

        public readonly BackgroundWorker backgroundWorker1 = new BackgroundWorker();

        /// <summary>
        /// Any exception from setting Source or Log is caught, and its message is written through
        /// outlog.
        /// </summary>
        public DCHU()
        {
            inlog = new EventLog();
            outlog = new EventLog();
            try

            {
                outlog.Source = "PowerBIOSServer_Out";
                outlog.Log = "OutLog";

                inlog.Source = "PowerBiosServerSource";
                inlog.Log = "PowerBiosServerLog";
            }

            catch (Exception ex)
            {
                outlog.WriteEntry(ex.Message);

            }

        }

        EventLog inlog;
        EventLog outlog;

        
        /// <summary>
        /// Returns what the native call left in tmp. Its return code is discarded, and a thrown
        /// call yields 0, the same as a real zero.
        /// </summary>
        public static int GetWMI(int command)
        {
            int tmp = 0;
            try
            {
                GetDCHU_Data_Integer(command, ref tmp);
            }

            catch { }

            return tmp;
        }

        /// <summary>
        /// A length of 0 makes buffer[0] throw inside the try, so the caller gets an empty array.
        /// </summary>
        public byte[] ReadAppSettings(int page, int offset, int length)
        {
            byte[] buffer = new byte[length];
            try
            {
                ReadAppSettings(page, offset, length, ref buffer[0]);
            }
            catch { }

            return buffer;
        }

        /// <summary>
        /// An empty or null buffer makes buffer[0] throw inside the try, so the method returns 0.
        /// </summary>
        public static int WriteAppSettings(int page, int offset, int length, byte[] buffer)
        {
            int ret;

            try
            {
                ret = WriteAppSettings(page, offset, length, ref buffer[0]);
            }
            catch
            {
                return 0;
            }

            return ret;
        }





        /// <summary>
        /// GetBytes replaces the 256-byte array with 4 bytes in machine order (on little-endian,
        /// 0x12345678 becomes 78 56 34 12). The method returns 1 unless something throws, whatever
        /// the native call returns.
        /// </summary>
        public int SetWMI(int command, uint data)
        {
            byte[] buffer = new byte[256];

            try
            {
                buffer = BitConverter.GetBytes(data);																											
                SetDCHU_Data(command, buffer, buffer.Length);							
                DebugLog.WriteDbgLog2Outlog("Set WMI=" + command.ToString() + "  Data=" + data.ToString() );
            }

            catch
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Byte 3 is overwritten with SubCommand, so data 5 with SubCommand 2 sends 05 00 00 02 on
        /// little-endian. A SubCommand outside 0..255 makes Convert.ToByte throw before anything is
        /// sent, and 0 is returned.
        /// </summary>
        public int SetWMI(int command, int SubCommand, uint data)
        {
            byte[] buffer = new byte[256];

            try
            {
                buffer = BitConverter.GetBytes(data);																											
                buffer[3] = Convert.ToByte(SubCommand);											
                SetDCHU_Data(command, buffer, buffer.Length);							
                DebugLog.WriteDbgLog2Outlog("Set WMI=" + command.ToString() + "  SubCMD=" +  SubCommand.ToString() + "  Data=" + data.ToString() );
            }

            catch
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// The native return code is only logged. The caller always gets the 256-byte buffer, zero
        /// where nothing was written.
        /// </summary>
        public byte[] GetWMIPackage(int command)
        {
            byte[] buffer = new byte[256];
            try
            {
                int tmp = GetDCHU_Data_Buffer(command, ref buffer[0]);
                DebugLog.WriteDbgLog2Outlog("GetWMI Package CMD=" + command.ToString() + "  result=" + tmp.ToString()  );
            }

            catch { }

            return buffer;
        }

        public int SetWMIPackage(int command, byte[] buffer)
        {
            int ret = 0;
            try
            {
                ret = SetDCHU_Data(command, buffer, buffer.Length);
                DebugLog.WriteDbgLog2Outlog("SetWMI Package CMD=" + command.ToString() + " buffer[0]=" + buffer[0].ToString() );
            }
            catch
            {
                DebugLog.WriteDbgLog2Outlog("SetWMI Package CMD=" + command.ToString() + " buffer[0]=" + buffer[0].ToString() + " :error=" + ret.ToString() );
                return 0;
            }

            return ret;
        }


        /// <summary>
        /// Read-modify-write: Index goes out with command 107 first, then byte 0 of the 115 package
        /// is read as the current value and the result is written with 117.
        /// </summary>
        public void SetH2RAM(uint Index, uint Data, uint Mask)

        {
            uint OriData = 0;
            SetWMI(107, Index);
            OriData = GetWMIPackage(115)[0];

            uint Input = 0;
            // Data 0 clears the masked bits: OriData 0xFF with Mask 0x0F gives 0xF0.
            if (Data == 0)
            {
                Input = OriData & (~Mask);
            }
            else
            {
                uint Del = 0;
                //mask位反转
                Mask = ~Mask;
                // Keeps bits outside Mask and ORs in Data, so OriData 0xF0, Mask 0x0F, Data 0x05
                // gives 0xF5. Data bits outside Mask are set too.
                Del = OriData & Mask;
                Input = Data | Del;
            }

            SetWMI(117, Input);

        }

        /// <summary>
        /// Only reply byte 0 is returned, so the value lies in 0..255.
        /// </summary>
        public uint GetH2RAM(uint Index)

        {
            SetWMI(107, Index);
            return GetWMIPackage(115)[0];

        }

        /// <summary>
        /// Request layout: byte 0 is 1, bytes 1–2 hold the index high then low (0x631 gives 0x06,
        /// 0x31), byte 3 holds the count and byte 6 holds 0xB1. The reply is copied from
        /// o_buffer[1] on, and an unchecked failure leaves those bytes zero.
        /// </summary>
        public byte[] Read_ECRAM(uint index, byte length)
        {
            byte[] buffer = new byte[256];
            byte[] o_buffer = new byte[256];

            byte[] retBuffer = new byte[length];

            buffer[0] = 0x01;
            buffer[1] = (byte)((index >> 8) & 0xff);
            buffer[2] = (byte)(index & 0xff);
            buffer[3] = length;
            buffer[4] = 0;
            buffer[5] = 0x0;
            buffer[6] = 0xB1;

            SetWMIPackageEx(4, buffer, ref o_buffer);
            for (int i = 0; i < length; i++)
            {
                retBuffer[i] = o_buffer[1 + i];
            }
            return retBuffer;
        }


        public void Write_ECRAM(uint index, uint Data, uint Mask)
        {
            byte[] bData = Read_ECRAM(index, 2);

            // Combines the two bytes little-endian and ORs in Data. Then ANDing with ~Mask | Data
            // keeps bits outside Mask: 0x003C with Data 0x01 and Mask 0x0F gives 0x3D, then 0x31.
            uint ecdata = (uint)((bData[0] + (bData[1] << 8)) | Data);


            uint val = ~Mask | Data;
            ecdata &= val;
            byte[] buffer = new byte[256];
            byte[] o_buffer = new byte[256];
            // Same layout as Read_ECRAM, but with count 1, the value's low and high bytes in bytes
            // 4–5, and 0xB2 in byte 6.
            buffer[0] = 0x01;
            buffer[1] = (byte)((index >> 8) & 0xff);
            buffer[2] = (byte)(index & 0xff);
            buffer[3] = 1;
            buffer[4] = (byte)(ecdata & 0xff);
            buffer[5] = (byte)(ecdata >> 8);
            buffer[6] = 0xB2;

            SetWMIPackageEx(4, buffer, ref o_buffer);

        }

        /// <summary>
        /// The length is always 256 whatever buffer.Length is, and each call site passes 256-byte
        /// arrays. The reply lands in o_buffer in place.
        /// </summary>
        public static int SetWMIPackageEx(int command, byte[] buffer, ref byte[] o_buffer)
        {
            int ret = 0;
            try
            {
                ret = SetDCHU_DataEx(command, buffer, 256, ref o_buffer[0]);
                DebugLog.WriteDbgLog2Outlog("SetWMIPackageEx CMD=" + command.ToString() + " buffer[0]=" + buffer[0].ToString());
            }
            catch
            {
                DebugLog.WriteDbgLog2Outlog("SetWMIPackageEx CMD=" + command.ToString() + " buffer[0]=" + buffer[0].ToString() + " *** error=" + ret.ToString());
                return 0;
            }

            return ret;
        }
        public string GetECVersion()
        {
            byte[] buffer = new byte[256];
            byte[] o_buffer = new byte[256];

            byte[] byt = new byte[24];

            string MainVersion = "1.";

            buffer[0] = 1;
            buffer[1] = 0;
            buffer[2] = 0;
            buffer[3] = 0;
            buffer[4] = 0;
            buffer[5] = 0x0;
            buffer[6] = 0xDE;
            // This first reply is overwritten by the next request before anything reads it.
            SetWMIPackageEx(4, buffer, ref o_buffer);

            buffer[0] = 1;
            buffer[1] = 1;
            buffer[2] = 0;
            buffer[3] = 0;
            buffer[4] = 0;
            buffer[5] = 0x0;
            buffer[6] = 0xDE;
            SetWMIPackageEx(4, buffer, ref o_buffer);
            // Requests with byte 1 set to 1, 2 and 3 each copy reply bytes 1..5, filling
            // byt[0..14]. byt[15..23] stay zero.
            byt[0] = o_buffer[1];
            byt[1] = o_buffer[2];
            byt[2] = o_buffer[3];
            byt[3] = o_buffer[4];
            byt[4] = o_buffer[5];

            buffer[0] = 1;
            buffer[1] = 2;
            buffer[2] = 0;
            buffer[3] = 0;
            buffer[4] = 0;
            buffer[5] = 0x0;
            buffer[6] = 0xDE;

            SetWMIPackageEx(4, buffer, ref o_buffer);
            byt[5] = o_buffer[1];
            byt[6] = o_buffer[2];
            byt[7] = o_buffer[3];
            byt[8] = o_buffer[4];
            byt[9] = o_buffer[5];


            buffer[0] = 1;
            buffer[1] = 3;
            buffer[2] = 0;
            buffer[3] = 0;
            buffer[4] = 0;
            buffer[5] = 0x0;
            buffer[6] = 0xDE;
            SetWMIPackageEx(4, buffer, ref o_buffer);
            byt[10] = o_buffer[1];
            byt[11] = o_buffer[2];
            byt[12] = o_buffer[3];
            byt[13] = o_buffer[4];
            byt[14] = o_buffer[5];

            // Prefixes "1.", cuts at the first '$' and trims NULs from both ends, so reply text
            // "4A$" gives "1.4A".
            return (MainVersion + Encoding.ASCII.GetString(byt)).Split('$')[0].Trim('\0');

        }
        /// <summary>
        /// Reads three bytes from 0x631 and only logs them. ToString(b, 16) adds no leading zero,
        /// so 5 logs as 0x5.
        /// </summary>
        public void GetECoff()
        {
            byte[] APBAT_If_Data = Read_ECRAM(0x631, 3);
            DebugLog.WriteDbgLog2Outlog("EC GetOff\n0x631 Data=0x" + Convert.ToString(APBAT_If_Data[0], 16) + "\n0x632 Data= 0x" + Convert.ToString(APBAT_If_Data[1], 16) + "\n0x633 Data=0x" + Convert.ToString(APBAT_If_Data[2], 16));
        }
    }
}
