/*
 * Turns button clicks and Enter presses in a device list's markup into bubbling routed events for
 * connect, cancel, disconnect and primary or secondary role changes. Each handler takes the item
 * object from the sending control's Tag and passes it untyped in DeviceEventArgs.Device_, always
 * leaving Device null. Confirming a PIN, by its button or by Enter in the PIN box, is raised as
 * Connect. DeviceEventArgs, also used by DeviceList, carries either a typed IDevice or this raw
 * tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
  /// <summary>
  /// Interaction logic for DeviceList2.xaml
  /// </summary>
  public partial class DeviceList2 : UserControl
  {
    /// <summary>
    /// These events are registered with DeviceList2 as owner, so they are separate from the
    /// same-named DeviceList events, and handlers must be attached through this class.
    /// </summary>
    public static readonly RoutedEvent ConnectEvent = EventManager.RegisterRoutedEvent("Connect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
    public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent("Cancel", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
    public static readonly RoutedEvent DisconnectEvent = EventManager.RegisterRoutedEvent("Disconnect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
    public static readonly RoutedEvent MakePrimaryEvent = EventManager.RegisterRoutedEvent("MakePrimary", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
    public static readonly RoutedEvent MakeSecondaryEvent = EventManager.RegisterRoutedEvent("MakeSecondary", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));

    public event DeviceEventHandler Connect { add { AddHandler(ConnectEvent, value); } remove { RemoveHandler(ConnectEvent, value); } }
    public event DeviceEventHandler Cancel { add { AddHandler(CancelEvent, value); } remove { RemoveHandler(CancelEvent, value); } }
    public event DeviceEventHandler Disconnect { add { AddHandler(DisconnectEvent, value); } remove { RemoveHandler(DisconnectEvent, value); } }
    public event DeviceEventHandler MakePrimary { add { AddHandler(MakePrimaryEvent, value); } remove { RemoveHandler(MakePrimaryEvent, value); } }
    public event DeviceEventHandler MakeSecondary { add { AddHandler(MakeSecondaryEvent, value); } remove { RemoveHandler(MakeSecondaryEvent, value); } }

    public DeviceList2()
    {
      InitializeComponent();
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
      // The sender must be a Control. Its Tag, of any type, becomes Device_, and a missing Tag
      // yields null.
      RaiseEvent(new DeviceEventArgs(null, ConnectEvent) { Device_ = (sender as Control).Tag });
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      RaiseEvent(new DeviceEventArgs(null, CancelEvent) { Device_ = (sender as Control).Tag });
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
      RaiseEvent(new DeviceEventArgs(null, DisconnectEvent) { Device_ = (sender as Control).Tag });
    }

    private void PinOk_Click(object sender, RoutedEventArgs e)
    {
      // PIN confirmation reuses ConnectEvent, so listeners receive it as an ordinary connect
      // request.
      RaiseEvent(new DeviceEventArgs(null, ConnectEvent) { Device_ = (sender as Control).Tag });
    }

    private void MakePrimary_Click(object sender, RoutedEventArgs e)
    {
      RaiseEvent(new DeviceEventArgs(null, MakePrimaryEvent) { Device_ = (sender as Control).Tag });
    }

    private void MakeSecondary_Click(object sender, RoutedEventArgs e)
    {
      RaiseEvent(new DeviceEventArgs(null, MakeSecondaryEvent) { Device_ = (sender as Control).Tag });
    }

    private void Pin_KeyUp(object sender, KeyEventArgs e)
    {
      // UpdateSource pushes the typed PIN into its binding before Connect is raised. A TextBox
      // Text binding by default updates only on focus loss, and pressing Enter does not move
      // focus.
      if (e.Key == Key.Return)
      {
        (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        RaiseEvent(new DeviceEventArgs(null, ConnectEvent) { Device_ = (sender as Control).Tag });
      }
    }
  }

  /// <summary>
  /// Routed event data for both device lists: Device is fixed at construction, and Device_ is set
  /// afterwards.
  /// </summary>
  public class DeviceEventArgs : RoutedEventArgs
  {
    public IDevice Device { get; private set; }
    /// <summary>
    /// This holds the raw Tag object from DeviceList2 and stays null for events raised by
    /// DeviceList.
    /// </summary>
    public object Device_ { get; set; }

    public DeviceEventArgs(IDevice device, RoutedEvent routedEvent)
      : base(routedEvent)
    {
      this.Device = device;
    }
  }
}
