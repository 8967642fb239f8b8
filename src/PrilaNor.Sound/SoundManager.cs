using PrilaNor.Web;

namespace PrilaNor.Sound
{
    /// <summary>The program's sound services on the web server.</summary>
    public class SoundManager
    {
        private readonly GlobalWebServer _webServer;

        public SoundManager(GlobalWebServer webServer)
        {
            _webServer = webServer;
        }
    }

    /// <summary>Spoken announcements.</summary>
    public class TextToSpeechService
    {
    }
}
