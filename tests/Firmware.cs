using System.IO;

namespace Launcher.Tests
{
    /// <summary>
    /// Sets up and reads the state file of the firmware stand-in, stubs/InsydeDCHU.c, at the
    /// offsets listed there.
    /// </summary>
    static class Firmware
    {
        public const int Command16 = 0x1000, AppSettingsPage1 = 0x10100, EcVersion = 0x40000, CcStyle = 0x40014;

        public static void Poke(string state, int offset, params byte[] bytes)
        {
            using (var f = new FileStream(state, FileMode.OpenOrCreate))
            {
                f.Position = offset;
                f.Write(bytes, 0, bytes.Length);
            }
        }

        public static int Peek(string state, int offset)
        {
            using (var f = File.OpenRead(state))
            {
                f.Position = offset;
                return f.ReadByte();
            }
        }
    }
}
