using System.Linq;

namespace ObnoTec
{
	/// <summary>
	/// This enum contains only the values received from the servo
	/// required to be written to the device configuration file.
	/// Always append to the end of the enumeration to keep codes sequential
	/// </summary>
	public enum DeviceType : ushort
	{
		Unknown = 0,
		Ets = 1,
		SimplexLegacy = 2,
		SineBravo = 3,
		DuoBravo = 4,
		Neurotech = 5,
		Alpha2E = 6,
		MyoPlus = 7,
		MyoPlus2 = 8,
		MyoPlus4 = 9,
		MyoPlus4Sports = 10,
		MyoPlus1Pro = 11,
		MyoPlus2Pro = 12,
		MyoPlus4Pro = 13,
		MyoPlusProSM = 14,
		MyoPlusPro2SM = 24,
		MyoPlusPro4SM = 25,
		MyoPlus2A = 15,
		MyoPlus4A = 16,
		YarlapDeux = 17,
		IntelectETS1 = 18,
		IntelectETS2 = 19,
		IntelectETS4 = 20,
		Simplex = 21,
		MultiTone = 22,
		[ObnoTec.Common.Attributes.ShowBluetoothIcon]
		RalveTro = 23,
		[ObnoTec.Common.Attributes.ShowBluetoothIcon]
		Dnv4Pro = 26,
		SimplexPro = 27,
		EmgCoach = 28,
		Peritone = 29,
		EmgCoachPro = 30,
		PeritonePro = 31,

		//User-added types
		UsbStick = 10001,
		EmgSimulator = 10002,

		// Types named only by the communication part
		BMR = 32,
		Nano = 33,
		ProComfort = 34,
		DuplexLite = 35,
		Venus = 36,
		Demo = 10003,

		// Names the communication part uses for the types above. The old, non-Pro types must stay
		// below MyoPlusPro, the Pro types at or above it.
		None = Unknown,
		UNDEFINED = Unknown,
		NotConnected = Unknown,
		ETSClassic = Ets,
		SimplexOld = SimplexLegacy,
		Coach = SineBravo,
		CoachOld = DuoBravo,
		ETSLite = Neurotech,
		AlphaTriple = Alpha2E,
		Myo2 = MyoPlus,
		Bravo = MyoPlus2,
		Alpha = MyoPlus4,
		BravoPlus = MyoPlus4Sports,
		MyoPlusPro = MyoPlus1Pro,
		BravoPlusPro = MyoPlus2Pro,
		AlphaPlusPro = MyoPlus4Pro,
		MyoPlusPro50Hz = MyoPlusProSM,
		BravoPlusPro2 = MyoPlusPro2SM,
		AlphaPlusPro2 = MyoPlusPro4SM,
		PelvicPro = MyoPlus2A,
		PelvicPro2 = MyoPlus4A,
		ETSPro3 = YarlapDeux,
		Kegel8Classic = MultiTone,
		BravoPlusETSPro = IntelectETS1,
		BravoPlusETSPro2 = IntelectETS2,
		AlphaPlusETSPro = IntelectETS4,
		[ObnoTec.Common.Attributes.ShowBluetoothIcon]
		DeNovoPro = Dnv4Pro,
		Garritia = EmgCoach,
		LanmetraThree = Peritone,
		Kegel8Pro = EmgCoachPro,
		LanmetraThreePro = PeritonePro,
		Simulator = EmgSimulator,
		Simulation = EmgSimulator,
		Mouse = EmgSimulator,
	}
}
