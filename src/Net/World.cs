using StardewModdingAPI;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Where what a player does reaches the world, whichever screen did it.
    ///
    /// The world's own screen acts on it at once; any other screen sends it
    /// to the host, whose copy of the mod seats every companion.
    /// </summary>
    internal static class World
    {
        private static IMultiplayerHelper net;
        private static string modId;

        public static void Init(IModHelper helper, IManifest manifest)
        {
            net = helper.Multiplayer;
            modId = manifest.UniqueID;
        }

        public static void Event(string type, string giftItem, string customContent, object extraData)
        {
            // On the world's own screen the event is handled here with this screen as its sender,
            // and the return keeps it from also going to the host. It is dropped while
            // ModEntry.Instance is still null.
            if (Side.World) { ModEntry.Instance?.OnWorldEvent(Side.Me, type, giftItem, customContent, extraData); return; }

            var msg = new EventMsg { type = type, giftItem = giftItem, content = customContent };
            // The extra value travels as a kind tag plus its text, and ReadExtra turns it back. A
            // bool or int comes back typed, any other type comes back as its ToString text, and
            // null sends no kind so it reads back as null.
            if (extraData is bool b) { msg.extraKind = "bool"; msg.extra = b.ToString(); }
            else if (extraData is int i) { msg.extraKind = "int"; msg.extra = i.ToString(); }
            else if (extraData != null) { msg.extraKind = "string"; msg.extra = extraData.ToString(); }

            ToHost(msg, "koa:event");
        }

        public static void Gift(string npcName, string itemName)
        {
            if (Side.World) { ModEntry.Instance?.OnWorldGift(Side.Me, npcName, itemName); return; }

            ToHost(new GiftMsg { npc = npcName, item = itemName }, "koa:gift");
        }

        public static void Panel(string op)
        {
            if (Side.World) { ModEntry.Instance?.OnWorldPanel(Side.Me, op); return; }

            ToHost(new PanelMsg { op = op }, "koa:panel");
        }

        /// <summary>The extra value an <see cref="EventMsg"/> carries, as it was sent.</summary>
        public static object ReadExtra(EventMsg ev)
        {
            switch (ev.extraKind)
            {
                case "bool": return bool.Parse(ev.extra);
                case "int": return int.Parse(ev.extra);
                case "string": return ev.extra;
                default: return null;
            }
        }

        // -------------------------------------------------------------------

        private static void ToHost<T>(T msg, string type)
        {
            // The message goes only to the host player and only to this mod's id.
            net.SendMessage(msg, type, new[] { modId }, new[] { Side.Host });
        }
    }
}
