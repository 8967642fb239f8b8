/*
 * Nullable radio settings for a tune request; SetDataRefValue in RadioService skips every null
 * frequency, so a client sets only the radios whose values it sends.
 */
using EmbedIO;
using ProSimSDK;
using PrilaNor.Enums;
using PrilaNor.Navigraph;
using WebSocketManager = PrilaNor.Web.WebSocketManager;

namespace PrilaNor.Radio.Model;

public class RadioModel
{
        public bool Com1Active { get; set; } = false;
        public bool Com2Active { get; set; } = false;
        public int? Com1ActiveFreq { get; set; }
        public int? Com1StandbyFreq { get; set; }
        public int? Com2ActiveFreq { get; set; }
        public int? Com2StandbyFreq { get; set; }
        
        public int? Nav1ActiveFreq { get; set; }
        public int? Nav1StandbyFreq { get; set; }
        public int? Nav2ActiveFreq { get; set; }
        public int? Nav2StandbyFreq { get; set; }
}
