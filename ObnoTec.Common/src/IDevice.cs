/*
 * Describes a discoverable device with its kind, type, PIN state, connection flags and timestamps;
 * ConnectAsync yields an IConnection for reading and writing bytes.
 */
using System;
using System.Threading.Tasks;

namespace ObnoTec
{
	public interface IDevice
	{
		string Name { get; }
		string Pin { get; set; }
		DeviceKind Kind { get; }
		DeviceType DeviceType { get; }
		bool IsConnected { get; set; }
		bool IsConnecting { get; set; }
		bool IsPinRequired { get; }
		bool IsPinInvalid { get; }
		DateTime LastSeen { get; set; }
		DateTime LastConnected { get; set; }

		Task<IConnection> ConnectAsync();
		void Reset();
	}
}
