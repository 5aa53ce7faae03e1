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
	}
}
