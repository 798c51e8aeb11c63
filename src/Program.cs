using System;
using System.Globalization;
using System.Threading.Tasks;

namespace TalnoVel
{
    internal class Program
    {
        private static readonly string[] StateNames = { "NONE", "LINKING", "LINKED", "DISLINKED", "NOTIFIED" };

        /// <summary>
        /// Links to the BLE MIDI device at the address given as AA:BB:CC:DD:EE:FF (colons optional),
        /// prints its states and data until Enter, then dislinks. Exit code 0 when it linked, 1 when
        /// the link failed, 2 for a missing or malformed address.
        /// </summary>
        internal static async Task<int> Main(string[] args)
        {
            UInt64 addr = 0;
            string hex = args.Length > 0 ? args[0].Replace(":", "") : "";
            if (hex.Length != 12 || !UInt64.TryParse(hex, NumberStyles.AllowHexSpecifier, null, out addr))
            {
                Console.WriteLine("usage: TalnoVel AA:BB:CC:DD:EE:FF");
                return 2;
            }

            MidiDevice device = new MidiDevice();
            device.addr = addr;
            device.address = BleMidiScan.BleAddr2Str(addr);
            BleMidiDevice bleMidiDevice = new BleMidiDevice(device);
            bleMidiDevice.OnBleMidiStateChangedEvent += (d, status) => Console.WriteLine(string.Format("{0} state:{1}", d.address, StateNames[status]));
            bleMidiDevice.OnBleMidiDataReceivedEvent += (d, data) => Console.WriteLine(string.Format("{0} data:{1}", d.address, BitConverter.ToString(data)));
            if (!await bleMidiDevice.LinkAsync())
            {
                return 1;
            }

            Console.ReadLine();
            Console.WriteLine("DislinkAsync:" + await bleMidiDevice.DislinkAsync());
            return 0;
        }
    }
}
