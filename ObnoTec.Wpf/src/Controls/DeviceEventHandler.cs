/*
 * Declares the delegate type for handlers of events carrying DeviceEventArgs.
 */
namespace ObnoTec.Controls
{
  public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);
}
