using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;
using StardewValley;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Where what a companion says becomes something on screen, whoever is
    /// looking at it.
    ///
    /// A line travels as a message and is drawn on the screens it is for,
    /// rather than on whichever machine happened to act on the companion.
    /// </summary>
    internal static class Screen
    {
        private static IMultiplayerHelper net;
        private static IMonitor monitor;
        private static string modId;

        public static void Init(IModHelper helper, IMonitor log, IManifest manifest)
        {
            net = helper.Multiplayer;
            monitor = log;
            modId = manifest.UniqueID;
        }

        public static void Line(Companion c, string text, string dialogue, bool bubble, bool toPartnerOnly = false)
        {
            var msg = new LineMsg
            {
                owner = c.Owner, npc = c.NpcName, name = c.DisplayName,
                text = text, dialogue = dialogue, bubble = bubble,
            };

            if (toPartnerOnly)
            {
                // One player's screen: a fake owner's goes to his carrier.
                ToScreenOf(c, msg, "koa:line", m => ModEntry.Instance?.OnLine(m), carrierToo: true);
                return;
            }

            // SMAPI does not deliver a broadcast back to its sender, so this screen draws it
            // first.
            ModEntry.Instance?.OnLine(msg);
            ToPeers(msg, "koa:line");
        }

        /// <summary>A note on the game's own speech box.</summary>
        public static void Note(Companion c, string text)
        {
            var msg = new LineMsg
            {
                owner = c.Owner, npc = c.NpcName, name = c.DisplayName,
                text = text, note = true,
            };

            ToScreenOf(c, msg, "koa:line", m => ModEntry.Instance?.OnLine(m), carrierToo: true);
        }

        public static void Say(string key, object tokens, string color)
        {
            var msg = new SayMsg { key = key, args = Tokens(tokens), color = color };

            ModEntry.Instance?.OnSay(msg);
            ToPeers(msg, "koa:say");
        }

        /// <summary>
        /// Something said about a companion, on every screen. Her owner's screen
        /// gets the plain key; every other screen gets its ".friend" form.
        /// </summary>
        public static void SayAbout(Companion c, string key, object tokens, string color)
        {
            var args = Tokens(tokens);
            args["owner"] = Companions.OwnerNameOf(c.Owner);
            var ours = new SayMsg { key = key, args = args, color = color };
            var theirs = new SayMsg { key = key + ".friend", args = args, color = color };

            // A fake owner has no partner, so every screen, this one included, gets the ".friend"
            // form.
            long partner = c.IsFake ? 0 : c.Owner;
            bool whoseClick = partner != 0 && Side.IsOwner(partner);

            ModEntry.Instance?.OnSay(whoseClick ? ours : theirs);

            // Single player: this screen is the only one.
            if (Side.Single) return;

            // The partner is elsewhere, so the plain key goes to him alone.
            if (partner != 0 && !whoseClick)
                net.SendMessage(ours, "koa:say", new[] { modId }, new[] { partner });

            // Leaving out both this screen's player and the partner means no screen gets both
            // forms.
            long[] rest = Game1.getOnlineFarmers()
                .Select(f => f.UniqueMultiplayerID)
                .Where(id => id != Side.Me && id != partner)
                .ToArray();

            if (rest.Length > 0)
                net.SendMessage(theirs, "koa:say", new[] { modId }, rest);
        }

        public static void SayTo(Companion c, string key, object tokens, string color)
        {
            ToScreenOf(c, new SayMsg { key = key, args = Tokens(tokens), color = color },
                      "koa:say", m => ModEntry.Instance?.OnSay(m), carrierToo: true);
        }

        /// <summary>
        /// To one player's screen: drawn here when he is this screen's player,
        /// sent to him otherwise.
        /// </summary>
        public static void SayToPlayer(long player, string key, object tokens, string color)
        {
            var msg = new SayMsg { key = key, args = Tokens(tokens), color = color };

            // This screen's player is drawn here, as SMAPI would not deliver a message to its own
            // sender.
            if (Side.IsOwner(player)) { ModEntry.Instance?.OnSay(msg); return; }

            net.SendMessage(msg, "koa:say", new[] { modId }, new[] { player });
        }

        public static void Emote(string npc, int emote)
        {
            var msg = new EmoteMsg { npc = npc, emote = emote };

            ModEntry.Instance?.OnEmote(msg);
            ToPeers(msg, "koa:emote");
        }

        /// <summary>Whether a companion is thinking, on every screen.</summary>
        public static void Thinking(Companion c, bool on)
        {
            var msg = new ThinkingMsg { npc = c.NpcName, on = on };

            ModEntry.Instance?.OnThinking(msg);
            ToPeers(msg, "koa:thinking");
        }

        /// <summary>The roster, taken here and sent to everyone else.</summary>
        public static void Roster(RosterMsg m)
        {
            Party.Apply(m);
            ToPeers(m, "koa:roster");
        }

        /// <summary>
        /// Send a voice to the screen the companion belongs to, the same way as
        /// any other line. A fake owner's voice goes to his carrier.
        /// </summary>
        public static void Voice(Companion c, string audioUrl, string momentsNotice, bool diagnostic)
        {
            var msg = new VoiceMsg
            {
                name = c.DisplayName, audioUrl = audioUrl,
                momentsNotice = momentsNotice, diagnostic = diagnostic,
            };

            ToScreenOf(c, msg, "koa:voice", m => ModEntry.Instance?.OnVoice(m), carrierToo: true);
        }

        /// <summary>Something done on the owner's own screen, such as handing over an item.</summary>
        public static void Effect(Companion c, string kind, string arg = null)
        {
            ToScreenOf(c, new EffectMsg { kind = kind, arg = arg }, "koa:effect",
                       m => ModEntry.Instance?.OnEffect(m));
        }

        public static void State(Companion c)
        {
            var msg = new StateMsg
            {
                npc = c.NpcName, name = c.DisplayName, bag = c.BagId,
                paused = c.isPaused, parked = c.isParked, cheat = c.isCheatMode,
                following = c.isFollowing,
            };

            ToScreenOf(c, msg, "koa:state", m => ModEntry.Instance?.OnState(m));
        }

        public static void Hud(Companion c, HudMsg m)
        {
            ToScreenOf(c, m, "koa:hud", x => ModEntry.Instance?.OnHud(x));
        }

        // -------------------------------------------------------------------

        private static void ToPeers<T>(T msg, string type)
        {
            if (Side.Single) return;

            // Without player ids it reaches every connected player running this mod.
            net.SendMessage(msg, type, new[] { modId });
        }

        /// <summary>
        /// Sent to the screen the companion belongs to: the owner's, or for a
        /// fake owner, who has no screen, the carrier's when
        /// <paramref name="carrierToo"/> allows it; otherwise it is dropped.
        /// </summary>
        private static void ToScreenOf<T>(Companion c, T msg, string type, Action<T> local,
                                          bool carrierToo = false)
        {
            long target = c.Owner;

            if (c.IsFake)
            {
                if (!carrierToo)
                {
                    monitor.Log($"[screen] {type} for {c.NpcName} dropped: {c.FriendName} is a fake owner with no screen", LogLevel.Trace);
                    return;
                }
                // A fake owner's message goes to the carrier's screen instead.
                target = c.Carrier;
            }

            if (Side.IsOwner(target)) { local(msg); return; }

            net.SendMessage(msg, type, new[] { modId }, new[] { target });
        }

        private static Dictionary<string, string> Tokens(object tokens)
        {
            var dict = new Dictionary<string, string>();
            // Null tokens give empty args, not an error.
            if (tokens == null) return dict;

            // Every value becomes a string: new { count = 3 } gives "count" = "3"; a missing value
            // gives "".
            foreach (JProperty p in JObject.FromObject(tokens).Properties())
                dict[p.Name] = p.Value?.ToString() ?? "";

            return dict;
        }
    }
}
