using PrilaNor.Web;

namespace PrilaNor.Sound
{
    /// <summary>The program's sound services on the web server; GlobalServices makes it, nothing calls it yet.</summary>
    public class SoundManager
    {
        private readonly GlobalWebServer _webServer;

        public SoundManager(GlobalWebServer webServer)
        {
            _webServer = webServer;
        }
    }

    /// <summary>Spoken announcements; GlobalServices holds a place for it, nothing makes or calls it yet.</summary>
    public class TextToSpeechService
    {
    }
}
