/*
 * Code-behind for a device list that raises bubbling Connect, Cancel and Disconnect routed events
 * from buttons and the PIN box in its markup. Each handler casts the sending control's Tag to
 * IDevice and passes it as DeviceEventArgs.Device. A PIN confirmation, by button or by Enter, is
 * raised as Connect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
  /// <summary>
  /// Interaction logic for DeviceList.xaml
  /// </summary>
  public partial class DeviceList : UserControl
  {
    public static readonly RoutedEvent ConnectEvent = EventManager.RegisterRoutedEvent("Connect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList));
    public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent("Cancel", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList));
    public static readonly RoutedEvent DisconnectEvent = EventManager.RegisterRoutedEvent("Disconnect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList));


    public event DeviceEventHandler Connect { add { AddHandler(ConnectEvent, value); } remove { RemoveHandler(ConnectEvent, value); } }
    public event DeviceEventHandler Cancel { add { AddHandler(CancelEvent, value); } remove { RemoveHandler(CancelEvent, value); } }
    public event DeviceEventHandler Disconnect { add { AddHandler(DisconnectEvent, value); } remove { RemoveHandler(DisconnectEvent, value); } }

    public DeviceList()
    {
      InitializeComponent();
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
      // The sender must be a Control. A Tag that is not an IDevice reaches listeners as a null
      // Device, not as an error.
      IDevice device = (sender as Control).Tag as IDevice;
      RaiseEvent(new DeviceEventArgs(device, ConnectEvent));
      
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      IDevice device = (sender as Control).Tag as IDevice;
      RaiseEvent(new DeviceEventArgs(device, CancelEvent));
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
      IDevice device = (sender as Control).Tag as IDevice;
      RaiseEvent(new DeviceEventArgs(device, DisconnectEvent));
    }

    private void PinOk_Click(object sender, RoutedEventArgs e)
    {
      IDevice device = (sender as Control).Tag as IDevice;
      // PIN confirmation is reported as Connect, the same as the connect button.
      RaiseEvent(new DeviceEventArgs(device, ConnectEvent));
    }

    private void Pin_KeyUp(object sender, KeyEventArgs e)
    {
      // The binding is updated first so the entered PIN reaches its source before listeners handle
      // Connect, since Enter does not trigger the default lost-focus update.
      if (e.Key == Key.Return)
      {
        (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        IDevice device = (sender as Control).Tag as IDevice;
        RaiseEvent(new DeviceEventArgs(device, ConnectEvent));
      }
    }
  }
}
