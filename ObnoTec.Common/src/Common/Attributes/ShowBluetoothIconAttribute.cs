/*
 * A marker attribute with no data; some DeviceType members carry it, and AttributeHelper can find
 * it.
 */
using System;

namespace ObnoTec.Common.Attributes
{
	[AttributeUsage(
		AttributeTargets.All,
		Inherited = false, AllowMultiple = false
	)]
	public sealed class ShowBluetoothIconAttribute : Attribute
	{
		public ShowBluetoothIconAttribute()
		{
		}
	}
}
