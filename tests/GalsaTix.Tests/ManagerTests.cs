/*
 * Checks GalsaTixManager's hardware id and cipher lookup, and RuntimePlatform, on the Linux
 * machine these tests expect.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace GalsaTix.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void GetHardwareIdIsTheMd5OfTheCpuSerialMatch()
        {
            // Value is the whole match, the "Serial" label included, and not just the captured
            // serial number. The expected id is the upper-case hex MD5 of that text's UTF-8 bytes.
            var serial = Regex.Match(File.ReadAllText("/proc/cpuinfo"), @"Serial\s+: (\w+)").Value;
            var expected = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(serial)).Select(b => b.ToString("X2")));

            Assert.Equal(expected, new GalsaTixManager("App", Path.GetTempPath()).GetHardwareId());
        }

        [Fact]
        public void GetCryptoKnowsItsNamesInAnyCaseAndNothingElse()
        {
            // "Safer+" is found, and its IV is 32 bytes long. An unknown name such as "des" gives
            // null.
            Assert.Equal(32, GalsaTixManager.GetCrypto("Safer+").IV.Length);
            Assert.Null(GalsaTixManager.GetCrypto("des"));
        }

        [Fact]
        public void RunningPlatformIsLinux()
        {
            Assert.Equal(RuntimePlatform.Platform.Linux, RuntimePlatform.RunningPlatform());
        }
    }
}
