/*
 * Code-behind for a busy spinner whose look comes from the markup loaded by InitializeComponent.
 * Stroke (default black) and StrokeThickness (default 2) are dependency properties that the markup
 * can bind to.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace ObnoTec.Controls
{
  public partial class Spinner : UserControl
  {
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(Spinner), new PropertyMetadata(Brushes.Black));
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Spinner), new PropertyMetadata(2.0));

    public Brush Stroke { get { return (Brush)GetValue(StrokeProperty); } set { SetValue(StrokeProperty, value); } }
    public double StrokeThickness { get { return (double)GetValue(StrokeThicknessProperty); } set { SetValue(StrokeThicknessProperty, value); } }

    public Spinner()
    {
      InitializeComponent();
    }
  }
}
