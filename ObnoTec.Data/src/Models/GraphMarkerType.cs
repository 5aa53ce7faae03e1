namespace ObnoTec.Models
{
    /// <summary>
    /// Kind of a marked graph range: an observed characteristic (artifact) or a highlighted marker.
    /// </summary>
    public enum GraphMarkerType
    {
        ObsChr = 0,
        Marker = 1,

        // Names the graph engines use for Marker
        Highlight = Marker,
        RestPeriod = Marker,
    }
}
