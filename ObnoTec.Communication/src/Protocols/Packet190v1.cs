using System.Runtime.InteropServices;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// RalveTro session packet: the layout of <see cref="Packet191v1"/> with the clinic name after
    /// the session index and total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet190v1
    {
        public byte length;
        public byte type;
        public byte version;
        public ushort index;
        public ushort total;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string clinicName;

        public PatientData patient;
        public SessionStatistics session;

        public string ClinicName
        {
            get { return clinicName; }
        }

        /// <summary>
        /// The patient, laid out as in the DeNovo packet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PatientData
        {
            public Packet191v1.PatientData data;

            public string Name
            {
                get { return data.Name; }
            }
        }

        /// <summary>
        /// The session figures, laid out as in the DeNovo packet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionStatistics
        {
            public Packet191v1.SessionStatistics statistics;
        }
    }
}
