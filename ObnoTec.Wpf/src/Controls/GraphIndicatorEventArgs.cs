/*
 * Carries the GraphIndicator that a routed event refers to, plus a StartPosition point that
 * whoever raises the event may fill in.
 */
using ObnoTec.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Provides event data for graph indicator routed events.
    /// </summary>
    public class GraphIndicatorEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Gets or sets the <c>GraphIndicator</c> that this routed event is associated with.
        /// </summary>
        public GraphIndicator Indicator { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays at (0, 0) unless assigned.
        /// </summary>
        public Point StartPosition { get; set; }

        /// <summary>
        /// Initializes a new instance of the <c>GraphIndicatorEventArgs</c> class.
        /// </summary>
        /// <param name="indicator">The <c>GraphIndicator</c> that this routed event is associated with.</param>
        /// <param name="routedEvent">The routed event identifier for this instance of the <c>RoutedEventArgs</c> class.</param>
        public GraphIndicatorEventArgs(GraphIndicator indicator, RoutedEvent routedEvent) : base(routedEvent)
        {
            Indicator = indicator;
        }
    }
}
