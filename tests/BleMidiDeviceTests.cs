/*
 * Runs BleMidiDevice against the Bluetooth classes declared in this program. Each test builds a
 * fresh peripheral at 0xAABBCCDDEEFF with one service and one notifying characteristic, makes it
 * the only device in range, and records every state and data event. A test then either breaks one
 * step of linking, or plays the peripheral's side through SendNotification and Disconnect, and
 * checks the states and bytes that come back. Because InRange and RadioOn are static, the
 * constructor resets both, and tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Xunit;

// The tests share the stand-in's devices in range.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalnoVel.Tests
{
    public class BleMidiDeviceTests
    {
        private const ulong Address = 0xAABBCCDDEEFF;
        private readonly GattCharacteristic characteristic = new GattCharacteristic(new Guid("7772e5db-3868-4112-a1a9-f2669d106bf3"), GattCharacteristicProperties.Notify);
        private readonly GattDeviceService service;
        private readonly BlePeripheral peripheral;
        private readonly MidiDevice device = new MidiDevice { addr = Address };
        private readonly BleMidiDevice bleMidiDevice;
        private readonly List<int> states = new List<int>();
        private readonly List<(MidiDevice, byte[])> received = new List<(MidiDevice, byte[])>();

        public BleMidiDeviceTests()
        {
            this.service = new GattDeviceService(new Guid("03b80e5a-ede8-4b33-a751-6ce34ec4c700"), this.characteristic);
            this.peripheral = new BlePeripheral(Address, this.service);
            // Clear first, because InRange is static: it may still hold the previous test's
            // peripheral, or one the static constructor added from BLE_PERIPHERAL.
            BlePeripheral.InRange.Clear();
            BlePeripheral.InRange[Address] = this.peripheral;
            // A "radio off" run leaves RadioOn false for every later test unless it is set back
            // here.
            BlePeripheral.RadioOn = true;
            this.bleMidiDevice = new BleMidiDevice(this.device);
            this.bleMidiDevice.OnBleMidiStateChangedEvent += (d, status) => this.states.Add(status);
            this.bleMidiDevice.OnBleMidiDataReceivedEvent += (d, data) => this.received.Add((d, data));
        }

        [Fact]
        public async Task LinkReportsEachStateUntilNotified()
        {
            Assert.True(await this.bleMidiDevice.LinkAsync());
            // NONE comes first in the list, so LinkAsync reports NONE before LINKING. DISLINKED
            // must not appear anywhere on a successful link.
            Assert.Equal(new[] { BleMidiDevice.BLE_MIDI_DEVICE_STATE_NONE, BleMidiDevice.BLE_MIDI_DEVICE_STATE_LINKING,
                BleMidiDevice.BLE_MIDI_DEVICE_STATE_LINKED, BleMidiDevice.BLE_MIDI_DEVICE_STATE_NOTIFIED }, this.states);
            Assert.Equal(BleMidiDevice.BLE_MIDI_DEVICE_STATE_NOTIFIED, this.bleMidiDevice.State);
        }

        [Theory]
        [InlineData("no device")]
        [InlineData("radio off")]
        [InlineData("unreachable")]
        [InlineData("access denied")]
        [InlineData("no notify")]
        [InlineData("descriptors failed")]
        [InlineData("write failed")]
        public async Task LinkFailsWithDislinkedLast(string fault)
        {
            // Each case breaks exactly one step. "no device" makes FromBluetoothAddressAsync give
            // null. "unreachable" fails the service query before anything connects. "no notify"
            // drops the Notify flag the link needs. The last two fail the descriptor read or the
            // configuration write.
            switch (fault)
            {
                case "no device": BlePeripheral.InRange.Clear(); break;
                case "radio off": BlePeripheral.RadioOn = false; break;
                case "unreachable": this.peripheral.GattStatus = GattCommunicationStatus.Unreachable; break;
                case "access denied": this.service.AccessStatus = DeviceAccessStatus.DeniedByUser; break;
                case "no notify": this.characteristic.CharacteristicProperties = GattCharacteristicProperties.None; break;
                case "descriptors failed": this.characteristic.DescriptorsStatus = GattCommunicationStatus.ProtocolError; break;
                case "write failed": this.characteristic.WriteStatus = GattCommunicationStatus.ProtocolError; break;
            }
            Assert.False(await this.bleMidiDevice.LinkAsync());
            // Only the last state is checked, since how far linking got, and so how many states
            // came before, differs with the fault.
            Assert.Equal(BleMidiDevice.BLE_MIDI_DEVICE_STATE_DISLINKED, this.states[this.states.Count - 1]);
        }

        [Fact]
        public async Task NotifiedBytesReachTheDataEventUnchanged()
        {
            await this.bleMidiDevice.LinkAsync();
            // SendNotification raises ValueChanged synchronously, so the next line sees the data
            // without waiting.
            this.characteristic.SendNotification(new byte[] { 0x80, 0x80, 0x90, 0x3C, 0x64 });
            // Assert.Single also proves one notification gives exactly one data event.
            var (sender, data) = Assert.Single(this.received);
            Assert.Same(this.device, sender);
            Assert.Equal(new byte[] { 0x80, 0x80, 0x90, 0x3C, 0x64 }, data);
        }

        [Fact]
        public async Task ConnectionDropReportsDislinkedAndLinksAgain()
        {
            await this.bleMidiDevice.LinkAsync();
            // Disconnect sets each connected client to Disconnected and raises
            // ConnectionStatusChanged at once, so State is already DISLINKED on the next line.
            this.peripheral.Disconnect();
            Assert.Equal(BleMidiDevice.BLE_MIDI_DEVICE_STATE_DISLINKED, this.bleMidiDevice.State);
            Assert.Equal(BleMidiDevice.BLE_MIDI_DEVICE_STATE_DISLINKED, this.states[this.states.Count - 1]);
            // Linking again on the same BleMidiDevice must reach NOTIFIED after a drop.
            Assert.True(await this.bleMidiDevice.LinkAsync());
            Assert.Equal(BleMidiDevice.BLE_MIDI_DEVICE_STATE_NOTIFIED, this.bleMidiDevice.State);
        }

        [Fact]
        public async Task DislinkTurnsNotificationsOff()
        {
            // With no link yet, DislinkAsync returns false.
            Assert.False(await this.bleMidiDevice.DislinkAsync());
            await this.bleMidiDevice.LinkAsync();
            Assert.True(await this.bleMidiDevice.DislinkAsync());
            Assert.Equal(GattClientCharacteristicConfigurationDescriptorValue.None, this.characteristic.ClientConfiguration);
            // ClientConfiguration is None after dislinking, so this notification is dropped and no
            // data event fires.
            this.characteristic.SendNotification(new byte[] { 0x80, 0x80, 0x90, 0x3C, 0x64 });
            Assert.Empty(this.received);
        }

        [Fact]
        public void AddressTextIsUpperCaseHexWithLeadingZeros()
        {
            Assert.Equal("AA:BB:CC:DD:EE:FF", BleMidiScan.BleAddr2Str(0xAABBCCDDEEFF));
            // "X12" pads 0xA01 to 000000000A01, which gives six pairs with leading zeros.
            Assert.Equal("00:00:00:00:0A:01", BleMidiScan.BleAddr2Str(0xA01));
        }

        [Fact]
        public async Task StartExitsTwoOnAMalformedAddressAndOneWhenTheLinkFails()
        {
            Assert.Equal(2, await Program.Main(new[] { "zz" }));
            // "zz" fails the 12-digit check and gives 2. The second address parses, but nothing is
            // in range at it, so the link fails and gives 1.
            Assert.Equal(1, await Program.Main(new[] { "AA:BB:CC:DD:EE:01" }));
        }
    }
}
