/*
 * Settable property bag with no logic; unset strings stay null and MessageVersion stays 0.
 */
namespace ObnoTec.Common
{
    public class ManualUpdateInfo
    {
        public string Name { get; set; }
        public string Message { get; set; }
        public int MessageVersion { get; set; }
        public string Url { get; set; }

    }
}
