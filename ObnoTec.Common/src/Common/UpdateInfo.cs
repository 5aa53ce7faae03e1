/*
 * Settable property bag for update details; Version is plain text, not a Version object.
 */
using System;

namespace ObnoTec.Common
{
    public class UpdateInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Changelog { get; set; }
    }
}
