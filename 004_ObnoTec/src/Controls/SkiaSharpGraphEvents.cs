using System.Windows;
using System.Windows.Controls;
using System.Drawing.Text;
using System.ComponentModel.Design;
using ObnoTec.Models;

namespace ObnoTec.Controls {
	public class DrawEventArgs : RoutedEventArgs {
		public Point Point { get; private set; }
		public DrawEventArgs(Point point, RoutedEvent routedEvent) : base(routedEvent) {
			Point = point;
		}
	}

	public class MarkerEventArgs : RoutedEventArgs {
		public GraphMarker Marker { get; private set; }
		public MarkerEventArgs(GraphMarker marker, RoutedEvent routedEvent) : base(routedEvent) {
			Marker = marker;
		}
	}
}
