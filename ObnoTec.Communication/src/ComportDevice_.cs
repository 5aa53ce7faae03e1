/*
 * A synchronous serial-port device derived from Device. It is described as "[Port]: " plus the
 * port name, is marked as not connectable and as needing no PIN, and shows the usbIcon icon.
 * Connect opens the port at BaudRate with 2 s read and 1 s write timeouts and returns a
 * ComportReader with no cancellation.
 */
using System;
using System.Threading;

namespace ObnoTec.Communication {
    public class ComportDevice_ : Device {
        #region * properties *

        public string Comport { get; private set; }

        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(1);

        public override string Description {
            get { return "[Port]: " + Comport; }
        }

        /// <summary>
        /// Separate from ComportDevice.BaudRate; changing one does not affect the other.
        /// </summary>
        public static int BaudRate = 9600;

        #endregion
        #region * constructor *

        public ComportDevice_(string comport) {
            this.IsConnectable = false;
            this.Comport = comport;
            this.IsPinRequired = false;
            this.Icon = "usbIcon";
        }

        #endregion
        #region >>> Connect

        /// <summary>
        /// Exceptions from Open, for example when the port is missing or busy, propagate to the
        /// caller.
        /// </summary>
        public override IConnection Connect() {
            var port = new System.IO.Ports.SerialPort(Comport, BaudRate);
            port.ReadTimeout = (int)ReadTimeout.TotalMilliseconds;
            port.WriteTimeout = (int)WriteTimeout.TotalMilliseconds;
            port.Open();

            return new ComportReader(port, CancellationToken.None);
        }

        #endregion
    }
}
