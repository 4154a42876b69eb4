/*
 * Produces a machine identifier by reading a platform-specific serial and hashing it with
 * Crypto.Md5. On Linux the serial is the CPU serial line from /proc/cpuinfo, on macOS it is the
 * platform serial reported by ioreg, and elsewhere it is the volume serial of the given drive
 * root, queried through wmic.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GalsaTix
{
  [Obfuscation]
  internal static class HardwareInfo
  {
    public static string GetDriveUId(string root)
    {
      // root is used only on the Windows branch, but null is rejected on every platform.
      if(root == null)
        throw new ArgumentNullException(nameof(root));

      string driveId;

      if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        driveId = ReadDebianCpuSerial();

      else if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        driveId = ReadMacSerial();

      else 
        driveId = GetDriveId(root);

      return Crypto.Md5(driveId);
    }
    private static string GetDriveId(string root)
    {
      try
      {
        // Trimming spaces and slashes turns a root such as "C:\" into "C:"; any exception in the
        // lookup gives null.
        root = root.Trim(' ', '\\', '/');

        return GetSerialNumberFromDriveLetter(root);
      }
      catch { }
      return null;
    }
    private static string GetSerialNumberFromDriveLetter(string driveLetter)
    {
      driveLetter = driveLetter.ToUpper();
      // A bare letter gets its colon, e.g. "d" becomes "D:", so the pattern in
      // MatchDriveLetterWithSerial can match.
      if (!driveLetter.Contains(":")) driveLetter += ":";
      string diskSerial = MatchDriveLetterWithSerial(driveLetter);
      return diskSerial;
    }

    private static string ReadDebianCpuSerial()
    {
      // m.Value is the whole match, so the hashed id includes the "Serial" label text as well as
      // the value.
      var m = Regex.Match(File.ReadAllText("/proc/cpuinfo"), @"Serial\s+: (\w+)");
      if (m.Value == null)
        throw new Exception("Failed to parse serial");
      return m.Value;
    }
    private static string ReadMacSerial()
    {
      string serialNumber;
      using (Process p = new Process())
      {
        Regex r = new Regex(@"""IOPlatformSerialNumber"" = ""(\S+)""");

        p.StartInfo = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-c IOPlatformExpertDevice");
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.Start();

        // If ioreg prints no matching line, Captures is empty and indexing it throws out of
        // GetDriveUId.
        serialNumber = r.Match(p.StandardOutput.ReadToEnd()).Groups[1].Captures[0].Value;
        p.WaitForExit();
      }

      return serialNumber;
    }
    private static string MatchDriveLetterWithSerial(string driveLetter)
    {
      // Anything but one letter and a colon returns an empty string without starting a process.
      if (!Regex.IsMatch(driveLetter, "^[A-Z]:$"))
        return string.Empty;

      string serialNumber;
      using (Process p = new Process())
      {
        Regex r = new Regex("[A-z0-9]+");

        p.StartInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/C wmic logicaldisk where Caption=\"" + driveLetter + "\" get \"VolumeSerialNumber\"");
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardOutput = true;
        p.Start();

        string strRes = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // With the header word removed, the serial is the first alphanumeric run in the output.
        serialNumber = r.Match(strRes.Replace("VolumeSerialNumber", "")).Value;
      }

      return serialNumber;
    }
    private static string ParseSerialFromDeviceId(string deviceId)
    {
      return deviceId;
    }
    private static string GetValueInQuotes(string inValue)
    {
      int i = 0, j = 0;

      // Returns the text between the first two double quotes, e.g. a "xy" b gives xy; with fewer
      // than two quotes Substring gets a negative length and throws.
      i = inValue.IndexOf("\"");
      j = inValue.IndexOf("\"", i + 1);

      return inValue.Substring(i + 1, j - i - 1);
    }

  }
}
