using System;
using System.IO;

namespace GalsaTix
{
    public static class RuntimePlatform
    {
        public enum Platform { Windows = 0, Linux = 1, Mac = 2 }
        public static Platform RunningPlatform()
        {
            switch (Environment.OSVersion.Platform)
            {
                // Unix is reported as Mac only when all four folders exist; otherwise it is Linux.
                case PlatformID.Unix:
                    // Well, there are chances MacOSX is reported as Unix instead of MacOSX.
                    // Instead of platform check, we'll do a feature checks (Mac specific root folders)
                    if (Directory.Exists(Serifis.SI_01D6) && Directory.Exists(Serifis.SI_01EF) && Directory.Exists(Serifis.SI_01F6) && Directory.Exists(Serifis.SI_0213))
                        return Platform.Mac;
                    else
                        return Platform.Linux;

                case PlatformID.MacOSX:
                    return Platform.Mac;

                // Every other PlatformID value maps to Windows.
                default:
                    return Platform.Windows;
            }

        }
    }
}
