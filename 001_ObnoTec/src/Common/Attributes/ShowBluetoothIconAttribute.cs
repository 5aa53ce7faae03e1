namespace ObnoTec.Common.Attributes
{
	[global::System.AttributeUsage(
		global::System.AttributeTargets.All,
		Inherited = false, AllowMultiple = false
	)]
	public sealed class ShowBluetoothIconAttribute : System.Attribute
	{
		public ShowBluetoothIconAttribute()
		{
		}
	}
}
