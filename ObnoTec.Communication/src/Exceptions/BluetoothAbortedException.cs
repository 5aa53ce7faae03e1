/*
 * Socket exception subtype with no extra state or message, marked serializable.
 */
using System;
using System.Net.Sockets;

namespace ObnoTec.Communication.Exceptions
{
    [Serializable]
    public class BluetoothAbortedException : SocketException
    {
        public BluetoothAbortedException()
        { }
    }
}
