namespace ObnoTec
{
    /// <summary>
    /// Marks a model that travels in packets and database blobs; it has no members.
    /// </summary>
    public interface ICommonPacketable
    {
    }

    /// <summary>
    /// The data part's name for <see cref="ICommonPacketable"/>.
    /// </summary>
    public interface IPacketable : ICommonPacketable
    {
    }
}
