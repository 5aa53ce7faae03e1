/*
 * Connection object returned by both mouse simulators, adding nothing to BaseReader.
 */
namespace ObnoTec.Communication
{
    public class MouseReader : BaseReader
    {
        public MouseReader()
        {
        }
    }
}
