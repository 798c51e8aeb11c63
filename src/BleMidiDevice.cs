/*
 * Wraps one BLE MIDI peripheral on Windows: it connects by Bluetooth address, finds the BLE MIDI
 * GATT service, enables notifications on its data characteristic and forwards each notified value
 * as a byte array through OnBleMidiDataReceivedEvent. LinkAsync drives the sequence by calling
 * GetBleMidiServiceAsync and then BleMidiNotifyEnableAsync, and reports each step as an integer
 * state through OnBleMidiStateChangedEvent. The device, service and characteristic fields are
 * shared state that Dispose releases. Dispose runs from DislinkAsync and from the
 * connection-status handler on disconnect, after which the next LinkAsync builds a new device
 * object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace TalnoVel
{
    internal class BleMidiDevice
    {
        /// <summary>
        /// These values are stored in state and passed to OnBleMidiStateChangedEvent. NOTIFIED is
        /// set only after notifications are enabled, while LINKED and DISLINKED also come from
        /// connection-status changes.
        /// </summary>
        public const int BLE_MIDI_DEVICE_STATE_NONE = 0;
        public const int BLE_MIDI_DEVICE_STATE_LINKING = 1;
        public const int BLE_MIDI_DEVICE_STATE_LINKED = 2;
        public const int BLE_MIDI_DEVICE_STATE_DISLINKED = 3;
        public const int BLE_MIDI_DEVICE_STATE_NOTIFIED = 4;
        /// <summary>
        /// Supplied by the caller. Its addr field is the 64-bit Bluetooth address used to connect,
        /// and the object is passed as the first argument of both events.
        /// </summary>
        private readonly MidiDevice device;
        /// <summary>
        /// Null until LinkAsync connects, and reset to null by Dispose. When it is non-null,
        /// LinkAsync skips reconnecting and skips re-subscribing to connection status.
        /// </summary>
        private BluetoothLEDevice bluetoothLeDevice;
        /// <summary>
        /// Kept so its ValueChanged handler can be detached before it is replaced or on Dispose,
        /// and so DislinkAsync can write None to its configuration descriptor.
        /// </summary>
        private GattCharacteristic registeredCharacteristic;
        /// <summary>
        /// Disposed and replaced each time LinkAsync finds the service.
        /// </summary>
        private GattDeviceService registeredService;

        private int state = BLE_MIDI_DEVICE_STATE_NONE;
        public int State
        {
            get
            {
                return state;
            }
        }

        public MidiDevice Device
        {
            get
            {
                return device;
            }
        }

        public BleMidiDevice(MidiDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Queries the device for its supported BLE MIDI service 
        /// and returns the underling device service.
        /// </summary>
        /// <returns>Async task of GattDeviceService</returns>
        private async Task<GattDeviceService> GetBleMidiServiceAsync()
        {
            // Stays null when there is no device, the query fails, no service matches, or access
            // to every match is refused.
            GattDeviceService service = null;

            if (this.bluetoothLeDevice != null)
            {
                // Uncached forces a fresh read from the peripheral instead of the system cache.
                // The Guid is the BLE MIDI service UUID.
                var serviceResult = await this.bluetoothLeDevice.GetGattServicesForUuidAsync(new Guid("03b80e5a-ede8-4b33-a751-6ce34ec4c700"), Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                if (serviceResult.Status == GattCommunicationStatus.Success)
                {
                    var services = serviceResult.Services;
                    Console.WriteLine(string.Format("Found {0} services", services.Count));
                    foreach (var item in services)
                    {
                        Console.WriteLine("service:" + item.Uuid.ToString());
                        // This string comparison depends on Guid.ToString giving the lowercase
                        // hyphenated form that the literal uses. Access is requested per match,
                        // and the first match that is Allowed wins.
                        if ("03b80e5a-ede8-4b33-a751-6ce34ec4c700" == item.Uuid.ToString())
                        {
                            var rel = await item.RequestAccessAsync();
                            if (rel == DeviceAccessStatus.Allowed)
                            {
                                service = item;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Device unreachable");
                }
            }

            return service;
        }

        private async Task<bool> BleMidiNotifyEnableAsync(GattDeviceService service)
        {
            bool isRegist = false;
            if (service != null)
            {
                // Obtain settings characteristic
                var characteristicsResult = await service.GetCharacteristicsAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                // A failed status is only logged, and the code still goes on to read the
                // Characteristics list of the result.
                if (characteristicsResult.Status != GattCommunicationStatus.Success)
                {
                    Console.WriteLine("GetCharacteristicsAsync failure: " + characteristicsResult.Status);
                }
                IReadOnlyList<GattCharacteristic> characteristics = characteristicsResult.Characteristics;

                // The UUID compared below is the BLE MIDI data I/O characteristic, and it is
                // matched by the same lowercase string form.
                foreach (GattCharacteristic item in characteristics) 
                {
                    Console.WriteLine("char:" + item.Uuid.ToString());
                    // Enable notifications
                    if ("7772e5db-3868-4112-a1a9-f2669d106bf3" == item.Uuid.ToString())
                    {
                        // Enable notifications by writing ClientCharacteristicConfigurationDescriptorValue
                        var characteristicDescriptorResult = await item.GetDescriptorsAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                        // Descriptors are fetched only as a status check and the returned list is
                        // not used. A failure here ends the search without enabling notifications.
                        if (characteristicDescriptorResult.Status != GattCommunicationStatus.Success)
                        {
                            Console.WriteLine("Descriptor read failure: " + characteristicDescriptorResult.Status);
                        }
                        else
                        {
                            if (item.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                            {
                                // Write ClientCharacteristicConfigurationDescriptorValue
                                var result = await item.WriteClientCharacteristicConfigurationDescriptorAsync(
                                    GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                // The previous handler is detached first, so a repeated LinkAsync
                                // never leaves two subscriptions to the same handler.
                                if (result == GattCommunicationStatus.Success)
                                {
                                    //device notify
                                    if (this.registeredCharacteristic != null)
                                    {
                                        this.registeredCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                                    }
                                    this.registeredCharacteristic = item;
                                    this.registeredCharacteristic.ValueChanged += Characteristic_ValueChanged;
                                    this.state = BLE_MIDI_DEVICE_STATE_NOTIFIED;
                                    this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_NOTIFIED);

                                    Console.WriteLine("Successfully subscribed for value changes");
                                    isRegist = true;
                                    break;
                                }
                                else
                                {
                                    Console.WriteLine(string.Format("Error registering for value changes: {0}", result));
                                }
                            }
                            else
                            {
                                Console.WriteLine("GattCharacteristic dont has flag notify!");
                            }
                        }
                        // The loop stops at the first characteristic with the matching UUID,
                        // whether or not enabling succeeded, so at most one characteristic is
                        // tried.
                        break;
                    }
                }
            }
            // True only when the descriptor write succeeded and the data handler is attached.
            return isRegist;
        }

        /// <summary>
        /// States fire in the order NONE, LINKING, then NOTIFIED on success or DISLINKED on any
        /// failure. For example, a reachable device without the MIDI service yields NONE, LINKING,
        /// DISLINKED and returns false.
        /// </summary>
        public async Task<bool> LinkAsync()
        {
            bool result = false;


            this.state = BLE_MIDI_DEVICE_STATE_NONE;
            this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_NONE);

            if (this.bluetoothLeDevice == null)
            {
                try
                {
                    // FromBluetoothAddressAsync returns null when no device with that address can
                    // be found.
                    this.bluetoothLeDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(this.device.addr);
                    if (this.bluetoothLeDevice == null)
                    {
                        Console.WriteLine("Failed to connect to device.");
                        this.state = BLE_MIDI_DEVICE_STATE_DISLINKED;
                        this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_DISLINKED);
                        return false;
                    }
                }
                catch (Exception ex) // Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync will throw an exception if the bluetooth radio is not on
                {
                    Console.WriteLine("Bluetooth radio is not on." + ex.Message);
                    this.bluetoothLeDevice = null;
                    this.state = BLE_MIDI_DEVICE_STATE_DISLINKED;
                    this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_DISLINKED);
                    return false;
                }
                // Subscribed only when a new device object is created, so calling LinkAsync again
                // on a live object does not stack handlers.
                bluetoothLeDevice.ConnectionStatusChanged += BluetoothLeDevice_ConnectionStatusChanged;
            }


            this.state = BLE_MIDI_DEVICE_STATE_LINKING;
            this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_LINKING);

            // The result is ignored. Success depends on the service-level RequestAccessAsync
            // inside GetBleMidiServiceAsync.
            await this.bluetoothLeDevice.RequestAccessAsync();

            var service = await this.GetBleMidiServiceAsync();
            if (service == null)
            {
                Console.WriteLine("not found service!");
                this.state = BLE_MIDI_DEVICE_STATE_DISLINKED;
                this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_DISLINKED);
                return false;
            }
            // On relink, the previously stored service object is disposed before the new one
            // replaces it.
            this.registeredService?.Dispose();
            this.registeredService = service;

            result = await this.BleMidiNotifyEnableAsync(service);
            // On this failure path the device and new service fields stay set, and only the state
            // changes.
            if (!result)
            {
                this.state = BLE_MIDI_DEVICE_STATE_DISLINKED;
                this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_DISLINKED);
            }

            return result;

        }

        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {

            // The notified IBuffer is copied into a new array and passed on as received, with no
            // parsing of the BLE MIDI packet format.
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] data);
            OnBleMidiDataReceivedEvent?.Invoke(device, data);
        }

        public delegate void OnBleMidiDataReceivedHandler(MidiDevice device, byte[] data);
        public event OnBleMidiDataReceivedHandler OnBleMidiDataReceivedEvent;

        /// <summary>
        /// The status argument is one of the BLE_MIDI_DEVICE_STATE constants.
        /// </summary>
        public delegate void OnBleMidiStateChangedHandler(MidiDevice device, int status);
        public event OnBleMidiStateChangedHandler OnBleMidiStateChangedEvent;

        private void BluetoothLeDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // On disconnect, the handler unsubscribes and Dispose nulls bluetoothLeDevice, so the
            // next LinkAsync reconnects and subscribes again. Any other status reports LINKED,
            // which replaces a NOTIFIED state even though notifications remain configured.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                sender.ConnectionStatusChanged -= BluetoothLeDevice_ConnectionStatusChanged;
                this.Dispose();
                this.state = BLE_MIDI_DEVICE_STATE_DISLINKED;
                this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_DISLINKED);
            }
            else
            {
                this.state = BLE_MIDI_DEVICE_STATE_LINKED;
                this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_LINKED);
            }
            // sender is used here rather than the field, because Dispose may already have set the
            // field to null.
            Console.WriteLine(string.Format("ConnectionStatus:{0} BluetoothAddress:{1}", sender.ConnectionStatus, BleMidiScan.BleAddr2Str(sender.BluetoothAddress)));
        }

        /// <summary>
        /// Private cleanup, not IDisposable. The data handler is detached, errors are swallowed, and
        /// all three fields end as null either way, so a later LinkAsync creates a new device object.
        /// </summary>
        private void Dispose()
        {
            try
            {
                if (this.registeredCharacteristic != null)
                {
                    // Only the handler is removed. The characteristic object itself is not
                    // disposed.
                    this.registeredCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                }
                if (this.registeredService != null)
                {
                    this.registeredService.Dispose();
                    this.registeredService = null;
                }
                if (this.bluetoothLeDevice != null)
                {
                    this.bluetoothLeDevice.Dispose();
                    this.bluetoothLeDevice = null;
                }
                Console.WriteLine("BleMidiDevice Dispose OK");
            }
            catch (Exception)
            {
                Console.WriteLine("BleMidiDevice Dispose Failed");
            }
            this.registeredCharacteristic = null;
            this.registeredService = null;
            this.bluetoothLeDevice = null;
        }

        /// <summary>
        /// Returns true only if turning notifications off succeeded; Dispose detaches the handler and
        /// frees the resources in every case.
        /// </summary>
        public async Task<bool> DislinkAsync()
        {
            bool result = false;
            // With no registered characteristic, no descriptor write happens and result stays
            // false, but cleanup and the DISLINKED event still follow.
            if (this.registeredCharacteristic != null)
            {
                try
                {
                    // Writing None asks the peripheral to stop notifying. Any exception is logged
                    // and caught so that Dispose still runs.
                    var status = await this.registeredCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None);

                    Console.WriteLine("Descriptor write " + status);
                    result = (status == GattCommunicationStatus.Success);
                }
                catch(Exception Ex)
                {
                    Console.WriteLine("Descriptor write " + Ex.Message);
                }
            }
            this.Dispose();
            this.state = BLE_MIDI_DEVICE_STATE_DISLINKED;
            this.OnBleMidiStateChangedEvent?.Invoke(this.device, BLE_MIDI_DEVICE_STATE_DISLINKED);
            return result;
        }

        /// <summary>
        /// Same behaviour and return value as DislinkAsync.
        /// </summary>
        public async Task<bool> DisposeAsync()
        {
            return await this.DislinkAsync();
        }
    }
}
