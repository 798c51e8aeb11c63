/*
 * Plain data holder for a BLE device's name, address and signal strength.
 */
using System;

namespace TalnoVel
{
    public class MidiDevice
    {
        public string name;
        public string address;
        public UInt64 addr;
        public Int16 rssi;
    }
}
