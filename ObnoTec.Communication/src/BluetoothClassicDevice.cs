/*
 * Classic Bluetooth device identified by a 64-bit address: the constructor parses the advertised
 * name into identity fields, ConnectAsync hands off to the shared helper with the stored
 * cancellation token, and GetName rebuilds a name string from the parsed parts.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace ObnoTec.Communication
{
	public class BluetoothClassicDevice : BaseBluetoothDevice
	{
		readonly BluetoothAddress address;
    readonly CancellationToken token;

		public override ulong Address => address.ToUInt64();

    public BluetoothClassicDevice(string name, ulong address, CancellationToken token = default(CancellationToken))
		{
      this.token = token;
      this.address = new BluetoothAddress(address);
			SetName(name);
		}

		#region Override: IBluetoothDevice
		#region Methods
		public override void SetName(string name)
		{
			var id = BluetoothClassicDeviceHelper.ParseName(address, name);
			VmlId = id.VmlId;
			Name = id.Name;
			Version = id.Version;
			DeviceType = id.DeviceType;
		}

    public override Task<IConnection> ConnectAsync()
    {
			return BluetoothClassicDeviceHelper.ConnectAsync(this, address, token);
		}

		public override string GetName()
		{
			// Format is Name_vVersion-VmlId, or Name-VmlId without a version; e.g. Name
			// "MyoPlus2Pro", Version "1.3", VmlId "AB12" gives "MyoPlus2Pro_v1.3-AB12".
			if (HasName)
			{
				if (string.IsNullOrEmpty(Version))
					return Name + "-" + VmlId;
				else
					return Name + "_v" + Version + "-" + VmlId; 
			}
			else
			{
				return Name;
			}
		}

		public override void Reset()
		{
			Retries = 0;
			Reason = null;
		}
		#endregion
		#endregion
	}
}
