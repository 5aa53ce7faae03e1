/*
 * Shared bindable state for any connectable device: name, PIN, type, connection flags and a status
 * string, each raising property-change notifications through the inherited NotifyChange. Setters
 * compare before assigning, so writing the same value fires no event. Computed properties
 * (DisplayName, DisplayNameNotEmpty, DeviceTypeIdNotEmpty) hold no state, so the setters of the
 * values they depend on raise their notifications too. Subclasses fix Kind at construction and
 * implement ConnectAsync.
 */
using System;
using System.Threading.Tasks;

namespace ObnoTec.Communication
{
	public abstract class BaseDevice : NotifyPropertyChanged, IDevice
	{
		#region Fields...
		private string	 _name;
		private string	 _pin;
		private bool	 _isConnecting;
		private bool	 _isConnected;
		private DeviceType	 _deviceType;
		private bool	 _isPinRequired;
		private bool	 _isPinInvalid;
		private string	 _connectionStatus;
		private string	 _deviceTypeId;
		#endregion

		#region Interface: IDevice
		#region Properties
		public DeviceKind Kind { get; private set; }

		public string Name
		{
			get { return _name; }
			set
			{
				if (_name != value)
				{
					_name = value;
					NotifyChange(() => Name);
					// DisplayName and its emptiness flag derive from Name, so bindings to them
					// must be told to refresh as well.
					NotifyChange(() => DisplayName);
					NotifyChange(() => DisplayNameNotEmpty);
				}
			}
		}

		/// <summary>
		/// Falls back to the raw Name only while DeviceType is Unknown; once a type is known, the
		/// type's display name replaces whatever Name holds.
		/// </summary>
		public virtual string DisplayName => (DeviceType == DeviceType.Unknown) ? Name : DeviceTypeUtility.GetDeviceName(DeviceType);

		public bool DisplayNameNotEmpty => !string.IsNullOrWhiteSpace(DisplayName);

		public string Pin
		{
			get { return _pin; }
			set
			{
				if (_pin != value)
				{
					_pin = value;
					NotifyChange(() => Pin);
				}
			}
		}

		public DeviceType DeviceType
		{
			get { return _deviceType; }
			set
			{
				if (_deviceType != value)
				{
					_deviceType = value;
					NotifyChange(() => DeviceType);
					// A type change can switch DisplayName between the raw Name and the type name,
					// hence the two extra notifications.
					NotifyChange(() => DisplayName);
					NotifyChange(() => DisplayNameNotEmpty);
				}
			}
		}

		public string DeviceTypeId
		{
			get { return _deviceTypeId; }
			set
			{
				if (_deviceTypeId != value)
				{
					_deviceTypeId = value;
					NotifyChange(() => DeviceTypeId);
					NotifyChange(() => DeviceTypeIdNotEmpty);
				}
			}
		}

		public bool DeviceTypeIdNotEmpty => !string.IsNullOrWhiteSpace(DeviceTypeId);

		public bool IsConnecting
		{
			get { return _isConnecting; }
			set
			{
				if (_isConnecting != value)
				{
					_isConnecting = value;
					NotifyChange(() => IsConnecting);
				}
			}
		}

		public bool IsConnected
		{
			get { return _isConnected; }
			set
			{
				if (_isConnected != value)
				{
					_isConnected = value;
					NotifyChange(() => IsConnected);
				}
			}
		}

		public bool IsPinRequired
		{
			get { return _isPinRequired; }
			set
			{
				if (_isPinRequired != value)
				{
					_isPinRequired = value;
					NotifyChange(() => IsPinRequired);
				}
			}
		}

		public bool IsPinInvalid
		{
			get { return _isPinInvalid; }
			set
			{
				if (_isPinInvalid != value)
				{
					_isPinInvalid = value;
					NotifyChange(() => IsPinInvalid);
				}
			}
		}

		/// <summary>
		/// LastSeen, LastConnected and Aborted are plain auto-properties and raise no change
		/// notification; Aborted is polled by the classic connect loop to stop PIN retries.
		/// </summary>
		public DateTime LastSeen { get; set; }

		public DateTime LastConnected { get; set; }

		public bool Aborted { get; set; }

		public string ConnectionStatus
		{
			get { return _connectionStatus; }
			set
			{
				if (_connectionStatus != value)
				{
					_connectionStatus = value;
					NotifyChange(() => ConnectionStatus);
				}
			}
		}

		public abstract Task<IConnection> ConnectAsync();
		#endregion
		#endregion

		#region Constructor ...
		protected BaseDevice(DeviceKind kind)
		{
			Kind = kind;
		}
		#endregion
		
		#region Methods...
		/// <summary>
		/// Does nothing by default; the Bluetooth subclasses override it to clear retry state.
		/// </summary>
		public virtual void Reset()
		{
		}
		#endregion
	}
}
