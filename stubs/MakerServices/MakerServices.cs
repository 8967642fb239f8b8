// Stand-ins for the clients of the maker's update server (UpdateChecker) and sign-in portal (PortalService), which
// can't be had here: no update is ever known, and no one is ever signed in.
using System.Threading.Tasks;
using PrilaNor.Helper;

namespace PrilaNor.Web
{
    /// <summary>What an update check found.</summary>
    public class UpdateCheckResult
    {
    }

    public class UpdateChecker
    {
        public UpdateChecker(GlobalWebServer webServer, WebSocketManager webSocketManager)
        {
        }

        /// <summary>No update is known: null.</summary>
        public Task<UpdateCheckResult> IsServerUpdateAvailableAsync() => Task.FromResult<UpdateCheckResult>(null);

        /// <summary>No update is known: null.</summary>
        public Task<UpdateCheckResult> IsClientUpdateAvailableAsync() => Task.FromResult<UpdateCheckResult>(null);
    }

    public class PortalService
    {
        public static PortalService Instance { get; } = new PortalService();

        /// <summary>Whether someone is signed in: never.</summary>
        public BehaviorEvent<bool> OnAuthentication { get; } = new BehaviorEvent<bool>();

        private PortalService()
        {
            OnAuthentication.Emit(false);
        }
    }
}
