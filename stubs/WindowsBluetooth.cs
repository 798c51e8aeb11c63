// Stand-in for the Windows Bluetooth LE stack (WinRT) and a BLE MIDI peripheral, for machines that
// have neither Windows nor a radio. It holds only the members that BleMidiDevice calls, with a plain
// Task<T> where Windows returns IAsyncOperation<T> and a byte[] where it hands an IBuffer.
// BlePeripheral is the peripheral's side: a test or the start puts a device in range with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(byte[] buffer, out byte[] value)
        {
            value = (byte[])buffer.Clone();
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    /// <summary>
    /// A BLE peripheral with its services, in range by address while it stands in InRange. When the
    /// environment variable BLE_PERIPHERAL names a file, the BLE MIDI peripheral that the file
    /// describes is in range from the start: first line its address, then one step a line, played
    /// about half a second apart once notifications are on: hex bytes sent as one notification, or
    /// "disconnect".
    /// </summary>
    public sealed class BlePeripheral
    {
        public static readonly Dictionary<ulong, BlePeripheral> InRange = new Dictionary<ulong, BlePeripheral>();
        public static bool RadioOn = true;
        internal readonly HashSet<BluetoothLEDevice> clients = new HashSet<BluetoothLEDevice>();

        public BlePeripheral(ulong address, params GattDeviceService[] services)
        {
            this.Address = address;
            this.Services = services;
        }

        public ulong Address { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
        public GattCommunicationStatus GattStatus { get; set; } = GattCommunicationStatus.Success;

        public void Disconnect()
        {
            foreach (var client in this.clients.ToArray())
            {
                client.SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
            }
        }

        static BlePeripheral()
        {
            string path = Environment.GetEnvironmentVariable("BLE_PERIPHERAL");
            if (!File.Exists(path))
            {
                return;
            }
            string[] lines = File.ReadAllLines(path);
            var characteristic = new GattCharacteristic(new Guid("7772e5db-3868-4112-a1a9-f2669d106bf3"), GattCharacteristicProperties.Notify);
            var peripheral = new BlePeripheral(Convert.ToUInt64(lines[0].Replace(":", ""), 16),
                new GattDeviceService(new Guid("03b80e5a-ede8-4b33-a751-6ce34ec4c700"), characteristic));
            InRange[peripheral.Address] = peripheral;
            characteristic.NotifyEnabled = () => Task.Run(async () =>
            {
                foreach (string step in lines.Skip(1))
                {
                    await Task.Delay(500);
                    if (step.Trim() == "disconnect")
                    {
                        peripheral.Disconnect();
                    }
                    else
                    {
                        characteristic.SendNotification(Convert.FromHexString(step.Replace(" ", "")));
                    }
                }
            });
        }
    }

    /// <summary>
    /// The client's object for one peripheral; its first successful GATT query connects it.
    /// </summary>
    public sealed class BluetoothLEDevice
    {
        private readonly BlePeripheral peripheral;
        private bool disposed;

        private BluetoothLEDevice(BlePeripheral peripheral)
        {
            this.peripheral = peripheral;
        }

        public ulong BluetoothAddress => this.peripheral.Address;
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            if (!BlePeripheral.RadioOn)
            {
                throw new InvalidOperationException("The Bluetooth radio is off.");
            }
            BlePeripheral peripheral;
            return Task.FromResult(BlePeripheral.InRange.TryGetValue(bluetoothAddress, out peripheral) ? new BluetoothLEDevice(peripheral) : null);
        }

        /// <summary>
        /// Always Allowed in this stub, while Windows reports the real consent state, which can be
        /// a denial.
        /// </summary>
        public Task<DeviceAccessStatus> RequestAccessAsync()
        {
            return Task.FromResult(DeviceAccessStatus.Allowed);
        }

        /// <summary>
        /// The cache mode is ignored here, while Windows reads its cache for Cached and queries the
        /// device for Uncached.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            var result = new GattDeviceServicesResult { Status = this.peripheral.GattStatus, Services = new GattDeviceService[0] };
            if (result.Status == GattCommunicationStatus.Success)
            {
                result.Services = this.peripheral.Services.Where(s => s.Uuid == serviceUuid).ToArray();
                this.peripheral.clients.Add(this);
                this.SetConnectionStatus(BluetoothConnectionStatus.Connected);
            }
            return Task.FromResult(result);
        }

        internal void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (!this.disposed && status != this.ConnectionStatus)
            {
                this.ConnectionStatus = status;
                this.ConnectionStatusChanged?.Invoke(this, null);
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            this.peripheral.clients.Remove(this);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }

    [Flags]
    public enum GattCharacteristicProperties { None = 0, Notify = 16 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattDescriptorsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        public byte[] CharacteristicValue { get; internal set; }
    }

    public sealed class GattDeviceService
    {
        private readonly GattCharacteristic[] characteristics;

        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            this.Uuid = uuid;
            this.characteristics = characteristics;
        }

        public Guid Uuid { get; }
        public DeviceAccessStatus AccessStatus { get; set; } = DeviceAccessStatus.Allowed;

        public Task<DeviceAccessStatus> RequestAccessAsync()
        {
            return Task.FromResult(this.AccessStatus);
        }

        /// <summary>
        /// Always Success with the characteristics given at construction, and the cache mode is
        /// ignored. Windows can report a failed query.
        /// </summary>
        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = this.characteristics });
        }

        /// <summary>
        /// Closing the service closes its characteristics: their handlers get no more values.
        /// </summary>
        public void Dispose()
        {
            foreach (var characteristic in this.characteristics)
            {
                characteristic.Close();
            }
        }
    }

    public sealed class GattCharacteristic
    {
        internal Action NotifyEnabled;

        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            this.Uuid = uuid;
            this.CharacteristicProperties = properties;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattCommunicationStatus DescriptorsStatus { get; set; } = GattCommunicationStatus.Success;
        public GattCommunicationStatus WriteStatus { get; set; } = GattCommunicationStatus.Success;
        /// <summary>The client configuration value last written.</summary>
        public GattClientCharacteristicConfigurationDescriptorValue ClientConfiguration { get; private set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Only the status is returned, and the cache mode is ignored. The Windows result also
        /// carries the descriptors found.
        /// </summary>
        public Task<GattDescriptorsResult> GetDescriptorsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattDescriptorsResult { Status = this.DescriptorsStatus });
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (this.WriteStatus == GattCommunicationStatus.Success)
            {
                this.ClientConfiguration = clientCharacteristicConfigurationDescriptorValue;
                if (this.ClientConfiguration == GattClientCharacteristicConfigurationDescriptorValue.Notify)
                {
                    this.NotifyEnabled?.Invoke();
                }
            }
            return Task.FromResult(this.WriteStatus);
        }

        /// <summary>The peripheral sends a notification; it arrives only while notifications are on.</summary>
        public void SendNotification(byte[] value)
        {
            if (this.ClientConfiguration == GattClientCharacteristicConfigurationDescriptorValue.Notify)
            {
                this.ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = value });
            }
        }

        internal void Close()
        {
            this.ValueChanged = null;
        }
    }
}
