// Stand-in for the licensing component that PrilaNor uses (namespaces Licensing and WinForms.OfflineLicensing) and
// for its license server, which can't be had here. The server stand-in refuses every license: no key, setting or
// file makes a license valid.
using System.IO;

namespace Licensing
{
    /// <summary>A license as the program holds it: the key read from its license file, if any.</summary>
    public class License
    {
        public string Key { get; }

        public License(string key)
        {
            Key = key;
        }

        /// <summary>Asks the license server whether the license is valid.</summary>
        public bool Validate() => LicenseServer.Validate(Key);
    }

    /// <summary>The license server stand-in: it refuses every license.</summary>
    internal static class LicenseServer
    {
        public static bool Validate(string key) => false;
    }
}

namespace WinForms.OfflineLicensing
{
    /// <summary>The license file kept on this computer.</summary>
    public static class OfflineLicenseStore
    {
        public static Licensing.License Load(string path) =>
            new Licensing.License(File.Exists(path) ? File.ReadAllText(path).Trim() : null);
    }
}
