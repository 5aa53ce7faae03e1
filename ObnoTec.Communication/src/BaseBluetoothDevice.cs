/*
 * Abstract Bluetooth device that adds identity fields parsed from an advertised name (VmlId,
 * Version), range and PIN-preview state, and retry bookkeeping on top of BaseDevice. Each settable
 * property raises a change notification only when its value actually changes. Subclasses supply
 * the address, name parsing and formatting, and the connection routine, while Reset clears the
 * retry counter and last failure reason.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
	public abstract class BaseBluetoothDevice : BaseDevice
	{
		#region Fields...
		private string _vmlId;
		private string _version;
		private bool _isInRange;
		private string _pinPreview;
		#endregion

		/// <summary>
		/// Maps a short model name to the name used for the DeviceType lookup; ParseName swaps a
		/// parsed name for its mapped value before enum parsing, so "Myo2Pro" becomes
		/// "MyoPlus2Pro".
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> SecondNames = new Dictionary<string, string>
		{
			{ "MyoPro", "MyoPlus1Pro" },
			{ "Myo2Pro", "MyoPlus2Pro" },
			{ "Myo4Pro", "MyoPlus4Pro" },
		};

		#region Interface: IBluetoothDevice
		#region Properties
		public abstract ulong Address { get; }

		public string VmlId
		{
			get { return _vmlId; }
			set
			{
				if (_vmlId != value)
				{
					_vmlId = value;
					NotifyChange(() => VmlId);
				}
			}
		}

		public string Version
		{
			get { return _version; }
			set
			{
				if (_version != value)
				{
					_version = value;
					NotifyChange(() => Version);
				}
			}
		}
		public bool HasName => !string.IsNullOrEmpty(Name);

		public bool IsInRange
		{
			get { return _isInRange; }
			set
			{
				if (_isInRange != value)
				{
					_isInRange = value;
					NotifyChange(() => IsInRange);
				}
			}
		}

		public string PinPreview
		{
			get { return _pinPreview; }
			set
			{
				if (_pinPreview != value)
				{
					_pinPreview = value;
					NotifyChange(() => PinPreview);
				}
			}
		}

		/// <summary>
		/// Retries is counted up by each connect attempt and zeroed on success, abort or Reset; it
		/// feeds both the status text and the retry back-off.
		/// </summary>
		public int Retries { get; set; }
		public string Reason { get; set; }

		#endregion

		#region Methods
		public abstract void SetName(string name);

		public abstract string GetName();
		#endregion

		#region Connecting...
		public abstract override Task<IConnection> ConnectAsync();
		#endregion
		#endregion

		#region Constructor ...
		public BaseBluetoothDevice() : base(DeviceKind.BtClassic)
		{
		}
    #endregion

		#region Methods...
		public override void Reset()
		{
      Retries = 0;
      Reason = null;
    }
    #endregion
  }
}
