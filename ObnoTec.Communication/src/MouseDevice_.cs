/*
 * Mouse-simulator device of the synchronous Device kind: construction marks it connectable with
 * the mouse icon, Connect returns a MouseReader, and Connected writes a fixed EMG session setup
 * onto the device itself.
 */
using System;

namespace ObnoTec.Communication
{
    public class MouseDevice_ : Device
    {
        Func<double> getEmg1;
        Func<double> getEmg2;

        public override string Description
        {
            get
            {
                return "Mouse device simulator";
            }
        }

        public MouseDevice_(Func<double> getEmg1, Func<double> getEmg2)
        {
            this.getEmg1 = getEmg1;
            this.getEmg2 = getEmg2;
            IsConnectable = true;
            Icon = "mouseIcon";
        }

        public override IConnection Connect()
        {
            return new MouseReader();
        }

        /// <summary>
        /// Overwrites earlier settings on every call: both channels on, 5 trials of 5 s work and 5
        /// s rest, both thresholds at 100.
        /// </summary>
        public override void Connected()
        {
            LastConnected = DateTime.Now;
            Mode = DeviceMode.Emg;
            Type = DeviceType.Mouse;
            State = DeviceState.Emg;
            EmgStim = EmgStim.Emg;
            Channel2State = OnOff.On;
            Trials = 5;
            WorkTime = TimeSpan.FromSeconds(5);
            RestTime = TimeSpan.FromSeconds(5);
            FirmwareVersion = "";
            Threshold1 = 100;
            Threshold2 = 100;
        }
    }
}
