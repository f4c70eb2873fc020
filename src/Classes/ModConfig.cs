/*
 * Holds user-adjustable settings as properties with default values, such as the chat API address
 * and key bindings.
 */
using StardewModdingAPI;

namespace AICompanionMod
{
    public class ModConfig
    {
        public string TargetNPCName { get; set; } = "koa";
        public string FlowerDanceLine { get; set; } = "auto";
        public string ApiUrl { get; set; } = "http://localhost:3000/api/chat";
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string WebAssetPath { get; set; } = "";
        public SButton PushToTalkKey { get; set; } = SButton.V;
        public SButton CompanionPanelKey { get; set; } = SButton.F7;
        public bool AutoImeSwitch { get; set; } = true;
    }
}
