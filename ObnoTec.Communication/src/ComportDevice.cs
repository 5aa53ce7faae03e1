/*
 * Describes a serial port as a device of kind Comport. ConnectAsync opens a SerialPort named by
 * Name at the shared BaudRate with 2 s read and 1 s write timeouts, and wraps it in a
 * ComportReader with no cancellation. IsInUse raises a change notification only when its value
 * actually changes. IsBluetooth is stored exactly as the caller passes it.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Communication {
    public class ComportDevice : BaseDevice {
        #region * properties *

        public bool IsInUse {
            get {
                return _isInUse;
            }
            set {
                if (_isInUse != value) {
                    _isInUse = value;
                    NotifyChange(() => this.IsInUse);
                }
            }
        }
        private bool _isInUse;

        public bool IsBluetooth { get; private set; }

        #endregion
        #region * constructor *

        public ComportDevice(string name, bool isBluetooth) : base(DeviceKind.Comport) {
            this.Name = name;
            this.IsBluetooth = isBluetooth;
        }

        #endregion
        #region >>> ConnectAsync

        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Static and mutable; the new value applies to every connection opened after the change.
        /// </summary>
        public static int BaudRate = 9600;

        /// <summary>
        /// Runs synchronously: if Open fails, the exception is thrown by this call itself instead
        /// of faulting the returned task.
        /// </summary>
        public override Task<IConnection> ConnectAsync() {
            var port = new System.IO.Ports.SerialPort(Name, BaudRate);
            port.ReadTimeout = (int)ReadTimeout.TotalMilliseconds;
            port.WriteTimeout = (int)WriteTimeout.TotalMilliseconds;
            port.Open();

            return Task.FromResult((IConnection)new ComportReader(port, CancellationToken.None));
        }

        #endregion
    }
}
