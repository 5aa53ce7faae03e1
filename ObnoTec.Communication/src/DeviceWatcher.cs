/*
 * Follows whichever Device a DeviceManager currently holds and re-raises that device's
 * PropertyChanged events, so subscribers need not resubscribe when the manager swaps devices. The
 * constructor attaches to the manager and its current device. The manager handler moves the device
 * subscription on each swap, and Dispose detaches both.
 */
using System;
using System.ComponentModel;

namespace ObnoTec.Communication
{
    public class DeviceWatcher : IDisposable
    {
        private DeviceManager manager;
        private Device device;

        public event Action<Device> DeviceChanged;
        public event Action<PropertyChangedEventArgs> DevicePropertyChanged;

        public DeviceWatcher(DeviceManager manager)
        {
            this.manager = manager;
            manager.PropertyChanged += manager_PropertyChanged;
            device = manager.Device;
            if (device != null)
                device.PropertyChanged += device_PropertyChanged;
        }

        private void manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Acts only when the event matches the Device selector and the instance really
            // differs. DeviceChanged may receive null when the manager no longer holds a device.
            if (e.Is<DeviceManager>(m => m.Device) && device != manager.Device)
            {
                if (device != null)
                    device.PropertyChanged -= device_PropertyChanged;
                device = manager.Device;
                if (device != null)
                    device.PropertyChanged += device_PropertyChanged;
                DeviceChanged?.Invoke(device);
            }
        }

        private void device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DevicePropertyChanged?.Invoke(e);
        }

        public void Dispose()
        {
            if (device != null)
                device.PropertyChanged -= device_PropertyChanged;
            manager.PropertyChanged -= manager_PropertyChanged;
            device = null;
            manager = null;
        }
    }
}
