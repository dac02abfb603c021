/*
 * Runs one startup check. With no arguments it asks the firmware through DCHU for a control-center
 * style, keeps it in the static oSDStyle field and in app settings, then checks for FnKey and CC40
 * processes in the active console session and writes in-log entries naming executables. Main reads
 * oSDStyle directly, so the style lookup must run before the session checks.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Launcher
{
    static class Program
    {

        public enum OSDStyle
        {
            CC30,
            CC40_Style_1,
            CC40_Style_2
        }

        static OSDStyle oSDStyle = OSDStyle.CC40_Style_1;


        [DllImport("kernel32.dll")]
        static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            string StartupPath = System.Windows.Forms.Application.StartupPath;
            // Replaces every "Launcher" in the path, so "...\Launcher" becomes "...\FnKey".
            StartupPath = StartupPath.Replace("Launcher", "FnKey");

            // Written on every run, with or without arguments.
            DebugLog.WriteDbgLog2Inlog("w_arg254^" + StartupPath + "\\cc30wk.exe 0x0020");

            if (args.Length == 0)
            {
                

                // The return value is discarded, and the style is read back from oSDStyle.
                GetControlCenterUI_Style();
                //开机先检查CC40启动项，不然如果CC40有启动，却没有读到style, FnKey会关不掉
                if (IsFnKeyExistInCurrentSession())
                {
                    // With the CC30 style and FnKey running, nothing further happens.
                    if (oSDStyle == OSDStyle.CC40_Style_1 || oSDStyle == OSDStyle.CC40_Style_2)
                    {
                        DebugLog.WriteDbgLog2Outlog("fnkey exist");
                        if (IsCC40ExistInCurrentSession() == false)
                        {
                            // Writes two entries 100 ms apart, then returns without further
                            // checks.
                            DebugLog.WriteDbgLog2Inlog("w_arg253^" + System.Windows.Forms.Application.StartupPath + "\\TPStatus.exe 0");
                            Thread.Sleep(100);
                            DebugLog.WriteDbgLog2Inlog("w_arg254^" + StartupPath + "\\CC40\\CC40.exe");
                            return;
                        }
                        else
                        {
                            DebugLog.WriteDbgLog2Outlog("CC40 exist");
                        }
                    }
                }
                else
                {
                    // Writes an entry naming FnKey.exe in the FnKey folder.
                    DebugLog.WriteDbgLog2Outlog("fnkey not exist");
                    DebugLog.WriteDbgLog2Inlog("w_arg254^" + StartupPath + "\\FnKey.exe");
                }
            }

           
        }

        private static OSDStyle GetControlCenterUI_Style()
        {
            bool CC40_CCbit = false;


            // The result of command 70 is discarded.
            DCHU.GetWMI(70);


            // >> binds tighter than &, so this is (value >> 11) & 1; 0x0800 gives 1.
            if ((DCHU.GetWMI(16) >> 11 & 1) == 1) //BIT11判断CC40功能键
            {
                CC40_CCbit = true;
            }
            else
            {
                CC40_CCbit = false;
            }

            byte[] buffer = new byte[256];
            byte[] o_buffer = new byte[256];

            // The request carries only byte 0. Reply byte 0 picks the style: 0 gives Style_1 and 2
            // gives Style_2, both only when the bit is set. Anything else gives CC30.
            buffer[0] = 0x23;
            DCHU.SetWMIPackageEx(4, buffer, ref o_buffer);
            if (o_buffer[0] == 0 && CC40_CCbit != false)
            {
                oSDStyle = OSDStyle.CC40_Style_1;
            }
            else if (o_buffer[0] == 2 && CC40_CCbit != false)
            {
                oSDStyle = OSDStyle.CC40_Style_2;
            }
            else
            {
                oSDStyle = OSDStyle.CC30;
            }

            DebugLog.WriteDbgLog2Outlog("Launcher, CC Style=" + oSDStyle.ToString() + ", SupportCCfunction=" + CC40_CCbit.ToString());

            // The enum values are CC30 = 0, Style_1 = 1 and Style_2 = 2. Length 1 writes only the
            // first of the four bytes, which is the value on little-endian, at page 1, offset
            // 0x2d.
            byte[] temp_App = BitConverter.GetBytes((int)oSDStyle);
            DCHU.WriteAppSettings(1, 0x2d, 0x01, temp_App);

            return oSDStyle;


        }

        /// <summary>
        /// The result is true if any process with this name has the active console session's id;
        /// the loop does not stop early.
        /// </summary>
        private static bool IsFnKeyExistInCurrentSession()
        {
            bool ret = false;
            uint SessionId;
            SessionId = WTSGetActiveConsoleSessionId();

            Process[] pros = Process.GetProcessesByName("FnKey");
            foreach (Process pc in pros)
            {
                if (pc.SessionId == SessionId)
                {
                    ret = true;
                }
            }
            return ret;
        }

        private static bool IsCC40ExistInCurrentSession()
        {
            bool ret = false;
            uint SessionId;
            SessionId = WTSGetActiveConsoleSessionId();

            Process[] pros = Process.GetProcessesByName("CC40");//通过进程名
            foreach (Process pc in pros)
            {
                if (pc.SessionId == SessionId)
                {
                    ret = true;
                }
            }
            return ret;
        }

    }
}
