using System.Collections.Generic;
using System.Linq;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Who sits at the table, and who it belongs to.
    ///
    /// Every screen keeps its own copy, and a roster that arrives replaces it
    /// whole. Seats are keyed by name; each answer carries its owner, so a
    /// screen never mistakes someone else's companion for its own.
    /// </summary>
    internal static class Party
    {
        private static IMonitor monitor;

        public static void Init(IMonitor log) => monitor = log;

        /// <summary>The roster as this screen knows it. Built lazily, per screen.</summary>
        private static readonly PerScreen<List<RosterEntry>> view =
            new(() => new List<RosterEntry>());

        /// <summary>The tick a refusal was last said on, so it is said once per tick.</summary>
        private static readonly PerScreen<int> lastSaidTick = new(() => -1);

        /// <summary>Every seat at the table.</summary>
        public static IReadOnlyList<RosterEntry> Seats => view.Value;

        /// <summary>The seat named this.</summary>
        public static RosterEntry ByNpc(string npcName) =>
            string.IsNullOrEmpty(npcName) ? null : view.Value.FirstOrDefault(e => e.npc == npcName);

        /// <summary>Whether this character sits at the table.</summary>
        public static bool IsCompanion(string npcName) => ByNpc(npcName) != null;

        /// <summary>
        /// The player this machine answers for:
        /// the one of its seats that is not a fake's.
        /// </summary>
        public static RosterEntry Mine =>
            view.Value.FirstOrDefault(e => e.owner == Side.Me && !e.fake);

        /// <summary>Whether this seat is this player's own.</summary>
        public static bool IsMine(string npcName)
        {
            // A fake seat that this player owns does not count as this player's.
            var e = ByNpc(npcName);
            return e != null && e.owner == Side.Me && !e.fake;
        }

        /// <summary>The host's seat.</summary>
        public static RosterEntry Host =>
            view.Value.FirstOrDefault(e => e.host);

        /// <summary>
        /// Take a roster. Replaces this screen's copy, redraws whose look changed,
        /// and puts each seat's name on its character.
        /// </summary>
        public static void Apply(RosterMsg m)
        {
            // On the host, the host's own seat is not refreshed from a roster.
            bool Ours(RosterEntry i) => !i.host || !Side.World;

            // The old copy is kept until the end of the comparison, because the new roster has
            // already replaced it as the view.
            List<RosterEntry> previous = view.Value;
            // A null message counts as an empty roster; this is how Clear lets go of every seat.
            List<RosterEntry> incoming = m?.seats ?? new List<RosterEntry>();
            view.Value = incoming;

            // A changed look is what needs a fresh drawing; a changed name,
            // gender or owner, or a seat come or gone, still counts as a change.
            var changed = new HashSet<string>();
            bool altered = false;

            // On the host, its own seat is left out of both passes, so a change there never
            // counts.
            foreach (RosterEntry e in incoming.Where(Ours)) {
                RosterEntry old = previous.FirstOrDefault(x => x.npc == e.npc);
                if (old == null || old.look != e.look) changed.Add(e.npc);
                // A change of name, gender or owner with an unchanged look sets altered but adds
                // nothing to changed, so Invalidate can be called with an empty set.
                if (old == null || old.look != e.look || old.name != e.name
                        || old.gender != e.gender || old.owner != e.owner) {
                    altered = true;
                }
            }
            // A seat that has gone counts as a changed look, so its drawing is invalidated too.
            foreach (RosterEntry old in previous.Where(Ours)) {
                if (!incoming.Any(x => x.npc == old.npc)) {
                    changed.Add(old.npc);
                    altered = true;
                }
            }
            if (altered) Looks.Invalidate(changed);

            // Only seats still present are renamed; a character whose seat has gone keeps the last
            // display name it was given.
            foreach (RosterEntry e in incoming.Where(Ours)) {
                NPC npc = Game1.getCharacterFromName(e.npc);
                if (npc != null && !string.IsNullOrEmpty(e.name)) npc.displayName = e.name;
            }
        }

        /// <summary>Let go of every seat.</summary>
        public static void Clear()
        {
            // An empty roster is not applied again, so Invalidate is not called for nothing.
            if (view.Value.Count == 0) return;
            Apply(new RosterMsg());
        }

        /// <summary>Someone else's companion, said once per tick however many ways touched her.</summary>
        public static bool RefuseStranger(NPC npc, string what, bool say = true)
        {
            RosterEntry e = ByNpc(npc?.Name);
            // An unknown character is not refused, and neither is this player's own real seat. A
            // fake seat this player owns is refused like anyone else's.
            if (e == null || (e.owner == Side.Me && !e.fake)) return false;
            // With say false the refusal still holds but nothing is said. The tick is remembered
            // per screen, so two screens each say it once.
            if (say && lastSaidTick.Value != Game1.ticks) {
                lastSaidTick.Value = Game1.ticks;
                Game1.chatBox?.addMessage(I18n.Get("party.owner-only", new { name = e.name, owner = e.ownerName }), Microsoft.Xna.Framework.Color.Wheat);
                monitor.Log($"[party] {Game1.player?.Name} tried to {what} {e.npc}, who is {e.ownerName}'s; refused", LogLevel.Debug);
            }
            return true;
        }
    }
}
