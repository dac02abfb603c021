/*
 * Checks DCHU's calls against a firmware state file that each test gets fresh from
 * Path.GetTempFileName. The file's path reaches DCHU through the INSYDEDCHU_STATE environment
 * variable, which the constructor sets, and Dispose deletes the file again.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// DCHU's public calls, in this process, on a firmware state file of each test's own.
    /// </summary>
    public class DCHUTests : IDisposable
    {
        readonly string state = Path.GetTempFileName();
        readonly DCHU dchu = new DCHU();

        public DCHUTests()
        {
            Environment.SetEnvironmentVariable("INSYDEDCHU_STATE", state);
        }

        public void Dispose()
        {
            File.Delete(state);
        }

        [Fact]
        public void SetWMISendsSubCommandInTheHighByte()
        {
            // Sub-command 5 and data 0x1234 are expected to read back as 0x05001234, with 5 in
            // bits 24 to 31 above the data.
            Assert.Equal(1, dchu.SetWMI(20, 5, 0x1234));
            Assert.Equal(0x05001234, DCHU.GetWMI(20));
            // 256 does not fit in that byte, so the call is expected to return 0.
            Assert.Equal(0, dchu.SetWMI(20, 256, 0x1234));
        }

        [Fact]
        public void SetH2RAMKeepsTheBitsOutsideMask()
        {
            // A worked run: 0xF0 under mask 0xF0 gives 0xF0, then 0x05 under mask 0x0F keeps the
            // high nibble (0xF5), then 0 under 0xF0 clears it (0x05).
            dchu.SetH2RAM(0x30, 0xF0, 0xF0);
            dchu.SetH2RAM(0x30, 0x05, 0x0F);
            Assert.Equal(0xF5u, dchu.GetH2RAM(0x30));
            dchu.SetH2RAM(0x30, 0, 0xF0);
            Assert.Equal(0x05u, dchu.GetH2RAM(0x30));
        }

        [Fact]
        public void WriteECRAMKeepsTheBitsOutsideMask()
        {
            dchu.Write_ECRAM(0x631, 0xF0, 0xFF);
            dchu.Write_ECRAM(0x631, 0x05, 0x0F);
            // Reading two bytes also shows that the neighbour at 0x632 stays zero.
            Assert.Equal(new byte[] { 0xF5, 0x00 }, dchu.Read_ECRAM(0x631, 2));
        }

        [Fact]
        public void GetECVersionSkipsPart0AndCutsAtDollar()
        {
            Firmware.Poke(state, Firmware.EcVersion, Encoding.ASCII.GetBytes("9.99.07.05$123456789"));
            // Neither the leading "9" nor anything from '$' on appears in the expected result.
            Assert.Equal("1.07.05", dchu.GetECVersion());
        }

        [Fact]
        public void AppSettingsReadBackWhatIsWritten()
        {
            Assert.Equal(1, DCHU.WriteAppSettings(2, 0x10, 3, new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, dchu.ReadAppSettings(2, 0x10, 3));
            // A zero length is expected to return 0.
            Assert.Equal(0, DCHU.WriteAppSettings(2, 0x10, 0, new byte[0]));
        }
    }
}
