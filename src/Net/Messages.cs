/*
 * Plain message types passed between machines through SMAPI multiplayer messages. Screen builds
 * most of them and either hands them to the local handler or sends them to peers. Party.Apply
 * takes in a RosterMsg, and each copy of the mod keeps the seats it describes.
 */
using System.Collections.Generic;

namespace AICompanionMod.Net
{
    /// <summary>What a machine says about itself when it arrives.</summary>
    internal class HelloMsg
    {
        public bool koaAlive;
        public string name;
        public string companion;
        public string gender;
        public string danceLine;
        public string appearanceId;
        public string uiLang;
        public string modVersion;
        public string process;
    }

    /// <summary>A request to be carried to the companion's brain on another machine.</summary>
    internal class ThinkMsg
    {
        public int reqId;
        public string method;
        public string path;
        public int timeoutSec;
        public string body;
    }

    /// <summary>The answer to a <see cref="ThinkMsg"/>.</summary>
    internal class ThoughtMsg
    {
        public int reqId;
        public int status;
        public string body;
    }

    internal class CompanionConfig
    {
        public string displayName;
        public string charName;
        public string uiLang;
        public string appearanceId;
        public string danceLine;
    }

    internal class LineMsg
    {
        public long owner;
        public string npc;
        public string name;
        public string text;
        public string dialogue;
        public bool bubble;
        /// <summary>
        /// Screen.Note sets this without a dialogue or a bubble, which marks the line for the
        /// game's own speech box.
        /// </summary>
        public bool note;
    }

    internal class SayMsg
    {
        public string key;
        /// <summary>
        /// Screen.Tokens fills this from an object's properties, with each value turned into a
        /// string and null turned into an empty string; SayAbout also adds an owner entry.
        /// </summary>
        public Dictionary<string, string> args;
        public string color;
    }

    internal class VoiceMsg
    {
        public string name;
        public string audioUrl;
        public string momentsNotice;
        public bool diagnostic;
    }

    internal class EffectMsg
    {
        public string kind;
        public string arg;
    }

    internal class EmoteMsg
    {
        public string npc;
        public int emote;
    }

    internal class StateMsg
    {
        public string npc;
        public string name;
        public string bag;
        public bool paused;
        public bool parked;
        public bool cheat;
        public bool following;
    }

    internal class RosterMsg
    {
        /// <summary>
        /// Starts empty, so a new RosterMsg, like the one Party.Clear applies, takes away every
        /// seat.
        /// </summary>
        public List<RosterEntry> seats = new List<RosterEntry>();
    }

    internal class RosterEntry
    {
        public long owner;
        public string npc;
        public string name;
        public string gender;
        public string danceLine;
        /// <summary>
        /// Party.Apply compares this with the previous roster; a change here, or a seat that
        /// arrived or left, is redrawn through Looks.Invalidate.
        /// </summary>
        public string look;
        public string ownerName;
        /// <summary>
        /// Party.Mine and IsMine never count a fake seat as local, even when its owner matches.
        /// </summary>
        public bool fake;
        /// <summary>
        /// On the host machine, Party.Apply leaves this seat out of comparing and renaming.
        /// </summary>
        public bool host;
    }

    internal class ThinkingMsg
    {
        public string npc;
        public bool on;
    }

    internal class HudMsg
    {
        public string name;
        public string itemId;
        public string itemName;
        public int count;
    }

    internal class PanelMsg
    {
        public string op;
    }

    internal class EventMsg
    {
        public string type;
        public string giftItem;
        public string content;
        public string extraKind;
        public string extra;
    }

    internal class GiftMsg
    {
        public string npc;
        public string item;
    }
}
