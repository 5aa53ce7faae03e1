/*
 * Defines a WPF Border-derived graph control that holds plotted data, colors and view settings as
 * dependency properties and turns mouse input into scrolling, marker creation, indicator editing
 * and hover tracking, while drawing is left to derived classes through empty virtual hooks.
 * Replacing a data property calls OnPropertyChanged, and an observable list that changes in place
 * calls OnCollectionChanged. Color options are bound from a shared static options object installed
 * with InitializeOptions. Mouse handlers convert pixel positions into graph units using
 * ActualWidth, ScaleX, ScaleY and Offset and report them as bubbling routed events. The fields
 * start, draggedIndicator, markerStart and markerEnd assume a press, move and release sequence,
 * with the mouse captured in between. CreateGraph picks a concrete renderer and falls back through
 * the engines in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Handler signature shared by the Draw, DrawStarted and DrawEnded routed events; the point
    /// they carry is already in graph units, not pixels.
    /// </summary>
    public delegate void DrawEventHandler(object sender, DrawEventArgs e);
    public delegate void MarkerEventHandler(object sender, MarkerEventArgs e);
    public delegate void GraphIndicatorEventHandler(object sender, GraphIndicatorEventArgs e);

    /// <summary>
    /// Routed event data for the draw events; Point holds x = pixel X × ScaleX ÷ ActualWidth +
    /// Offset and y = (1 − pixel Y ÷ ActualHeight) × ScaleY, as computed in InvokeDraw.
    /// </summary>
    public class DrawEventArgs : RoutedEventArgs
    {
        public DrawEventArgs(Point point, RoutedEvent eventID)
            : base(eventID)
        {
            this.Point = point;
        }

        public Point Point { get; set; }
    }

    /// <summary>
    /// Carries an existing entry of Markers for MarkerClicked, or a new GraphMarker built from a
    /// drag for MarkerAdded; this class does not insert the new marker into Markers, so storing it
    /// is left to the handler.
    /// </summary>
    public class MarkerEventArgs : RoutedEventArgs
    {
        public MarkerEventArgs(GraphMarker marker, RoutedEvent eventID)
            : base(eventID)
        {
            this.Marker = marker;
        }

        public GraphMarker Marker { get; set; }
    }

    /// <summary>
    /// IDisposable is met through the virtual Dispose(bool), which is empty here and can be
    /// overridden by derived classes.
    /// </summary>
    public class GraphBaseControl : Border, IDisposable
    {
        #region Fields
        /// <summary>
        /// Packed 32-bit values written in hex; unchecked is needed because literals with the top
        /// bit set exceed int.MaxValue and can only become int constants through an unchecked cast.
        /// </summary>
        public const int markerFg = unchecked((int)0xffffa500);
        public const int markerBg = unchecked((int)0x55ffa500);

        /// <summary>
        /// Same packing as the marker pair; in both pairs the Fg and Bg values differ only in their
        /// top byte.
        /// </summary>
        public const int artifactFg = unchecked((int)0xffa5a5a5);
        public const int artifactBg = unchecked((int)0x55a5a5a5);

        /// <summary>
        /// Pointer position of the previous mouse event while captured; InvokeMouseDown seeds it
        /// and InvokeMouseMove replaces it after each move, so scroll deltas are measured per move
        /// rather than from the press.
        /// </summary>
        private Point start;
        /// <summary>
        /// Non-null only between a press on an indicator's drag zone and the following release;
        /// while set, moves change that indicator's Value instead of scrolling, and the release
        /// skips draw and marker handling.
        /// </summary>
        protected GraphIndicator draggedIndicator;
        /// <summary>
        /// Value the indicator had when its drag began, recorded in InvokeMouseDown.
        /// </summary>
        protected double dragStartValue;
        #endregion
        #region Routed events

        /// <summary>
        /// Raised on a press (after DrawStarted) and on every captured move that is not an
        /// indicator drag, with the pointer converted to graph units.
        /// </summary>
        public static readonly RoutedEvent DrawEvent = EventManager.RegisterRoutedEvent("Draw", RoutingStrategy.Bubble, typeof(DrawEventHandler), typeof(GraphBaseControl));

        public event DrawEventHandler Draw
        {
            add { AddHandler(DrawEvent, value); }
            remove { RemoveHandler(DrawEvent, value); }
        }

        #endregion

        #region DrawStarted / Ended routed events

        /// <summary>
        /// Raised once per press that does not hit an indicator, before the first Draw of that
        /// press.
        /// </summary>
        public static readonly RoutedEvent DrawStartedEvent = EventManager.RegisterRoutedEvent("DrawStarted", RoutingStrategy.Bubble, typeof(DrawEventHandler), typeof(GraphBaseControl));

        public event DrawEventHandler DrawStarted
        {
            add { AddHandler(DrawStartedEvent, value); }
            remove { RemoveHandler(DrawStartedEvent, value); }
        }

        #endregion

        #region DrawEvent

        /// <summary>
        /// Raised on every left-button release over the control except the one ending an indicator
        /// drag; it can therefore also follow a press on an indicator's delete or comment zone,
        /// which raised no DrawStarted.
        /// </summary>
        public static readonly RoutedEvent DrawEndedEvent = EventManager.RegisterRoutedEvent("DrawEnded", RoutingStrategy.Bubble, typeof(DrawEventHandler), typeof(GraphBaseControl));

        public event DrawEventHandler DrawEnded
        {
            add { AddHandler(DrawEndedEvent, value); }
            remove { RemoveHandler(DrawEndedEvent, value); }
        }

        #endregion

        #region MarkerClicked routed event

        /// <summary>
        /// Raised from a press in the top 20 pixels that falls within 5 pixels of a marker's span;
        /// see InvokeMouseDown.
        /// </summary>
        public static readonly RoutedEvent MarkerClickedEvent = EventManager.RegisterRoutedEvent("MarkerClicked", RoutingStrategy.Bubble, typeof(MarkerEventHandler), typeof(GraphBaseControl));

        public event MarkerEventHandler MarkerClicked
        {
            add { AddHandler(MarkerClickedEvent, value); }
            remove { RemoveHandler(MarkerClickedEvent, value); }
        }

        /// <summary>
        /// Raised on release after a marker-adding drag of non-zero length, with start and end
        /// ordered so StartTime is not after EndTime.
        /// </summary>
        public static readonly RoutedEvent MarkerAddedEvent = EventManager.RegisterRoutedEvent("MarkerAdded", RoutingStrategy.Bubble, typeof(MarkerEventHandler), typeof(GraphBaseControl));

        public event MarkerEventHandler MarkerAdded
        {
            add { AddHandler(MarkerAddedEvent, value); }
            remove { RemoveHandler(MarkerAddedEvent, value); }
        }

        #endregion

        #region Indicator events

        /// <summary>
        /// Raised once when a drag starts on an indicator's handle, not on each move; during the
        /// drag the new value is written straight into the indicator.
        /// </summary>
        public static readonly RoutedEvent IndicatorDragEvent = EventManager.RegisterRoutedEvent("IndicatorDrag", RoutingStrategy.Bubble, typeof(GraphIndicatorEventHandler), typeof(GraphBaseControl));

        public event GraphIndicatorEventHandler IndicatorDrag
        {
            add { AddHandler(IndicatorDragEvent, value); }
            remove { RemoveHandler(IndicatorDragEvent, value); }
        }

        /// <summary>
        /// Raised by a press on an indicator's delete zone; this class only reports it and leaves
        /// Indicators unchanged.
        /// </summary>
        public static readonly RoutedEvent IndicatorDeleteEvent = EventManager.RegisterRoutedEvent("IndicatorDelete", RoutingStrategy.Bubble, typeof(GraphIndicatorEventHandler), typeof(GraphBaseControl));

        public event GraphIndicatorEventHandler IndicatorDelete
        {
            add { AddHandler(IndicatorDeleteEvent, value); }
            remove { RemoveHandler(IndicatorDeleteEvent, value); }
        }

        /// <summary>
        /// Raised for presses in an indicator's comment zone; StartPosition is the press point in
        /// control pixels.
        /// </summary>
        public static readonly RoutedEvent IndicatorCommentEditEvent = EventManager.RegisterRoutedEvent("IndicatorCommentEdit", RoutingStrategy.Bubble, typeof(GraphIndicatorEventHandler), typeof(GraphBaseControl));

        public event GraphIndicatorEventHandler IndicatorCommentEdit
        {
            add { AddHandler(IndicatorCommentEditEvent, value); }
            remove { RemoveHandler(IndicatorCommentEditEvent, value); }
        }

        /// <summary>
        /// Raised first on every left-button press, before indicator hit testing, so it fires even
        /// when an indicator consumes the press.
        /// </summary>
        public static readonly RoutedEvent GraphMouseDownEvent = EventManager.RegisterRoutedEvent("GraphMouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GraphBaseControl));

        public event RoutedEventHandler GraphMouseDown
        {
            add { AddHandler(GraphMouseDownEvent, value); }
            remove { RemoveHandler(GraphMouseDownEvent, value); }
        }
        #endregion

        #region Buffer events

        public static readonly RoutedEvent RedrawBufferEvent = EventManager.RegisterRoutedEvent("RedrawBuffer", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GraphBaseControl));

        public event RoutedEventHandler RedrawBuffer
        {
            add { AddHandler(RedrawBufferEvent, value); }
            remove { RemoveHandler(RedrawBufferEvent, value); }
        }

        public static readonly RoutedEvent RenderBufferEvent = EventManager.RegisterRoutedEvent("RenderBuffer", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(GraphBaseControl));

        public event RoutedEventHandler RenderBuffer
        {
            add { AddHandler(RenderBufferEvent, value); }
            remove { RemoveHandler(RenderBufferEvent, value); }
        }
        #endregion

        #region Dependency properties

        /// <summary>
        /// Left edge of the visible window in graph x units. It binds two-way by default, so drag
        /// scrolling writes back to a bound source. Drag scrolling keeps it at or above 0, and at
        /// or below MaximumOffset when that is non-negative.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register("Offset", typeof(double), typeof(GraphBaseControl), new FrameworkPropertyMetadata(0.0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, PropertyChangedCallback));
        /// <summary>
        /// Upper bound for Offset, applied only during captured moves; the default -1, like any
        /// negative value, disables the bound. It has no change callback, so changing it does not
        /// re-clamp the current Offset.
        /// </summary>
        public static readonly DependencyProperty MaximumOffsetProperty = DependencyProperty.Register("MaximumOffset", typeof(int), typeof(GraphBaseControl), new UIPropertyMetadata(-1));
        /// <summary>
        /// Value at the top of the plot: pixel y maps linearly from 0 at the bottom to ScaleY at
        /// the top, both for draw events and for indicator positions.
        /// </summary>
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(GraphBaseControl), new UIPropertyMetadata(1.0d, PropertyChangedCallback));
        /// <summary>
        /// Width of the visible window in graph x units, so pixels per unit = ActualWidth ÷ ScaleX;
        /// for example, 800 px with ScaleX 10 gives 80 px per unit.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(GraphBaseControl), new UIPropertyMetadata(1.0d, PropertyChangedCallback));

        /// <summary>
        /// Data lists use DataChangedCallback, which also follows in-place edits when the list
        /// implements INotifyCollectionChanged; a plain list only notifies when the whole property
        /// is replaced.
        /// </summary>
        public static readonly DependencyProperty WorkRestLinesProperty = DependencyProperty.Register("WorkRestLines", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty StimParamsProperty = DependencyProperty.Register("StimParams", typeof(IList<StimSample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty IndicatorsProperty = DependencyProperty.Register("Indicators", typeof(IList<GraphIndicator>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));

        /// <summary>
        /// The four channel lists are addressed by index through EmgProperties, and BindChannel
        /// fills them from the data context.
        /// </summary>
        public static readonly DependencyProperty Channel1Property = DependencyProperty.Register("Channel1", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Channel2Property = DependencyProperty.Register("Channel2", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Channel3Property = DependencyProperty.Register("Channel3", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Channel4Property = DependencyProperty.Register("Channel4", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));

        /// <summary>
        /// Only two template and two threshold slots exist, matching BindChannel, which binds them
        /// for channels 1 and 2 only.
        /// </summary>
        public static readonly DependencyProperty Template1Property = DependencyProperty.Register("Template1", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Template2Property = DependencyProperty.Register("Template2", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));

        /// <summary>
        /// Four stim slots, reached by index through StimProperties and GetStim; the SetupStim
        /// overloads decide which source goes into which slot.
        /// </summary>
        public static readonly DependencyProperty Stim1Property = DependencyProperty.Register("Stim1", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Stim2Property = DependencyProperty.Register("Stim2", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Stim3Property = DependencyProperty.Register("Stim3", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Stim4Property = DependencyProperty.Register("Stim4", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));

        public static readonly DependencyProperty Threshold1Property = DependencyProperty.Register("Threshold1", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty Threshold2Property = DependencyProperty.Register("Threshold2", typeof(IList<Sample>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));

        /// <summary>
        /// Index n holds the property for channel n+1; BindChannel and ClearBindings rely on this
        /// order.
        /// </summary>
        public static readonly DependencyProperty[] EmgProperties = new DependencyProperty[] { Channel1Property, Channel2Property, Channel3Property, Channel4Property };
        public static readonly DependencyProperty[] TemplateProperties = new DependencyProperty[] { Template1Property, Template2Property };
        public static readonly DependencyProperty[] ThresholdProperties = new DependencyProperty[] { Threshold1Property, Threshold2Property };
        /// <summary>
        /// Groups cleared together by ClearBindings; the stim properties are not part of it, so
        /// they stay bound until ClearStim or SetupStim changes them.
        /// </summary>
        public static readonly DependencyProperty[][] AllProperties = new DependencyProperty[][] {
            EmgProperties, TemplateProperties, ThresholdProperties,
        };

        /// <summary>
        /// Index n is slot Stim(n+1), in the same order as StimColorProperties.
        /// </summary>
        public static readonly DependencyProperty[] StimProperties = new DependencyProperty[] { Stim1Property, Stim2Property, Stim3Property, Stim4Property };

        public static readonly DependencyProperty IsThreshold1EnabledProperty = DependencyProperty.Register("IsThreshold1Enabled", typeof(bool), typeof(GraphBaseControl), new UIPropertyMetadata(true, PropertyChangedCallback));
        public static readonly DependencyProperty IsThreshold2EnabledProperty = DependencyProperty.Register("IsThreshold2Enabled", typeof(bool), typeof(GraphBaseControl), new UIPropertyMetadata(true, PropertyChangedCallback));
        public static readonly DependencyProperty IsFilledProperty = DependencyProperty.Register("IsFilled", typeof(bool), typeof(GraphBaseControl), new UIPropertyMetadata(false, PropertyChangedCallback));
        public static readonly DependencyProperty TemplateThicknessProperty = DependencyProperty.Register("TemplateThickness", typeof(double), typeof(GraphBaseControl), new UIPropertyMetadata(30.0d, PropertyChangedCallback));

        /// <summary>
        /// When false, captured moves no longer shift Offset by the pointer delta, although the
        /// MaximumOffset clamp below still applies to the current value; it has no change callback.
        /// </summary>
        public static readonly DependencyProperty IsScrollingEnabledProperty = DependencyProperty.Register("IsScrollingEnabled", typeof(bool), typeof(GraphBaseControl), new UIPropertyMetadata(true));

        /// <summary>
        /// Set true by a press that starts drawing and false on the following release; presses on
        /// an indicator's drag, delete or comment zone leave it unchanged. It binds two-way by
        /// default.
        /// </summary>
        public static readonly DependencyProperty IsScrollingProperty = DependencyProperty.Register("IsScrolling", typeof(bool), typeof(GraphBaseControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty MaximumXProperty = DependencyProperty.Register("MaximumX", typeof(double), typeof(GraphBaseControl), new UIPropertyMetadata(0.0d, PropertyChangedCallback));

        /// <summary>
        /// Read by marker click testing and by the indicator layout, which reserves
        /// Constants.GraphsMarkerHeight at the top only when ShowMarkers and MarkerHeaders are true
        /// and the list is non-empty.
        /// </summary>
        public static readonly DependencyProperty MarkersProperty = DependencyProperty.Register("Markers", typeof(IList<GraphMarker>), typeof(GraphBaseControl), new UIPropertyMetadata(null, DataChangedCallback));
        public static readonly DependencyProperty MarkerHeadersProperty = DependencyProperty.Register("MarkerHeaders", typeof(bool), typeof(GraphBaseControl), new UIPropertyMetadata(true, PropertyChangedCallback));

        public static readonly DependencyProperty ShowMarkersProperty = DependencyProperty.Register("ShowMarkers", typeof(bool), typeof(GraphBaseControl), new UIPropertyMetadata(true, PropertyChangedCallback));
        public static readonly DependencyProperty StimSkipProperty = DependencyProperty.Register("StimSkip", typeof(int), typeof(GraphBaseControl), new UIPropertyMetadata(0, PropertyChangedCallback));

        /// <summary>
        /// Graph point nearest the pointer within 7 pixels while the mouse is not captured, or
        /// null; captured moves other than indicator drags and MouseLeave clear it.
        /// </summary>
        public static readonly DependencyProperty HoverPointProperty = DependencyProperty.Register("HoverPoint", typeof(GraphPoint?), typeof(GraphBaseControl), new UIPropertyMetadata(null, PropertyChangedCallback));

        /// <summary>
        /// When true, the next press, drag and release define a marker span instead of scrolling,
        /// and that release switches it back off. Its changes call OnIsAddingMarkerChanged rather
        /// than OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty IsAddingMarkerProperty = DependencyProperty.Register("IsAddingMarker", typeof(bool), typeof(GraphBaseControl), new PropertyMetadata(false, IsAddingMarkerChanged));
        /// <summary>
        /// Type given to the marker raised by MarkerAdded; it is read at release time, so a change
        /// during the drag affects the result.
        /// </summary>
        public static readonly DependencyProperty AddingMarkerTypeProperty = DependencyProperty.Register("AddingMarkerType", typeof(GraphMarkerType), typeof(GraphBaseControl), new PropertyMetadata(GraphMarkerType.ObsChr));

        public bool EnableHoverDots { get; set; }

        #endregion

        #region Color properties

        /// <summary>
        /// Every color property notifies OnPropertyChanged with its registered name when it
        /// changes; while bound to the options object, the bound value overrides these defaults.
        /// </summary>
        public static readonly DependencyProperty WorkColor1Property = DependencyProperty.Register("WorkColor1", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Red, PropertyChangedCallback));
        public static readonly DependencyProperty WorkColor2Property = DependencyProperty.Register("WorkColor2", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Green, PropertyChangedCallback));
        public static readonly DependencyProperty WorkColor3Property = DependencyProperty.Register("WorkColor3", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Gold, PropertyChangedCallback));
        public static readonly DependencyProperty WorkColor4Property = DependencyProperty.Register("WorkColor4", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Blue, PropertyChangedCallback));

        public static readonly DependencyProperty RestColor1Property = DependencyProperty.Register("RestColor1", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Salmon, PropertyChangedCallback));
        public static readonly DependencyProperty RestColor2Property = DependencyProperty.Register("RestColor2", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.LimeGreen, PropertyChangedCallback));
        public static readonly DependencyProperty RestColor3Property = DependencyProperty.Register("RestColor3", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Yellow, PropertyChangedCallback));
        public static readonly DependencyProperty RestColor4Property = DependencyProperty.Register("RestColor4", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.CornflowerBlue, PropertyChangedCallback));

        public static readonly DependencyProperty RegaColorProperty = DependencyProperty.Register("RegaColor", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Gray, PropertyChangedCallback));

        public static readonly DependencyProperty StimColor1Property = DependencyProperty.Register("StimColor1", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Green, PropertyChangedCallback));
        public static readonly DependencyProperty StimColor2Property = DependencyProperty.Register("StimColor2", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Green, PropertyChangedCallback));
        public static readonly DependencyProperty StimColor3Property = DependencyProperty.Register("StimColor3", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Green, PropertyChangedCallback));
        public static readonly DependencyProperty StimColor4Property = DependencyProperty.Register("StimColor4", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Green, PropertyChangedCallback));

        public static readonly DependencyProperty TemplateColor1Property = DependencyProperty.Register("TemplateColor1", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Yellow, PropertyChangedCallback));
        public static readonly DependencyProperty TemplateColor2Property = DependencyProperty.Register("TemplateColor2", typeof(Color), typeof(GraphBaseControl), new UIPropertyMetadata(Colors.Yellow, PropertyChangedCallback));

        /// <summary>
        /// Index n maps to StimColor(n+1), matching StimProperties, so GetStim(n) and
        /// GetStimColor(n) describe the same slot.
        /// </summary>
        public static readonly DependencyProperty[] StimColorProperties = new DependencyProperty[] { StimColor1Property, StimColor2Property, StimColor3Property, StimColor4Property };

        /// <summary>
        /// Properties bound by name to the shared options object, because Binding(prop.Name) is
        /// used, so each needs a same-named property on that object. WorkColor3/4 and RestColor3/4
        /// are not listed and keep their own values.
        /// </summary>
        public static readonly DependencyProperty[] OptionProperties = new DependencyProperty[] {
            IsFilledProperty, RegaColorProperty,
            WorkColor1Property, WorkColor2Property, RestColor1Property, RestColor2Property,
            StimColor1Property, StimColor2Property, StimColor3Property, StimColor4Property,
            TemplateColor1Property, TemplateColor2Property, 
        };

        #region Marker properties

        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        public int MaximumOffset
        {
            get { return (int)GetValue(MaximumOffsetProperty); }
            set { SetValue(MaximumOffsetProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public IList<Sample> WorkRestLines
        {
            get { return (IList<Sample>)GetValue(WorkRestLinesProperty); }
            set { SetValue(WorkRestLinesProperty, value); }
        }

        public IList<StimSample> StimParams
        {
            get { return (IList<StimSample>)GetValue(StimParamsProperty); }
            set { SetValue(StimParamsProperty, value); }
        }

        public IList<GraphIndicator> Indicators
        {
            get { return (IList<GraphIndicator>)GetValue(IndicatorsProperty); }
            set { SetValue(IndicatorsProperty, value); }
        }

        public IList<Sample> Channel1
        {
            get { return (IList<Sample>)GetValue(Channel1Property); }
            set { SetValue(Channel1Property, value); }
        }

        public IList<Sample> Channel2
        {
            get { return (IList<Sample>)GetValue(Channel2Property); }
            set { SetValue(Channel2Property, value); }
        }

        public IList<Sample> Channel3
        {
            get { return (IList<Sample>)GetValue(Channel3Property); }
            set { SetValue(Channel3Property, value); }
        }

        public IList<Sample> Channel4
        {
            get { return (IList<Sample>)GetValue(Channel4Property); }
            set { SetValue(Channel4Property, value); }
        }

        public IList<Sample> Template1
        {
            get { return (IList<Sample>)GetValue(Template1Property); }
            set { SetValue(Template1Property, value); }
        }

        public IList<Sample> Template2
        {
            get { return (IList<Sample>)GetValue(Template2Property); }
            set { SetValue(Template2Property, value); }
        }

        public IList<Sample> Stim1
        {
            get { return (IList<Sample>)GetValue(Stim1Property); }
            set { SetValue(Stim1Property, value); }
        }

        public IList<Sample> Stim2
        {
            get { return (IList<Sample>)GetValue(Stim2Property); }
            set { SetValue(Stim2Property, value); }
        }

        public IList<Sample> Stim3
        {
            get { return (IList<Sample>)GetValue(Stim3Property); }
            set { SetValue(Stim3Property, value); }
        }

        public IList<Sample> Stim4
        {
            get { return (IList<Sample>)GetValue(Stim4Property); }
            set { SetValue(Stim4Property, value); }
        }

        public IList<Sample> Threshold1
        {
            get { return (IList<Sample>)GetValue(Threshold1Property); }
            set { SetValue(Threshold1Property, value); }
        }

        public IList<Sample> Threshold2
        {
            get { return (IList<Sample>)GetValue(Threshold2Property); }
            set { SetValue(Threshold2Property, value); }
        }

        public IList<GraphMarker> Markers
        {
            get { return (IList<GraphMarker>)GetValue(MarkersProperty); }
            set { SetValue(MarkersProperty, value); }
        }

        public bool IsThreshold1Enabled
        {
            get { return (bool)GetValue(IsThreshold1EnabledProperty); }
            set { SetValue(IsThreshold1EnabledProperty, value); }
        }

        public bool IsThreshold2Enabled
        {
            get { return (bool)GetValue(IsThreshold2EnabledProperty); }
            set { SetValue(IsThreshold2EnabledProperty, value); }
        }

        public bool IsFilled
        {
            get { return (bool)GetValue(IsFilledProperty); }
            set { SetValue(IsFilledProperty, value); }
        }

        public double TemplateThickness
        {
            get { return (double)GetValue(TemplateThicknessProperty); }
            set { SetValue(TemplateThicknessProperty, value); }
        }

        public bool IsScrollingEnabled
        {
            get { return (bool)GetValue(IsScrollingEnabledProperty); }
            set { SetValue(IsScrollingEnabledProperty, value); }
        }

        public bool IsScrolling
        {
            get { return (bool)GetValue(IsScrollingProperty); }
            set { SetValue(IsScrollingProperty, value); }
        }

        public double MaximumX
        {
            get { return (double)GetValue(MaximumXProperty); }
            set { SetValue(MaximumXProperty, value); }
        }

        public bool MarkerHeaders
        {
            get { return (bool)GetValue(MarkerHeadersProperty); }
            set { SetValue(MarkerHeadersProperty, value); }
        }

        public bool ShowMarkers
        {
            get { return (bool)GetValue(ShowMarkersProperty); }
            set { SetValue(ShowMarkersProperty, value); }
        }

        public int StimSkip
        {
            get { return (int)GetValue(StimSkipProperty); }
            set { SetValue(StimSkipProperty, value); }
        }

        public GraphPoint? HoverPoint
        {
            get { return (GraphPoint?)GetValue(HoverPointProperty); }
            set { SetValue(HoverPointProperty, value); }
        }

        public bool IsAddingMarker
        {
            get { return (bool)GetValue(IsAddingMarkerProperty); }
            set { SetValue(IsAddingMarkerProperty, value); }
        }

        public GraphMarkerType AddingMarkerType
        {
            get { return (GraphMarkerType)GetValue(AddingMarkerTypeProperty); }
            set { SetValue(AddingMarkerTypeProperty, value); }
        }

        #endregion



        public Color WorkColor1
        {
            get { return (Color)GetValue(WorkColor1Property); }
            set { SetValue(WorkColor1Property, value); }
        }

        public Color WorkColor2
        {
            get { return (Color)GetValue(WorkColor2Property); }
            set { SetValue(WorkColor2Property, value); }
        }

        public Color WorkColor3
        {
            get { return (Color)GetValue(WorkColor3Property); }
            set { SetValue(WorkColor3Property, value); }
        }

        public Color WorkColor4
        {
            get { return (Color)GetValue(WorkColor4Property); }
            set { SetValue(WorkColor4Property, value); }
        }

        public Color RestColor1
        {
            get { return (Color)GetValue(RestColor1Property); }
            set { SetValue(RestColor1Property, value); }
        }

        public Color RestColor2
        {
            get { return (Color)GetValue(RestColor2Property); }
            set { SetValue(RestColor2Property, value); }
        }

        public Color RestColor3
        {
            get { return (Color)GetValue(RestColor3Property); }
            set { SetValue(RestColor3Property, value); }
        }

        public Color RestColor4
        {
            get { return (Color)GetValue(RestColor4Property); }
            set { SetValue(RestColor4Property, value); }
        }

        public Color RegaColor
        {
            get { return (Color)GetValue(RegaColorProperty); }
            set { SetValue(RegaColorProperty, value); }
        }

        public Color StimColor1
        {
            get { return (Color)GetValue(StimColor1Property); }
            set { SetValue(StimColor1Property, value); }
        }

        public Color StimColor2
        {
            get { return (Color)GetValue(StimColor2Property); }
            set { SetValue(StimColor2Property, value); }
        }

        public Color StimColor3
        {
            get { return (Color)GetValue(StimColor3Property); }
            set { SetValue(StimColor3Property, value); }
        }

        public Color StimColor4
        {
            get { return (Color)GetValue(StimColor4Property); }
            set { SetValue(StimColor4Property, value); }
        }

        public Color TemplateColor1
        {
            get { return (Color)GetValue(TemplateColor1Property); }
            set { SetValue(TemplateColor1Property, value); }
        }

        public Color TemplateColor2
        {
            get { return (Color)GetValue(TemplateColor2Property); }
            set { SetValue(TemplateColor2Property, value); }
        }

        #endregion
        #region Static methods

        /// <summary>
        /// Shared by every instance; a control binds to it in its constructor and in Loaded only if
        /// it has been set by then.
        /// </summary>
        private static INotifyPropertyChanged options;

        /// <summary>
        /// Replaces the shared options object for controls constructed or loaded afterwards;
        /// controls that are already loaded keep the bindings they made to the previous object.
        /// </summary>
        public static void InitializeOptions(INotifyPropertyChanged _options)
        {
            options = _options;
        }

        /// <summary>
        /// Returns a renderer for the requested engine, stepping down SkiaSharp → DirectX → GdiHigh
        /// → GdiLow whenever a constructor throws, with any exception swallowed at each step. A
        /// request starts at its own step, so engines above it are never tried. GdiLow is created
        /// outside a try, so its failure reaches the caller, and an engine value outside these four
        /// throws InvalidOperationException.
        /// </summary>
        public static GraphBaseControl CreateGraph(GraphEngine engine)
        {
            if (engine == GraphEngine.SkiaSharp)
            {
                try
                {
                    // Creating the instance inside a lambda puts the reference to the concrete
                    // type in its own compiled method, so an error loading that type or its
                    // dependencies surfaces when the delegate runs, inside this try.
                    return new Func<GraphBaseControl>(() => new SkiaSharpGraph())();
                }
                catch
                {
                    // Changing engine lets control fall into the next if-block, which now matches.
                    engine = GraphEngine.DirectX;
                }
            }

            if (engine == GraphEngine.DirectX)
            {
                try
                {
                    return new Func<GraphBaseControl>(() => new SlimDxGraph())();
                }
                catch
                {
                    engine = GraphEngine.GdiHigh;
                }
            }

            if (engine == GraphEngine.GdiHigh)
            {
                try
                {
                    // GdiGraph(false) is used for GdiHigh and GdiGraph(true) for GdiLow; the
                    // argument is the only difference between these two steps.
                    return new Func<GraphBaseControl>(() => new GdiGraph(false))();
                }
                catch
                {
                    engine = GraphEngine.GdiLow;
                }
            }

            if (engine == GraphEngine.GdiLow)
                return new GdiGraph(true);

            throw new InvalidOperationException("Invalid graph engine: " + engine.ToString());
        }
        #endregion
        #region Constructor

        /// <summary>
        /// Wires the mouse events to the Invoke methods. If InitializeOptions was already called,
        /// it also binds the option properties at once, so they hold option values before Loaded;
        /// Loaded repeats the binding and adds the PropertyChanged subscription.
        /// </summary>
        public GraphBaseControl()
        {
            Loaded += new RoutedEventHandler(GraphBaseControl_Loaded);
            Unloaded += new RoutedEventHandler(GraphBaseControl_Unloaded);

            this.MouseLeftButtonDown += new MouseButtonEventHandler(GraphBaseControl_MouseLeftButtonDown);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(GraphBaseControl_MouseLeftButtonUp);
            this.MouseMove += new MouseEventHandler(GraphBaseControl_MouseMove);
            this.MouseLeave += new MouseEventHandler(GraphBaseControl_MouseLeave);

            // Draws only the left and bottom edges; Thickness takes left, top, right, bottom, so
            // 1, 0, 0, 1.
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#444"));
            BorderThickness = new Thickness(1, 0, 0, 1);

            if (options != null)
            {
                foreach (var prop in OptionProperties)
                    SetBinding(prop, new Binding(prop.Name) { Source = options });
            }
        }


        /// <summary>
        /// Pixel-space points searched for hover matching; this class never adds to the list, so
        /// hover only sees whatever entries it holds when the pointer moves.
        /// </summary>
        protected List<GraphPoint> graphPoints = new List<GraphPoint>();
        /// <summary>
        /// Flag set to true whenever input alters something visible (hover, marker span, dragged
        /// indicator); it starts true and this class never sets it back to false.
        /// </summary>
        protected bool changed = true;
        /// <summary>
        /// Marker span in graph x units while a marker is being added; -1 in both means no span is
        /// pending. A press with IsAddingMarker sets both, and captured moves update markerEnd.
        /// </summary>
        protected double markerStart = -1;
        protected double markerEnd = -1;
        #endregion

        #region Bindings

        /// <summary>
        /// Removes bindings from the channel, template and threshold properties only, so stim and
        /// option bindings remain. Clearing returns each property to its default of null, which
        /// runs DataChangedCallback for any list that was set.
        /// </summary>
        public void ClearBindings()
        {
            foreach (DependencyProperty[] group in AllProperties)
            {
                foreach (DependencyProperty dp in group) BindingOperations.ClearBinding(this, dp);
            }
        }

        /// <summary>
        /// channel is 1-based (1–4), and values outside that range throw from the array index.
        /// Paths are relative to the DataContext and the suffix is appended directly, so
        /// BindChannel(2, "X") binds Channel2 to "Channel2.SamplesX", Template2 to
        /// "Template2.Samples" and Threshold2 to "Threshold2". Channels 3 and 4 get only the
        /// channel binding.
        /// </summary>
        public void BindChannel(int channel, string suffix)
        {
            SetBinding(EmgProperties[channel - 1], new Binding("Channel" + channel.ToString() + ".Samples" + suffix));
            if (channel <= 2)
            {
                SetBinding(TemplateProperties[channel - 1], new Binding("Template" + channel.ToString() + ".Samples"));
                SetBinding(ThresholdProperties[channel - 1], new Binding("Threshold" + channel.ToString()));
            }
        }

        /// <summary>
        /// Resets StimSkip and clears all four stim bindings, leaving every stim slot at null.
        /// </summary>
        public void ClearStim()
        {
            StimSkip = 0;
            foreach (DependencyProperty dp in StimProperties) BindingOperations.ClearBinding(this, dp);
        }

        /// <summary>
        /// Binds slots 1..stimCount to the data context's Stim1..StimN and clears the rest; for
        /// example, stimCount 2 binds Stim1 and Stim2 and clears Stim3 and Stim4. A count of 0 or
        /// less clears all four, and 4 or more binds all four. StimSkip is reset to 0.
        /// </summary>
        public void SetupStim(int stimCount)
        {
            DependencyProperty[] properties = GraphBaseControl.StimProperties;
            StimSkip = 0;

            for (int n = 0; n < 4; n++)
            {
                if (n < stimCount) SetBinding(properties[n], new Binding("Stim" + (n + 1).ToString()));
                else BindingOperations.ClearBinding(this, properties[n]);
            }
        }

        /// <summary>
        /// Calls the virtual Dispose(true), then SuppressFinalize, so a finalizer declared by a
        /// derived class does not also run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Spreads up to four stim sources over two graphs using only their first two slots: graph1
        /// gets Stim1 and Stim3, graph2 gets Stim2 and Stim4. With stimCount 3, graph1.Stim1←Stim1,
        /// graph1.Stim2←Stim3 and graph2.Stim1←Stim2, and graph2.StimSkip becomes 2 (1 for counts
        /// of 2 or less). Slots above the count are not cleared here, so earlier bindings in them
        /// stay.
        /// </summary>
        public static void SetupStim(GraphBaseControl graph1, GraphBaseControl graph2, int stimCount)
        {
            if (stimCount > 0)
                graph1.SetBinding(GraphBaseControl.Stim1Property,
                    new Binding("Stim1"));
            if (stimCount > 1)
                graph2.SetBinding(GraphBaseControl.Stim1Property,
                    new Binding("Stim2"));

            if (stimCount > 2)
                graph1.SetBinding(GraphBaseControl.Stim2Property,
                    new Binding("Stim3"));
            if (stimCount > 3)
                graph2.SetBinding(GraphBaseControl.Stim2Property,
                    new Binding("Stim4"));

            graph1.StimSkip = 0;
            graph2.StimSkip = stimCount > 2 ? 2 : 1;
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Undoes what Loaded set up. The removed delegate is a new instance, but removal still
        /// works because delegates compare by target and method. Clearing the option bindings
        /// returns those properties to their defaults while the control is unloaded.
        /// </summary>
        private void GraphBaseControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (options != null) options.PropertyChanged -= new PropertyChangedEventHandler(Options_PropertyChanged);

            foreach (DependencyProperty dp in OptionProperties) BindingOperations.ClearBinding(this, dp);
        }

        /// <summary>
        /// Runs on every load, including after an unload, so the bindings cleared by Unloaded come
        /// back; the bindings made by the constructor are replaced by these.
        /// </summary>
        private void GraphBaseControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (options != null)
            {
                options.PropertyChanged += new PropertyChangedEventHandler(Options_PropertyChanged);

                foreach (DependencyProperty dp in OptionProperties)
                    SetBinding(dp, new Binding(dp.Name) { Source = options });
            }
        }

        /// <summary>
        /// Positions are taken relative to this control, the coordinate space that all the Invoke
        /// methods expect.
        /// </summary>
        private void GraphBaseControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.InvokeMouseDown(e.GetPosition(this));
        }

        private void GraphBaseControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.InvokeMouseUp(e.GetPosition(this));
        }

        private void GraphBaseControl_MouseMove(object sender, MouseEventArgs e)
        {
            this.InvokeMouseMove(e.GetPosition(this));
        }

        private void GraphBaseControl_MouseLeave(object sender, MouseEventArgs e)
        {
            this.InvokeMouseLeave();
        }
        #endregion

        #region Other callbacks

        /// <summary>
        /// Forwards only option names ending in "Color"; such a name can therefore reach
        /// OnPropertyChanged twice for one change, here and through the bound property's own
        /// callback, while names such as IsFilled arrive only through the callback.
        /// </summary>
        private void Options_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.EndsWith("Color")) OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Subscribed by DataChangedCallback to every observable data list; in-place edits arrive
        /// as OnCollectionChanged without saying which list changed.
        /// </summary>
        private void CollectionChangedCallback(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnCollectionChanged();
        }
        #endregion

        #region Invokations

        /// <summary>
        /// Maps pixels to graph units; for example, with width 800, ScaleX 10 and Offset 5, X 400
        /// gives 400 × 10 / 800 + 5 = 10, and with height 200 and ScaleY 2, Y 50 gives (1 − 0.25) ×
        /// 2 = 1.5.
        /// </summary>
        private void InvokeDraw(Point point, RoutedEvent routedEvent)
        {
            var x = point.X * this.ScaleX / this.ActualWidth + this.Offset;
            var y = (1.0 - point.Y / this.ActualHeight) * ScaleY;

            this.RaiseEvent(new DrawEventArgs(new Point(x, y), routedEvent));
        }

        /// <summary>
        /// Order matters: GraphMouseDown is raised first, then indicator hit testing may consume
        /// the press, and only after that do drawing, scrolling, marker creation and marker click
        /// testing start.
        /// </summary>
        protected void InvokeMouseDown(Point point)
        {
            this.RaiseEvent(new RoutedEventArgs(GraphMouseDownEvent));

            double actualWidth = this.ActualWidth;
            double actualHeight = this.ActualHeight;
            double pixelsPerSecond = actualWidth / this.ScaleX;
            double offset = this.Offset;
            start = point;

            // Check if mouse down is on an indicator
            IndicatorHitArea hitArea;
            GraphIndicator hitIndicator = GetIndicatorAtPoint(point, out hitArea);
            
            // Delete and comment presses neither capture the mouse nor set IsScrolling, so their
            // release goes through the normal DrawEnded path in InvokeMouseUp.
            if (hitIndicator != null && hitArea != IndicatorHitArea.None)
            {
                switch (hitArea)
                {
                    case IndicatorHitArea.Delete:
                        this.RaiseEvent(new GraphIndicatorEventArgs(hitIndicator, IndicatorDeleteEvent));
                        break;
                        
                    case IndicatorHitArea.Comment:
                        this.RaiseEvent(new GraphIndicatorEventArgs(hitIndicator, IndicatorCommentEditEvent)
                        {
                            StartPosition = point
                        });
                        break;
                        
                    case IndicatorHitArea.Drag:
                        // Capture keeps move and release events coming while the pointer is
                        // outside the control, so the drag keeps updating the value until release.
                        draggedIndicator = hitIndicator;
                        dragStartValue = hitIndicator.Value;
                        this.RaiseEvent(new GraphIndicatorEventArgs(hitIndicator, IndicatorDragEvent)
                        {
                            StartPosition = point
                        });
                        this.CaptureMouse();
                        break;
                }
                return;
            }

            // Start drawing
            InvokeDraw(point, DrawStartedEvent);
            // start equals point here, so DrawStarted and the first Draw carry the same
            // coordinates.
            InvokeDraw(start, DrawEvent);

            this.CaptureMouse();

            IsScrolling = true;

            if (this.IsAddingMarker)
            {
                // Uses the same x mapping as InvokeDraw: with width 800, ScaleX 10 (80 px per
                // unit) and Offset 5, a press at X 400 starts the span at 400 / 80 + 5 = 10.
                markerStart = markerEnd = (point.X / pixelsPerSecond) + offset;
                this.changed = true;
            }

            // Check marker click
            if (point.Y < 20 && this.Markers != null)
            {
                // Markers are scanned from last to first, so the later entry wins where spans
                // overlap, and a 5-pixel margin on each end widens the clickable range. At 80 px
                // per unit and Offset 5, a marker from 10 to 10.1 s covers 400–408 px and accepts
                // presses strictly between 395 and 413. This test also runs while a marker is
                // being added.
                for (int n = this.Markers.Count - 1; n >= 0; n--)
                {
                    GraphMarker marker = this.Markers[n];
                    double markerX1 = (marker.StartTime.TotalSeconds - offset) * pixelsPerSecond;
                    double markerX2 = (marker.EndTime.TotalSeconds - offset) * pixelsPerSecond;

                    if (point.X > markerX1 - 5 && point.X < markerX2 + 5)
                    {
                        this.RaiseEvent(new MarkerEventArgs(marker, MarkerClickedEvent));
                        break;
                    }
                }
            }
        }

        protected GraphIndicator GetIndicatorAtPoint(Point point, out IndicatorHitArea hitArea)
        {
            hitArea = IndicatorHitArea.None;
            var indicators = Indicators;
            if (indicators == null || indicators.Count == 0) return null;

            double height = this.ActualHeight;
            double maxValue = ScaleY;
            // Matches the header reservation used for drawing markers, so indicator y positions
            // line up whether or not a header strip is shown.
            double indicatorAreaTop = ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0 
                ? Constants.GraphsMarkerHeight : 0;
            double indicatorAreaHeight = height - indicatorAreaTop;

            // Indicators are checked in list order, and the first one in range with a matching
            // zone wins; a press at X 250 or beyond matches no zone and testing moves on to the
            // next indicator.
            foreach (var indicator in indicators)
            {
                // Calculate Y position of indicator
                double value = indicator.Value / maxValue;
                // With no header reserved, height 200 and ScaleY 4, an indicator with value 1 sits
                // at y = 200 × (1 − 0.25) = 150, so presses with Y strictly between 135 and 165
                // are candidates.
                double y = indicatorAreaTop + indicatorAreaHeight * (1 - value);

                // Hit detection buffer (15px around indicator line)
                if (Math.Abs(point.Y - y) < 15)
                {
                    // Check Delete area at X: 35-50, above the indicator line
                    if (point.X >= 35 && point.X <= 50 && point.Y < y)
                    {
                        // Delete is tested first because its X range overlaps the drag zone: X
                        // 35–50 above the line deletes, the same X on or below the line drags. X
                        // exactly 50 deletes above the line and opens the comment zone on or below
                        // it.
                        hitArea = IndicatorHitArea.Delete;
                        return indicator;
                    }
                    // Check drag area (left side, X < 50)
                    else if (point.X < 50)
                    {
                        hitArea = IndicatorHitArea.Drag;
                        return indicator;
                    }
                    // Check comment area (X from 50 to 250)
                    else if (point.X >= 50 && point.X < 250)
                    {
                        hitArea = IndicatorHitArea.Comment;
                        return indicator;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Capture is released before any of the return paths below, so no path leaves the mouse
        /// captured.
        /// </summary>
        protected void InvokeMouseUp(Point point)
        {
            this.ReleaseMouseCapture();
            var endPoint = point;

            // Check if we were dragging an indicator
            if (draggedIndicator != null)
            {
                // Drag position is already set by mouse move
                draggedIndicator = null;
                // The drag ends without DrawEnded and without touching markers or IsScrolling,
                // matching the press that began it, which started no drawing either.
                return;
            }

            InvokeDraw(endPoint, DrawEndedEvent);

            this.IsScrolling = false;

            // Runs only when a marker span was started on press. Min and Max order the span
            // because dragging left makes markerEnd smaller, so 12 then 10 gives a marker from 10
            // to 12 s. A zero-length click raises nothing but still switches IsAddingMarker off.
            if (markerStart >= 0 && markerEnd >= 0)
            {
                if (Math.Abs(markerEnd - markerStart) > 0)
                {
                    double start = Math.Min(markerStart, markerEnd);
                    double end = Math.Max(markerStart, markerEnd);
                    GraphMarkerType type = this.AddingMarkerType;

                    // Cleared before the event is raised, so handlers run with no span pending.
                    markerStart = -1;
                    markerEnd = -1;

                    this.RaiseEvent(new MarkerEventArgs(new GraphMarker
                    {
                        StartTime = TimeSpan.FromSeconds(start),
                        EndTime = TimeSpan.FromSeconds(end),
                        Type = type
                    },
                        MarkerAddedEvent));
                }

                this.IsAddingMarker = false;
            }
        }

        /// <summary>
        /// Captured moves edit something (indicator value, marker span or Offset), while uncaptured
        /// moves only update HoverPoint.
        /// </summary>
        protected void InvokeMouseMove(Point point)
        {
            if (this.IsMouseCaptured)
            {
                var _point = point;
                double actualWidth = this.ActualWidth;
                double actualHeight = this.ActualHeight;
                
                // Check if dragging an indicator
                if (draggedIndicator != null)
                {
                    double maxValue = ScaleY;
                    double indicatorAreaTop = ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0 
                        ? Constants.GraphsMarkerHeight : 0;
                    double indicatorAreaHeight = actualHeight - indicatorAreaTop;
                    
                    // Convert Y position back to Value
                    double relativeY = (_point.Y - indicatorAreaTop) / indicatorAreaHeight;
                    // Inverse of the layout in GetIndicatorAtPoint: with no header, height 200 and
                    // ScaleY 4, Y 50 gives relativeY 0.25 and a value of 3, and Y below 200 gives
                    // a negative value that the clamp raises to 0.
                    double newValue = maxValue * (1 - relativeY);
                    
                    // Clamp to valid range
                    newValue = Math.Max(0, Math.Min(maxValue, newValue));
                    
                    // Update indicator position
                    draggedIndicator.Value = newValue;
                    // The Indicators list itself is not modified, so no collection notification
                    // follows; setting changed is what flags the move.
                    changed = true;
                    
                    // Update start for smooth dragging
                    start = point;
                }
                else
                {
                    double pixelsPerSecond = actualWidth / this.ScaleX;
                    // change is previous minus current, so dragging left gives a positive X and
                    // moves Offset forward; at 800 px and ScaleX 10, an 80-pixel left drag adds 80
                    // × 10 / 800 = 1 unit.
                    Vector change = start - _point;
                    double offset = this.Offset;

                    if (this.IsAddingMarker)
                    {
                        // While a marker is being added, moves extend markerEnd with the same
                        // mapping as the press and do not scroll; Offset is still reassigned
                        // below, unchanged unless MaximumOffset lowers it.
                        markerEnd = (_point.X / pixelsPerSecond) + this.Offset;
                        this.changed = true;
                    }
                    else if (this.IsScrollingEnabled)
                        offset = Math.Max(0, (this.Offset + (change.X * ScaleX / this.ActualWidth)));

                    if (MaximumOffset >= 0) offset = Math.Min(MaximumOffset, offset);     //to not go beyond maximum offset
                    this.Offset = offset;

                    // Moving start forward makes each delta relative to the last move, so the view
                    // follows the pointer instead of re-adding the whole drag distance.
                    start = point;

                    InvokeDraw(start, DrawEvent);

                    // Hover is dropped during any captured move other than an indicator drag.
                    if (this.HoverPoint != null)
                    {
                        this.HoverPoint = null;
                        this.changed = true;
                    }
                }
            }
            else
            {
                var _point = point;
                int index = -1;
                double dist = 0;
                // Squared distances avoid square roots: the limit 7 × 7 = 49 means within 7
                // pixels, so dx 3, dy 5 (34) qualifies while dx 5, dy 5 (50) does not.
                double distLimit = 7 * 7;

                for (int n = 0; n < this.graphPoints.Count; n++)
                {
                    var marker = this.graphPoints[n];

                    double dx = marker.X - _point.X;
                    double dy = marker.Y - _point.Y;

                    double dist2 = dx * dx + dy * dy;

                    if (dist2 < distLimit)
                    {
                        // The strict comparison keeps the earlier point when two are equally
                        // close.
                        if (index == -1 || dist > dist2)
                        {
                            index = n;
                            dist = dist2;
                        }
                    }
                }

                // HoverPoint and changed are written only when the hovered point differs, so a
                // pointer moving over the same point does not keep raising the flag.
                if (index == -1)
                {
                    if (this.HoverPoint != null)
                    {
                        this.HoverPoint = null;
                        this.changed = true;
                    }
                }
                else
                {
                    var marker = this.graphPoints[index];
                    if (this.HoverPoint == null)
                    {
                        this.HoverPoint = marker;
                        this.changed = true;
                    }
                    else
                    {
                        var o = this.HoverPoint.Value;
                        // GraphPoint is a value type (it is used as GraphPoint?), so points are
                        // compared field by field on X, Y and Value rather than by reference.
                        if (o.X != marker.X || o.Y != marker.Y || o.Value != marker.Value)
                        {
                            this.HoverPoint = marker;
                            this.changed = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears hover only if one is shown, then sets changed.
        /// </summary>
        protected void InvokeMouseLeave()
        {
            if (this.HoverPoint != null)
            {
                this.HoverPoint = null;
                this.changed = true;
            }
        }
        #endregion

        #region Inherited members

        /// <summary>
        /// index is 0-based (0–3) into StimProperties; a slot with no binding or value returns
        /// null.
        /// </summary>
        protected IList<Sample> GetStim(int index)
        {
            return (IList<Sample>)GetValue(GraphBaseControl.StimProperties[index]);
        }

        /// <summary>
        /// Same 0-based index as GetStim, read from StimColorProperties.
        /// </summary>
        protected Color GetStimColor(int index)
        {
            return (Color)GetValue(GraphBaseControl.StimColorProperties[index]);
        }

        /// <summary>
        /// Hook for derived classes, called when any observable data list changes in place.
        /// </summary>
        protected virtual void OnCollectionChanged()
        {
        }

        /// <summary>
        /// Receives a dependency property's registered name, or an option name ending in "Color";
        /// it is empty here.
        /// </summary>
        protected virtual void OnPropertyChanged(string name)
        {
        }

        /// <summary>
        /// Hook called on every change of IsAddingMarker, including the reset done on release.
        /// </summary>
        protected virtual void OnIsAddingMarkerChanged()
        {
        }
        #endregion

        #region Static callbacks and overrides

        /// <summary>
        /// Moves the CollectionChanged subscription from the old list to the new one before
        /// notifying, so a replaced list no longer calls back into this control. Lists without
        /// INotifyCollectionChanged are accepted but only notify on replacement.
        /// </summary>
        protected static void DataChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var g = d as GraphBaseControl;

            var oldValue = e.OldValue as INotifyCollectionChanged;
            var newValue = e.NewValue as INotifyCollectionChanged;

            if (oldValue != null) oldValue.CollectionChanged -= g.CollectionChangedCallback;
            if (newValue != null) newValue.CollectionChanged += g.CollectionChangedCallback;

            g.OnPropertyChanged(e.Property.Name);
        }

        /// <summary>
        /// Used by most visual settings; it forwards only the registered property name, not the
        /// values.
        /// </summary>
        protected static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var g = d as GraphBaseControl;
            g.OnPropertyChanged(e.Property.Name);
        }

        /// <summary>
        /// Fires when IsAddingMarker is switched on and again when it is switched off, for example
        /// by the release in InvokeMouseUp.
        /// </summary>
        protected static void IsAddingMarkerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var g = d as GraphBaseControl;
            g.OnIsAddingMarkerChanged();
        }
        #endregion
        #region IDisposable

        /// <summary>
        /// disposing is true when reached through Dispose(); this class holds nothing to release
        /// itself.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
    }
}
