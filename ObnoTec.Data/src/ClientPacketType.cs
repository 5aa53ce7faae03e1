/*
 * Enumerates three packet kinds, numbered 0, 1 and 2 in declaration order.
 */
namespace ObnoTec
{
    public enum ClientPacketType
    {
        Ping,
        Authorize,
        Action
    }
}
