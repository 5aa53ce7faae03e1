/*
 * Builds paths against the process's current working directory and against the entry assembly's
 * folder; the two differ whenever the app starts from another directory.
 */
using System.IO;
using System.Reflection;

namespace ObnoTec {
    public static class PathHelper {

        public static string CommonAppData(string path)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), path);
        }

        public static string GetAppPath()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }
    }
}
