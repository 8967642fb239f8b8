// Stand-in for the licensing component that PrilaNor uses (namespaces Licensing and WinForms.OfflineLicensing) and
// for its licence server, which can't be had here. The server stand-in refuses every licence: no key, setting or
// file makes a licence valid.
using System.IO;

namespace Licensing
{
    /// <summary>A licence as the program holds it: the key read from its licence file, if any.</summary>
    public class License
    {
        public string Key { get; }

        public License(string key)
        {
            Key = key;
        }

        /// <summary>Asks the licence server whether the licence is valid.</summary>
        public bool Validate() => LicenseServer.Validate(Key);
    }

    /// <summary>The licence server stand-in: it refuses every licence.</summary>
    internal static class LicenseServer
    {
        public static bool Validate(string key) => false;
    }
}

namespace WinForms.OfflineLicensing
{
    /// <summary>The licence file kept on this computer.</summary>
    public static class OfflineLicenseStore
    {
        public static Licensing.License Load(string path) =>
            new Licensing.License(File.Exists(path) ? File.ReadAllText(path).Trim() : null);
    }
}
