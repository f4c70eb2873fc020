using System;
using System.Collections.Generic;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Tells the players when the other side has no copy of this mod, or a
    /// different one.
    ///
    /// SMAPI reads the peer's manifest at the handshake, so the answer is
    /// already there the tick they connect. What is not there is the name,
    /// which is why this waits a few seconds and then says what it knows anyway.
    /// </summary>
    internal static class PeerCheck
    {
        private static IMonitor monitor;
        private static IManifest me;

        /// <summary>
        /// A chat notice held back until the peer's name is known, or until the tries run out.
        /// </summary>
        private sealed class Pending
        {
            public string Key;        // party.host-no-mod, party.peer-no-mod, or party.peer-version
            public string Theirs;     // the other side's version, if there is one
            public bool IsHost;
            public int Tries;
        }

        // Tries, twice a second, to wait for the name before saying it without one.
        private const int NameTries = 20;

        /// <summary>
        /// The IDs are tried in order, and the first one found decides which ID the peer is said to
        /// run.
        /// </summary>
        private static readonly string[] RenvedorIds = { "RENVEDOR.Mod", "RENVEDOR.StardewValley" };

        /// <summary>
        /// Only peers with a different ID or version are listed here. A peer with no copy at all is
        /// never listed.
        /// </summary>
        private static readonly HashSet<long> mismatched = new HashSet<long>();

        private static readonly Dictionary<long, Pending> waiting = new Dictionary<long, Pending>();

        public static void Init(IModHelper helper, IMonitor m, IManifest manifest)
        {
            monitor = m;
            me = manifest;

            helper.Events.Multiplayer.PeerConnected += OnPeerConnected;
            // A player who disconnects is forgotten, so a rejoin is checked again from scratch.
            helper.Events.Multiplayer.PeerDisconnected +=
                (_, e) => { mismatched.Remove(e.Peer.PlayerID); waiting.Remove(e.Peer.PlayerID); };
            helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
            {
                mismatched.Clear();
                waiting.Clear();
            };
        }

        /// <summary>
        /// Their copy disagrees with ours, so their mod messages are dead on this
        /// wire and should not be acted on.
        ///
        /// The version is not the only way copies differ: the mod may also run
        /// under its other ID. What is compared is the ID and the version, which
        /// says "is this the copy I am running".
        /// </summary>
        public static bool Mismatched(long playerId) => mismatched.Contains(playerId);

        private static void OnPeerConnected(object sender, PeerConnectedEventArgs e)
        {
            IMultiplayerPeer peer = e.Peer;

            // A split-screen peer runs this very copy.
            if (peer.IsSplitScreen) return;

            // The host checks everyone; a guest checks only the host.
            if (!Side.World && !peer.IsHost) return;

            string ourId = me.UniqueID;

            string theirRenvedor = null, theirId = null;

            // A peer without SMAPI has no mod list, so theirId stays null and the peer is reported
            // as missing the mod.
            if (peer.HasSmapi)
            {
                foreach (string id in RenvedorIds)
                {
                    IMultiplayerPeerMod mod = peer.GetMod(id);
                    if (mod != null)
                    {
                        theirId = id;
                        // A copy that reports no version shows as "?", which never equals ours, so
                        // it counts as a mismatch.
                        theirRenvedor = mod.Version?.ToString() ?? "?";
                        break;
                    }
                }
            }

            string ours = me.Version.ToString();

            // Nothing of ours on the other end is a missing mod, under either ID,
            // and not a version that needs an update.
            if (theirId == null)
            {
                monitor.Log($"[peer] {peer.PlayerID} ({(peer.IsHost ? "host" : "guest")}) has no RenvedorMod", LogLevel.Info);
                // A missing mod is only announced. It is not added to mismatched.
                waiting[peer.PlayerID] = new Pending
                {
                    Key = peer.IsHost ? "party.host-no-mod" : "party.peer-no-mod",
                    IsHost = peer.IsHost,
                };
                return;
            }

            // Both must match. The same version under the other ID is still a mismatch.
            if (theirId == ourId && theirRenvedor == ours)
            {
                monitor.Log($"[peer] {peer.PlayerID} has RenvedorMod {theirRenvedor}, same as here", LogLevel.Trace);
                return;
            }

            // The ID is shown only when it differs from ours, for example "1.2.0 (RENVEDOR.Mod)".
            string shown = theirId == ourId ? theirRenvedor : theirRenvedor + " (" + theirId + ")";

            mismatched.Add(peer.PlayerID);
            monitor.Log($"[peer] {peer.PlayerID} has RenvedorMod {shown}, here {ours} ({ourId}); their mod messages are dropped", LogLevel.Warn);

            waiting[peer.PlayerID] = new Pending
            {
                Key = "party.peer-version", Theirs = shown, IsHost = peer.IsHost,
            };
        }

        public static void Tick()
        {
            // Names are looked up through Game1.GetPlayer, which is only asked once the world is
            // ready.
            if (waiting.Count == 0 || !Context.IsWorldReady) return;
            if (Game1.ticks % 30 != 0) return;      // twice a second is plenty

            // Finished entries are removed after the loop, because the dictionary cannot change
            // while it is enumerated.
            List<long> done = new List<long>();

            foreach ((long id, Pending p) in waiting)
            {
                string name = Game1.GetPlayer(id)?.Name;
                // Each visit counts as one try. With 20 tries at 30 ticks apart, the notice goes
                // out nameless after 600 ticks.
                p.Tries++;

                if (!string.IsNullOrWhiteSpace(name) || p.Tries >= NameTries)
                {
                    if (string.IsNullOrWhiteSpace(name))
                        name = I18n.Get(p.IsHost ? "party.the-host" : "party.a-player");

                    Game1.chatBox?.addMessage(
                        I18n.Get(p.Key, new { name, theirs = p.Theirs ?? "", ours = me.Version.ToString() }),
                        Microsoft.Xna.Framework.Color.Orange);

                    done.Add(id);
                }
            }

            foreach (long id in done) waiting.Remove(id);
        }
    }
}
