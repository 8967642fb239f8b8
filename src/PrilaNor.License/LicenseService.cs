/*
 * Loads the license file from the machine-wide application data folder and validates it. It logs
 * the outcome and emits it through a replaying event, so subscribers that arrive later still learn
 * the result.
 */
using System;
using System.IO;
using PrilaNor.Helper;
using PrilaNor.Web;
using WinForms.OfflineLicensing;

namespace PrilaNor.License
{
    /// <summary>
    /// Emitted once per GetLicense call that gets as far as validation.
    /// </summary>
    public class LicenseLoadedEvent
    {
        /// <summary>Whether a valid license was loaded.</summary>
        public bool success { get; }

        public LicenseLoadedEvent(bool success)
        {
            this.success = success;
        }
    }

    /// <summary>Loads the program's license file and has it validated.</summary>
    public class LicenseService
    {
        private readonly GlobalWebServer _webServer;
        /// <summary>
        /// Shadows the static Logger class inside this type, so Logger calls here go to this named
        /// instance.
        /// </summary>
        private readonly LoggerService Logger = new LoggerService("LicenseService");

        public BehaviorEvent<LicenseLoadedEvent> OnLicenseLoaded { get; } = new BehaviorEvent<LicenseLoadedEvent>();

        public Licensing.License License { get; private set; }

        public LicenseService(GlobalWebServer webServer)
        {
            _webServer = webServer;
        }

        public void GetLicense()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaNor", "license.lic");
            // If loading or validation throws, the exception leaves GetLicense and no event is
            // emitted.
            License = OfflineLicenseStore.Load(path);
            bool valid = License.Validate();
            Logger.Log(valid ? "License is valid." : "License was refused.");
            OnLicenseLoaded.Emit(new LicenseLoadedEvent(valid));
        }
    }
}
