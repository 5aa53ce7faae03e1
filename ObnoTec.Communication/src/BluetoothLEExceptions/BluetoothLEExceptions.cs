/*
 * Defines the Bluetooth LE exception family: an abstract base passes a message, and optionally an
 * inner exception, to Exception, and four concrete types stand for a missing service, a missing
 * characteristic, failed device creation and a notification failure.
 */
using System;

namespace ObnoTec.Communication.BluetoothLEExceptions
{
    public abstract class BluetoothLEException : Exception
    {
        public BluetoothLEException(string message) : base(message) 
        {

        }

        public BluetoothLEException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class BluetoothLENoService : BluetoothLEException
    {
        public BluetoothLENoService(string message) : base(message) { }
    }

    public class BluetoothLENoCharacteristic : BluetoothLEException
    {
        public BluetoothLENoCharacteristic(string message) : base(message) { }
    }

    public class BluetoothLEDeviceCreationException : BluetoothLEException
    {
        public BluetoothLEDeviceCreationException(string message) : base(message) { }
    }

    public class BluetoothLENotificationException : BluetoothLEException
    {
        /// <summary>
        /// The inner exception defaults to null, so this one type can wrap an underlying error or
        /// stand alone.
        /// </summary>
        public BluetoothLENotificationException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
