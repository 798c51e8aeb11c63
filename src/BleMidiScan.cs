using System;
using System.Linq;

namespace TalnoVel
{
    internal class BleMidiScan
    {
        /// <summary>
        /// The 48-bit Bluetooth address as text, AA:BB:CC:DD:EE:FF, most significant byte first.
        /// </summary>
        public static string BleAddr2Str(UInt64 addr)
        {
            string hex = addr.ToString("X12");
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }
    }
}
