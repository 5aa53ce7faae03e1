/*
 * Draws a ruler-like scale that shows Value units starting at Offset, and lets the user drag it to
 * zoom. OnRender asks FindStep for the spacing of short and long ticks and draws a tick for each
 * small step. Where Divides finds a multiple of the large step, it draws a thicker tick and a
 * label taken from the GetText cache. The mouse handlers capture the pointer on press, rescale
 * Value on each move and release it on button up, raising the interaction events around the drag.
 * Every registered property change runs ValuesChangedCallback, which redraws the control and keeps
 * the cursor matching the orientation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObnoTec.Controls
{
  /// <summary>
  /// Value is the number of units shown along the control's length, and Minimum and Maximum bound
  /// it only while dragging. SmallChange and LargeChange are used as the minimum pixel spacing for
  /// short and long ticks, not as value increments.
  /// </summary>
  public class ScaleBar : RangeBase
  {
    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(ScaleBar), new UIPropertyMetadata(Orientation.Vertical, ValuesChangedCallback));
    public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(string), typeof(ScaleBar), new UIPropertyMetadata(null, ValuesChangedCallback));
    /// <summary>
    /// Offset is the value at the bottom edge when vertical, or at the left edge when horizontal.
    /// </summary>
    public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register("Offset", typeof(double), typeof(ScaleBar), new UIPropertyMetadata(0.0, ValuesChangedCallback));
    public static readonly DependencyProperty AreNumbersVisibleProperty = DependencyProperty.Register("AreNumbersVisible", typeof(bool), typeof(ScaleBar), new UIPropertyMetadata(true, ValuesChangedCallback));
    public static readonly DependencyProperty ReverseSideProperty = DependencyProperty.Register("ReverseSide", typeof(bool), typeof(ScaleBar), new UIPropertyMetadata(false, ValuesChangedCallback));   
    /// <summary>
    /// OneTicks forces both steps to 1, so every whole unit gets a long tick and a label, however
    /// crowded.
    /// </summary>
    public static readonly DependencyProperty OneTicksProperty = DependencyProperty.Register("OneTicks", typeof(bool), typeof(ScaleBar), new UIPropertyMetadata(false, ValuesChangedCallback));

    public Orientation Orientation { get { return (Orientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
    public string Units { get { return (string)GetValue(UnitsProperty); } set { SetValue(UnitsProperty, value); } }
    public double Offset { get { return (double)GetValue(OffsetProperty); } set { SetValue(OffsetProperty, value); } }
    public bool AreNumbersVisible { get { return (bool)GetValue(AreNumbersVisibleProperty); } set { SetValue(AreNumbersVisibleProperty, value); } }
    public bool ReverseSide { get { return (bool)GetValue(ReverseSideProperty); } set { SetValue(ReverseSideProperty, value); } }
    public bool OneTicks { get { return (bool)GetValue(OneTicksProperty); } set { SetValue(OneTicksProperty, value); } }

    public event EventHandler UserInteractionStarted;
    public event EventHandler UserInteractionEnded;

    static ScaleBar()
    {
      // Defaults: the control shows 20 units, zooms between 10 and 100, and keeps short ticks at
      // least 10 px apart and long ticks at least 50 px apart.
      RangeBase.ValueProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(20.0, ValuesChangedCallback));
      Control.FontSizeProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(12.0, ValuesChangedCallback));
      RangeBase.MaximumProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(100.0, ValuesChangedCallback));
      RangeBase.MinimumProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(10.0, ValuesChangedCallback));
      RangeBase.SmallChangeProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(10.0, ValuesChangedCallback));
      RangeBase.LargeChangeProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(50.0, ValuesChangedCallback));
    }

    public ScaleBar()
    {
      // This matches the default vertical orientation; ValuesChangedCallback switches the cursor
      // when Orientation changes.
      Cursor = Cursors.SizeNS;
      MouseLeftButtonDown += Scale_MouseLeftButtonDown;
      MouseLeftButtonUp += Scale_MouseLeftButtonUp;
      MouseMove += Scale_MouseMove;
    }

    protected override void OnRender(DrawingContext context)
    {
      base.OnRender(context);
      var foreground = Foreground;
      double controlWidth = ActualWidth, controlHeight = ActualHeight;
      double numberRange = Value, unitsFromZero = Offset;
      bool isVertical = Orientation == Orientation.Vertical;
      bool reverseSide = ReverseSide;
      double screenRange = isVertical ? controlHeight : controlWidth;
      double screenThickness = isVertical ? controlWidth : controlHeight;
      // Pixels per unit; for example, a height of 200 with Value 20 gives 10.
      double scale = screenRange / numberRange;
      bool numbersVisible = AreNumbersVisible;

      // With scale 10, the small step is the first of 0.001, 0.002, 0.005 … 1, 2, 5 … that spans
      // at least 10 px, which is 1. The large step needs at least 50 px and must be a multiple of
      // 1, which gives 5.
      double minStep = FindStep(scale, SmallChange, 0);    // find a step for the small ticks
      double medStep = FindStep(scale, LargeChange, minStep);   // find a step for the large ticks, compatible with the small ticks
      if (OneTicks) medStep = minStep = 1;

      // This is the smallest multiple of minStep at or above Offset; for example, Offset 3.2 with
      // step 1 gives 4.
      double firstTick = (int)Math.Ceiling(unitsFromZero / minStep) * minStep; // first (and smallest) tick
      Pen penShortTick = new Pen(foreground, 1), penLongTick = new Pen(foreground, 2);

      // screenTick counts units past firstTick, so the loop stops after at most Value / minStep +
      // 1 ticks.
      for (double screenTick = 0; screenTick <= numberRange; screenTick += minStep)
      {
        double offsetFromFirstTick = screenTick + firstTick;    // the value of the current tick
        double offsetFromBottom = (offsetFromFirstTick - unitsFromZero) * scale;   // how far it will be rendered from the bottom
        bool isLong = Divides(screenTick + firstTick, medStep);       // long ticks are round numbers, short ticks not
        Pen pen = isLong ? penLongTick : penShortTick;
        if (offsetFromBottom > screenRange) { break; } // sometimes we exceed due to rounding errors, so just ignore this tick
        // Vertical positions count up from the bottom, but WPF y grows downward, so the position
        // is mirrored.
        if (isVertical) offsetFromBottom = screenRange - offsetFromBottom;               // value 0 is at the bottom in the UI, so fix
        if (isVertical)
        {
          // Ticks are 3 px long, on the right edge by default or the left edge when ReverseSide is
          // set; horizontal ticks sit at the top, or at the bottom when reversed.
          double x = reverseSide ? 0 : screenThickness - 3;
          context.DrawLine(pen, new Point(x, offsetFromBottom), new Point(x + 3, offsetFromBottom));
        }
        else
        {
          double y = reverseSide ? screenThickness - 3 : 0;
          context.DrawLine(pen, new Point(offsetFromBottom, y), new Point(offsetFromBottom, y + 3));
        }
        if (isLong && numbersVisible)
        {
          var cached = GetText(offsetFromFirstTick, foreground);
          var text = cached.Item1; var textSize = cached.Item2;
          if (isVertical)
          {
            int x = reverseSide ? 5 : 0;
            // Labels are centred on their tick along the scale axis.
            context.DrawText(text, new Point(x, offsetFromBottom - textSize.Height / 2));
          }
          else
          {
            double y = reverseSide ? 0 : screenThickness - textSize.Height;
            context.DrawText(text, new Point(offsetFromBottom - textSize.Width / 2, y));
          }
        }
      }
      // An empty transparent fill makes the whole area hit-testable, so a press between ticks
      // still starts a drag.
      context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, controlWidth, controlHeight)); // required or hittesting may fail
    }
    Brush cacheForeground = null;
    /// <summary>
    /// Keyed by tick value, so labels are formatted once and reused across renders.
    /// </summary>
    Dictionary<double, Tuple<FormattedText, Size>> cache = new Dictionary<double, Tuple<FormattedText, Size>>();

    private Tuple<FormattedText, Size> GetText(double number, Brush brush)
    {
      // The cache is compared by brush reference and fully cleared on a change, because the brush
      // is baked into each FormattedText.
      if (cacheForeground != brush) { cache.Clear(); cacheForeground = brush; }
      Tuple<FormattedText, Size> cachedItem;
      if (!cache.TryGetValue(number, out cachedItem)) // check that the number doesn't already exist in cache
      {
        Typeface typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        // Up to three decimals are shown, and Units is appended only to the zero label.
        string text = string.Format("{0:0.###} {1}", number, number == 0 ? Units : null);
        FormattedText formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, FontSize, brush, 1.0);
        Size textSize = new Size(formattedText.Width, formattedText.Height);
        cachedItem = new Tuple<FormattedText, Size>(formattedText, textSize); // insert new item into cache
        cache.Add(number, cachedItem);
      }
      return cachedItem;
    }

    Point start;

    private void Scale_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (IsEnabled)
      {
        start = e.GetPosition(this);
        // Capture keeps MouseMove events arriving while the pointer leaves the control during a
        // drag.
        CaptureMouse();
        if (UserInteractionStarted != null) UserInteractionStarted(this, EventArgs.Empty);
      }
    }

    private void Scale_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      ReleaseMouseCapture();
      // This runs on every left button release, whether or not a drag was started.
      if (UserInteractionEnded != null) UserInteractionEnded(this, EventArgs.Empty);
    }

    private void Scale_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      if (IsMouseCaptured)
      {
        var vec = start - e.GetPosition(this);
        double offset = Orientation == Orientation.Horizontal ? vec.X : -vec.Y;
        // Each pixel changes Value by 0.5% of its current value; for example, 10 px at Value 20
        // gives 21, clamped to the range Minimum to Maximum. Dragging up or right lowers Value,
        // and dragging down or left raises it.
        Value = Math.Max(Minimum, Math.Min(Maximum, Value + offset * Value * 0.005));
        // Resetting start makes each move incremental, so the changes compound over a long drag.
        start = e.GetPosition(this);
      }
    }

    private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      ScaleBar control = d as ScaleBar;
      // Label text depends on Units and FontSize, so cached labels are dropped for these
      // properties.
      if (e.Property == UnitsProperty || e.Property == FontSizeProperty) control.cache.Clear();
      control.InvalidateVisual();
      control.Cursor = control.Orientation == Orientation.Horizontal ? Cursors.SizeWE : Cursors.SizeNS;
    }

    static readonly int[] steps = { 1, 2, 5 };

    /// <summary>
    /// Walks the 1-2-5 series from 0.001 up by powers of ten and returns the first step whose pixel
    /// size reaches minimum. When small is nonzero, the step must also be a whole multiple of
    /// small.
    /// </summary>
    private static double FindStep(double scale, double minimum, double small = 0)
    {
      double result = 1;
      for (double n = 0.001; n <= 1000.0; n *= 10.0)
        foreach (int step in steps)
          if ((result = n * step) * scale >= minimum && (small == 0 || Divides(result, small))) return result;
      // If no candidate fits, the last one tried, the largest in the series, is returned.
      return result;
    }

    static bool Divides(double a, double b)
    {
      // A tolerance of 0.001 either side of a whole quotient absorbs floating-point error in
      // accumulated tick values, so for example 4.9999 / 5 still counts as dividing.
      double x = Math.Abs(a / b) % 1;
      return x < 0.001 || x > 0.999;
    }
  }
}
