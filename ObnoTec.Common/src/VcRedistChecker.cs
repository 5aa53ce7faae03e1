/*
 * Decides whether the x86 Visual C++ runtime is usable by combining two probes. ReadRegistry reads
 * an install flag and version parts from the 32-bit registry view, and TryLoad asks the OS loader
 * for the runtime DLL. Check merges the results into a VcRedistCheckResult. There, Installed means
 * present and at least minVersion, while DllLoadable is reported separately and never lowers
 * Installed. Reason is null only when both probes succeed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ObnoTec
{
    /// <summary>
    /// Detects whether the Microsoft Visual C++ 2015-2022 x86 Redistributable is present
    /// on the local machine.
    /// </summary>
    public static class VcRedistChecker
    {
        private const string KeyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";

        public static VcRedistCheckResult Check(Version minVersion = null)
        {
            var (installed, installedVersion) = ReadRegistry();

            bool dllLoadable = false;
            if (installed) {
                // The DLL load is attempted only when the registry reports the runtime as
                // installed; the second name is tried only if the first fails to load.
                dllLoadable = TryLoad("vcruntime140.dll") || TryLoad("vcruntime140_1.dll");
            }

            bool ok = installed
                   && (minVersion == null || (installedVersion != null && installedVersion >= minVersion));

            return new VcRedistCheckResult {
                Installed        = ok,
                InstalledVersion = installedVersion,
                DllLoadable      = dllLoadable,
                Reason           = ok
                    ? (dllLoadable ? null : "Runtime installed but vcruntime140.dll failed to load")
                    : installed
                        ? $"Installed {installedVersion}, requires >= {minVersion}"
                        : "Runtime not installed (registry key missing or Installed=0)"
            };
        }

        private static (bool installed, Version version) ReadRegistry()
        {
            try {
                // Registry32 is requested explicitly so the lookup lands in the 32-bit view
                // whether the process runs as 32-bit or 64-bit.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var key  = hklm.OpenSubKey(KeyPath);
                if (key == null) return (false, null);

                // Each missing value defaults to 0, so an absent Installed reads as not installed
                // and an absent Major produces a null version.
                int installed = Convert.ToInt32(key.GetValue("Installed") ?? 0);
                int major     = Convert.ToInt32(key.GetValue("Major")     ?? 0);
                int minor     = Convert.ToInt32(key.GetValue("Minor")     ?? 0);
                int build     = Convert.ToInt32(key.GetValue("Bld")       ?? 0);
                int rbld      = Convert.ToInt32(key.GetValue("Rbld")      ?? 0);

                Version v = major > 0 ? new Version(major, minor, build, rbld) : null;
                return (installed == 1, v);
            } catch {
                return (false, null);
            }
        }

        private static bool TryLoad(string dll)
        {
            // Loads by bare name, so the normal DLL search order picks the file; the handle is
            // released at once because only loadability is reported.
            IntPtr h = LoadLibrary(dll);
            if (h == IntPtr.Zero) return false;
            FreeLibrary(h);
            return true;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);
    }

    public sealed class VcRedistCheckResult
    {
        public bool    Installed        { get; set; }
        public Version InstalledVersion { get; set; }
        public bool    DllLoadable      { get; set; }
        public string  Reason           { get; set; }
    }
}
