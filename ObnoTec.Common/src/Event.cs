/*
 * A generic event-handler delegate that receives the sender and an Args<T> payload.
 */
namespace ObnoTec
{
    public delegate void Handler<T>(object sender, Args<T> e);
}
