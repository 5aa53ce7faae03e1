/*
 * Static helpers for classic Bluetooth devices: ParseName splits an advertised name into model,
 * version and id, and ConnectAsync opens a serial-port service connection and negotiates a PIN
 * with the device. ConnectAsync writes progress and failure reasons back onto the device, so its
 * Retries and Reason carry from one attempt to the next until success, an abort or Reset clears
 * them. Log is a replaceable sink that defaults to debug output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace ObnoTec.Communication
{
	internal static class BluetoothClassicDeviceHelper
	{
		#region Logs...
		private static void DefaultLog(string message)
		{
			System.Diagnostics.Debug.WriteLine(message);
		}

		public static System.Action<string> Log = DefaultLog;
		#endregion

		public static BluetoothDeviceIdNameType ParseName(BluetoothAddress address, string name)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name", "Name parameter cannot be null or empty.");

			var id = new BluetoothDeviceIdNameType();
			// A name equal to the colon-formatted address means no real name was advertised, so it
			// becomes empty, giving an empty Name and VmlId and an Unknown type.
			name = (name == address.ToString("C")) ?  "" : name;
			var parts = name.Split('-');
			// Example: "Myo2Pro_v1.3-ab12" gives Name "Myo2Pro", Version "1.3" (the match minus
			// its "_v"), VmlId "AB12", and the SecondNames lookup then turns the name into
			// "MyoPlus2Pro".
			id.Name = Regex.Replace(parts[0], "_v.+$", "");
			var version = Regex.Match(parts[0], "_v.+$").Value;
			if (!string.IsNullOrEmpty(version))
				id.Version = version.Substring(2);
			id.VmlId = (parts.Length > 1) ? parts[1].ToUpper() : "";

			if (BaseBluetoothDevice.SecondNames.ContainsKey(id.Name))
				id.Name = BaseBluetoothDevice.SecondNames[id.Name];


			if (Enum.TryParse<DeviceType>(id.Name, out DeviceType devicetype))
				id.DeviceType = devicetype;
			else
				id.DeviceType = DeviceType.Unknown;

			return id;
		}

		public static async Task<IConnection> ConnectAsync(BaseBluetoothDevice device, BluetoothAddress address, CancellationToken token)
		{
			IConnection connection;

			BluetoothClient btclient = null;
			try
			{
				device.Retries++;
				device.Aborted = false;

				string connectionStatus = "";

				// E.g. Reason "Timeout" on the third attempt gives "[Timeout] - [Reconnecting]
				// (3)".
				if (device.Reason != null)
					connectionStatus += string.Format("[{0}] - ", device.Reason);

				if (device.Retries > 1)
					connectionStatus += string.Format("[Reconnecting] ({0})", device.Retries);
				else
					connectionStatus += "[Connecting]";

				device.ConnectionStatus = connectionStatus;

				btclient = new BluetoothClient();
				btclient.Client.ReceiveTimeout = BluetoothClassicUtility.ReceiveTimeout;
				btclient.Client.SendTimeout = BluetoothClassicUtility.ReceiveTimeout;

				Log(">>> Pair request...");
				BluetoothSecurity.PairRequest(address, "1234");

				Log(">>> Connecting...");
				var t = DateTime.Now;
				btclient.Connect(new BluetoothEndPoint(address, BluetoothService.SerialPort));
				Log(String.Format(">>> Connected after {0}s", (DateTime.Now - t).TotalSeconds));

				var reader = new BluetoothClassicReader(btclient, token);
				device.ConnectionStatus = "SendingPinCode";

				Log(">>> Sending Pin Code");
				string oldpin = null;
				// The loop exits only on PIN acceptance, an abort or an exception; if Pin is
				// unchanged since the previous pass (or null on the first), IsPinRequired is
				// raised.
				while (true)
				{
					if (oldpin != device.Pin) oldpin = device.Pin;
					else device.IsPinRequired = true;

					bool ok = await reader.InitializeWithPinAsync(device.Pin);
					if (ok) break;

					// The delay honours the token, so cancellation ends the loop with an exception
					// rather than another retry.
					await Task.Delay(500, token);

					if (device.Aborted)
					{
						device.Reason = null;
						device.Retries = 0;
						device.ConnectionStatus = "";

						throw new ObnoTec.Communication.Exceptions.BluetoothAbortedException();
					}

					await reader.PingAsync();

					bool isValid = await reader.IsPinAcceptedAsync();
					if (isValid) break;
				}

				device.Reason = null;
				device.Retries = 0;
				device.ConnectionStatus = "";

				// Clearing the local hands the open client over to the reader, so the finally
				// block does not dispose it.
				btclient = null;
				connection = reader;
			}
			catch (SocketException e)
			{
				if (e.SocketErrorCode == SocketError.InvalidArgument)
				{
					device.Reason = "ConnectionError";

					// Back-off grows by 500 ms per retry up to 5 s: retry 4 waits 2000 ms, and
					// retry 10 and later wait 5000 ms.
					await Task.Delay(Math.Min(device.Retries * 500, 5000), token);
				}
				else
				{
					if (e.SocketErrorCode == SocketError.TimedOut)
					{
						device.Reason = "Timeout";
					}
					else
					{
						device.Reason = "UnknownError";
					}
				}

				throw;
			}
			catch (TimeoutException)
			{
				device.Reason = "ConnectionTimeout";
				throw;
			}
			catch (System.IO.IOException)
			{
				device.Reason = "TransmissionError";
				throw;
			}
			finally
			{
				if (btclient != null)
				{
					btclient.Dispose();
				}
			}

			return connection;
		}
	}
}
