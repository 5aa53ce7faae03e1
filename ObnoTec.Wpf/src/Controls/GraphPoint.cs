namespace ObnoTec.Controls
{
    /// <summary>
    /// A drawn sample that the hover dot can snap to: its pixel position, its value and its x before
    /// the scroll offset.
    /// </summary>
    public struct GraphPoint
    {
        public float X;
        public float Y;
        public double Value;
        public double NonOffsetX;
    }

    /// <summary>
    /// The drawing engines of GraphBaseControl.CreateGraph, tried in this order.
    /// </summary>
    public enum GraphEngine
    {
        SkiaSharp,
        DirectX,
        GdiHigh,
        GdiLow,
    }

    /// <summary>
    /// Where a mouse press hits an indicator line.
    /// </summary>
    public enum IndicatorHitArea
    {
        None,
        Delete,
        Comment,
        Drag,
    }

    public enum GdiContextState
    {
        Idle,
        Drawing,
        Ready,
    }
}
