/*
 * Creates a missing directory chain from the outermost absent parent inward, and deletes only the
 * files directly inside a directory while leaving its subdirectories.
 */
using System.IO;

namespace ObnoTec {

    public static class DirectoryUtil {

        public static void EnsureDirectory(string path)
        {
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) {
                EnsureDirectory(Path.GetDirectoryName(path));
                Directory.CreateDirectory(path);
            }
        }

        public static void ClearDirectory(string path)
        {
            foreach (var file in Directory.GetFiles(path))
                File.Delete(file);
        }
    }
}
