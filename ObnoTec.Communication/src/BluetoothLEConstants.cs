/*
 * Static readonly GUIDs for one Bluetooth LE service and three characteristics, grouped so every
 * user refers to the same identifier values.
 */
using System;

namespace ObnoTec.Communication
{
	public static class BluetoothLEConstants
	{
		#region Services...
		public static readonly Guid ObnotecService = new Guid("E2982CAA-45A8-4879-B4C8-DDBC569FF491");
		public static readonly Guid ObnotecCharacteristicSendToCentralUuid = new Guid("486B141D-5CB2-4A2D-A8DE-B260D2663190");
		public static readonly Guid ObnotecCharacteristicReceiveFromCentralUuid = new Guid("4CECB516-B3B4-4CAB-937E-EBFBF30E3CD2");

		public static readonly Guid ObnotecCharacteristicNameUuid = new Guid("11DFE4FD-4979-44DC-AE4B-E5DE993630C9");
		#endregion
  }
}
