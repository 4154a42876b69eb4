/*
 * Computes the reflected CRC-32 of a file's bytes and returns it as lowercase hex. The constructor
 * builds a 256-entry lookup table once, and GetCrc32 folds each byte through it.
 */
using System;
using System.Globalization;
using System.IO;

namespace GalsaTix.Updates
{
    class CrcCalculator
    {
        private readonly uint[] _crc32Table;


        public CrcCalculator()
        {
            // 0xEDB88320 is the bit-reversed CRC-32 polynomial, so bits are processed
            // least-significant first.
            const uint crc32Polynomial = 0xedb88320;
            _crc32Table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint poly;
                uint crc = i;
                for (poly = 8; poly > 0; poly--)
                {
                    if ((crc & 1) == 1)
                    {
                        crc = (crc >> 1) ^ crc32Polynomial;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
                _crc32Table[i] = crc;
            }
        }

        public string GetCrc32(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            string result;
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                uint crc = 0xffffffff;
                // The buffer is the size of the whole file, so the first Read normally takes all
                // of it and the next Read returns 0. An empty file reads nothing, and ~0xFFFFFFFF
                // gives "0".
                var buffer = new byte[fileStream.Length];
                var bufferSize = (int)fileStream.Length;
                var readCount = fileStream.Read(buffer, 0, bufferSize);
                while (readCount > 0)
                {
                    for (int i = 0; i < readCount; i++)
                    {
                        // & binds tighter than ^, so the table index is buffer[i] ^ (crc & 0xff).
                        crc = ((crc >> 8) ^ _crc32Table[buffer[i] ^ crc & 0xff]);
                    }
                    readCount = fileStream.Read(buffer, 0, bufferSize);
                }
                var value = ~crc;
                // {0:x} drops leading zeros, so a CRC of 0x0000ABCD is written "abcd", not eight
                // digits.
                result = string.Format(CultureInfo.InvariantCulture, "{0:x}", value);
            }

            return result;
        }
    }
}
