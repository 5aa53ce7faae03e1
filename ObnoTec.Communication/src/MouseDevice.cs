/*
 * Simulates an EMG device: each ReadPacketAsync call reads two caller-supplied functions, scales
 * them by 400 into Channel1 and Channel2, and raises the EMG event at the configured rate.
 * Connected loads fixed session defaults and starts the pacing schedule, which each read then
 * advances; ConnectAsync returns a MouseReader.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class MouseDevice : BaseDevice
    {
        private readonly Func<double> getEmg1;
        private readonly Func<double> getEmg2;
        private readonly CancellationToken token;
        private readonly double sampleRateHz;
        private readonly TimeSpan sampleInterval;
        /// <summary>
        /// MinValue marks a schedule that has not started yet; Connected or the first read replaces
        /// it.
        /// </summary>
        private DateTime nextSampleTime = DateTime.MinValue;

        public MouseDevice(Func<double> getEmg1, Func<double> getEmg2, CancellationToken token = default, double sampleRateHz = 16.0) : base(DeviceKind.Mouse)
        {
            this.getEmg1 = getEmg1;
            this.getEmg2 = getEmg2;
            this.token = token;
            // Zero or negative rates fall back to 16 Hz so the interval stays finite; 16 Hz gives
            // 62.5 ms.
            this.sampleRateHz = sampleRateHz <= 0.0 ? 16.0 : sampleRateHz;
            sampleInterval = TimeSpan.FromSeconds(1.0 / this.sampleRateHz);
        }

        public override Task<IConnection> ConnectAsync()
        {
            return Task.FromResult<IConnection>(new MouseReader());
        }

        public void Connected(Device device)
        {
            device.LastConnected = DateTime.Now;
            device.Mode = DeviceMode.Emg;
            device.Type = DeviceType.Mouse;
            device.State = DeviceState.Emg;
            device.EmgStim = EmgStim.Emg;
            device.Channel2State = OnOff.On;
            device.Trials = 5;
            device.WorkTime = TimeSpan.FromSeconds(5);
            device.RestTime = TimeSpan.FromSeconds(5);
            device.FirmwareVersion = "";
            device.Threshold1 = 100;
            device.Threshold2 = 100;

            // Math.Round rounds halves to even by default, so 12.5 Hz reports 12.
            device.EmgPerSecond = (int)Math.Round(sampleRateHz);
            nextSampleTime = DateTime.Now;
        }

        public async Task ReadPacketAsync(Device device)
        {
            // throttle to ~sampleRateHz
            var now = DateTime.Now;
            if (nextSampleTime == DateTime.MinValue)
            {
                nextSampleTime = now;
            }

            if (now < nextSampleTime)
            {
                var delay = nextSampleTime - now;
                if (delay > TimeSpan.Zero)
                {
                    // Cancelling the token makes this throw, so no sample is written.
                    await Task.Delay(delay, token);
                    now = DateTime.Now;
                }
            }

            device.LastSeen = now;
            device.Channel1 = getEmg1() * 400;
            device.Channel2 = getEmg2() * 400;

            device.InvokeEmgReceived(now, device.Channel1, device.Channel2);

            // Stepping by a fixed interval lets small lateness be caught up on later calls without
            // delay; if the read is still more than one interval behind, e.g. 200 ms late at 62.5
            // ms, the schedule restarts from now instead of firing a burst.
            nextSampleTime += sampleInterval;
            if (now - nextSampleTime > sampleInterval)
            {
                nextSampleTime = now + sampleInterval;
            }
        }
    }
}
