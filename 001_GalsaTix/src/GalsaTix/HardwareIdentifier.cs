/*
 * Builds two hardware fingerprints from WMI and platform data. GetMachineId joins several WMI
 * property values from GetProcessorId, GetBiosId, GetDiskId, GetBaseBoardId and GetNetworkId with
 * other string values in between. It hashes the result with MD5, renders it as grouped uppercase
 * hex and caches it in a static field. GetHardwareId picks one source per platform instead: a
 * regex match over a file's text on Linux, or a regex over a child process's output on Mac. On
 * other platforms it uses a disk property found through two WMI queries keyed by the given drive,
 * and passes that source to Crypto.Md5.
 */
namespace GalsaTix
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;

    [Obfuscation(Exclude=true)]
    internal static class HardwareIdentifier
    {
        /// <summary>
        /// Cached fingerprint. An empty string means it has not been computed yet; once set, it is
        /// returned unchanged for the rest of the process.
        /// </summary>
        private static string _machineId = string.Empty;

        internal static string GetMachineId()
        {
            // The hash of any input is 16 bytes rendered as non-empty text, so after one
            // successful call the WMI queries are not repeated.
            if (string.IsNullOrEmpty(_machineId))
            {
                _machineId = Hash(f.ah.병() + GetProcessorId() + f.ah.벱() + GetBiosId() + f.ah.벳() + GetDiskId() + f.ah.벴() + GetBaseBoardId() + f.ah.볮() + GetNetworkId());
            }
            return _machineId;
        }

        public static string GetHardwareId(string drive)
        {
            // The drive argument is required on every platform, even on Linux and Mac where it is
            // not used.
            if (drive == null)
            {
                throw new ArgumentNullException(f.ah.변());
            }
            string id;
            // Any platform other than Linux or Mac takes the drive-based lookup.
            switch (RuntimePlatform.RunningPlatform())
            {
                case RuntimePlatform.Platform.Linux:
                    id = GetLinuxId();
                    break;

                case RuntimePlatform.Platform.Mac:
                    id = GetMacId();
                    break;

                default:
                    id = GetWindowsId(drive);
                    break;
            }
            // GetWindowsId returns null on any failure, so the value hashed here can be null.
            return Crypto.Md5(id);
        }

        private static string GetWindowsId(string drive)
        {
            // Any exception from the WMI lookups is swallowed and becomes a null result.
            try
            {
                // Strips spaces and slashes from both ends, so "C:\" becomes "C:". GetDriveSerial
                // then uppercases it and adds its suffix.
                drive = drive.Trim(new char[] { ' ', '\\', '/' });
                return GetDriveSerial(drive);
            }
            catch
            {
            }
            return null;
        }

        private static string GetLinuxId()
        {
            // Reads the whole file and keeps the text of the first regex match. A missing file
            // throws from File.ReadAllText.
            string input = Regex.Match(File.ReadAllText(f.ah.볱()), f.ah.봃()).Value;
            if (input == null)
            {
                throw new Exception(f.ah.봀());
            }
            return input;
        }

        private static string GetMacId()
        {
            string str;
            using (Process process = new Process())
            {
                Regex regex = new Regex(f.ah.볖());
                process.StartInfo = new ProcessStartInfo(f.ah.벾(), f.ah.봁());
                // Shell execution must be off for standard output to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // Takes the first capture of group 1. Output with no match makes Captures[0]
                // throw. The output is read to the end before WaitForExit, so a child that fills
                // the pipe cannot block the wait.
                str = regex.Match(process.StandardOutput.ReadToEnd()).Groups[1].Captures[0].Value;
                process.WaitForExit();
            }
            return str;
        }

        /// <summary>
        /// Scans the first query's results, each holding two reference strings. When the first
        /// reference's delimited text equals the normalized drive, it runs a second query and
        /// returns a property of the device whose identifier equals a prefix plus text taken from
        /// the second reference.
        /// </summary>
        private static string FindDiskSerial(string drive)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(f.ah.벰());
            foreach (ManagementObject mgmt in searcher.Get())
            {
                string pnpDeviceId = ExtractQuoted(mgmt[f.ah.봖()].ToString());
                // Keeps the delimited text before the first comma, drops its first six characters
                // and trims. Text shorter than six characters throws, and GetWindowsId turns that
                // into null.
                string devicePnpDeviceId = ExtractQuoted(mgmt[f.ah.봉()].ToString()).Split(new char[] { ',' })[0].Remove(0, 6).Trim();
                if (pnpDeviceId == drive)
                {
                    ManagementObjectSearcher search = new ManagementObjectSearcher(f.ah.봇());
                    foreach (ManagementObject device in search.Get())
                    {
                        if (device[f.ah.볣()].ToString() == (f.ah.볾() + devicePnpDeviceId))
                        {
                            return PassThrough(device[f.ah.벺()].ToString());
                        }
                    }
                }
            }
            // Reached when no drive, or no matching device, is found.
            return null;
        }

        private static string PassThrough(string value)
        {
            return value;
        }

        /// <summary>
        /// Returns the text between the first and second occurrences of the delimiter. Example with
        /// delimiter # and input a#bc#d: start=1, end=4, Substring(2, 2) gives "bc". With no
        /// delimiter at all, start and end are -1 and Substring throws.
        /// </summary>
        private static string ExtractQuoted(string value)
        {
            int start = 0;
            int end = 0;
            start = value.IndexOf(f.ah.볂());
            end = value.IndexOf(f.ah.볂(), start + 1);
            return value.Substring(start + 1, (end - start) - 1);
        }

        private static string GetDriveSerial(string drive)
        {
            // The suffix is appended only when it appears nowhere in the uppercased string.
            drive = drive.ToUpper();
            if (!drive.Contains(f.ah.볒()))
            {
                drive = drive + f.ah.볒();
            }
            return FindDiskSerial(drive);
        }

        /// <summary>
        /// The string is hashed as ASCII bytes, so each non-ASCII character becomes '?' first.
        /// Inputs that differ only in such characters hash the same.
        /// </summary>
        private static string Hash(string value)
        {
            return ToHexString(Services.InternalCrypto.MD5.ComputeHash(Encoding.ASCII.GetBytes(value)));
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first, and puts the separator
        /// after every second byte except the last. Example: bytes 3F, A0, 01 give "3FA0", the
        /// separator, then "01". For the nibble 10, (10 - 10) + 0x41 is 'A'. Sixteen MD5 bytes give
        /// eight four-digit groups and seven separators.
        /// </summary>
        private static string ToHexString(IList<byte> bytes)
        {
            string str = string.Empty;
            for (int i = 0; i < bytes.Count; i++)
            {
                byte value = bytes[i];
                int low = value & 15;
                int high = (value >> 4) & 15;
                if (high > 9)
                {
                    str = str + ((char)((high - 10) + 0x41)).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    str = str + high.ToString(CultureInfo.InvariantCulture);
                }
                if (low > 9)
                {
                    str = str + ((char)((low - 10) + 0x41)).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    str = str + low.ToString(CultureInfo.InvariantCulture);
                }
                if (((i + 1) != bytes.Count) && (((i + 1) % 2) == 0))
                {
                    str = str + f.ah.봢();
                }
            }
            return str;
        }

        /// <summary>
        /// Returns the property from the first instance whose filter property equals a fixed value.
        /// Otherwise it returns the starting value of str, which callers compare against to detect
        /// "nothing found". A property that fails to read is skipped, but a failing filter read
        /// throws out of the method.
        /// </summary>
        private static string GetWmiValue(string wmiClass, string property, string filter)
        {
            string str = f.ah.봊();
            ManagementClass managementClass = new ManagementClass(wmiClass);
            foreach (ManagementBaseObject instance in managementClass.GetInstances())
            {
                if ((instance[filter].ToString() == f.ah.볶()) && (str == f.ah.봊()))
                {
                    try
                    {
                        str = instance[property].ToString();
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// Returns the property of the first instance that reads without error, or the starting
        /// value if none does.
        /// </summary>
        private static string GetWmiValue(string wmiClass, string property)
        {
            string str = f.ah.봊();
            ManagementClass managementClass = new ManagementClass(wmiClass);
            foreach (ManagementBaseObject instance in managementClass.GetInstances())
            {
                if (str == f.ah.봊())
                {
                    try
                    {
                        str = instance[property].ToString();
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// Tries properties of one WMI class in turn and returns the first that differs from the
        /// starting value. If the first two both fail, it uses a third or fourth and appends a
        /// fifth.
        /// </summary>
        private static string GetProcessorId()
        {
            string str = GetWmiValue(f.ah.봐(), f.ah.볩());
            if (str != f.ah.봊())
            {
                return str;
            }
            str = GetWmiValue(f.ah.봐(), f.ah.벻());
            if (str != f.ah.봊())
            {
                return str;
            }
            str = GetWmiValue(f.ah.봐(), f.ah.볣());
            if (str == f.ah.봊())
            {
                str = GetWmiValue(f.ah.봐(), f.ah.볫());
            }
            return (str + GetWmiValue(f.ah.봐(), f.ah.볼()));
        }

        private static string GetBiosId()
        {
            // Concatenates six properties of one class. A missing property contributes the
            // starting value rather than being skipped.
            return (((((GetWmiValue(f.ah.봝(), f.ah.볫()) + GetWmiValue(f.ah.봝(), f.ah.봣())) + GetWmiValue(f.ah.봝(), f.ah.볝())) + GetWmiValue(f.ah.봝(), f.ah.볗())) + GetWmiValue(f.ah.봝(), f.ah.별())) + GetWmiValue(f.ah.봝(), f.ah.벸()));
        }

        private static string GetBaseBoardId()
        {
            return (((GetWmiValue(f.ah.봡(), f.ah.볉()) + GetWmiValue(f.ah.봡(), f.ah.볫())) + GetWmiValue(f.ah.봡(), f.ah.벽())) + GetWmiValue(f.ah.봡(), f.ah.봂()));
        }

        private static string GetDiskId()
        {
            return (((GetWmiValue(f.ah.볥(), f.ah.볉()) + GetWmiValue(f.ah.볥(), f.ah.볫())) + GetWmiValue(f.ah.볥(), f.ah.볣())) + GetWmiValue(f.ah.볥(), f.ah.볗()));
        }

        private static string GetNetworkId()
        {
            // The only caller of the filtered overload: the value comes from the first instance
            // that passes the filter.
            return GetWmiValue(f.ah.볐(), f.ah.볔(), f.ah.볅());
        }
    }
}
