using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Monsters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Every seated KOA, the host's own among them. Her own KOA is a Companion like
    /// the rest.
    /// </summary>
    internal static class Companions
    {
        private static readonly Dictionary<long, Companion> seats = new Dictionary<long, Companion>();

        // Fake owners' ids start at the bottom of the space no Steam id reaches.
        private const long FakeBase = long.MinValue + 1;
        /// <summary>
        /// Fake ids count upward from FakeBase, so the first fake is FakeBase and the log shows it
        /// as #1 (Owner - FakeBase + 1). Reset sets the counter back, and it clears the drawer too,
        /// so no kept fake can meet a reused id.
        /// </summary>
        private static long nextFake = FakeBase;

        private static IMonitor monitor;
        private static Func<string> hostNpcName;
        private static Func<string> hostDisplayName;

        /// <summary>
        /// The fakes packed away, their ids kept: a fake added again under the
        /// same name is the same companion again.
        /// </summary>
        private static readonly Dictionary<string, Companion> drawer =
            new Dictionary<string, Companion>(StringComparer.Ordinal);

        public static void Init(IMonitor log, Func<string> npcNameOfHost, Func<string> displayNameOfHost)
        {
            monitor = log;
            hostNpcName = npcNameOfHost;
            hostDisplayName = displayNameOfHost;
        }

        public static Companion Get(long owner) => seats.TryGetValue(owner, out var c) ? c : null;

        /// <summary>
        /// This is a copy, so callers may change seats while they walk it.
        /// </summary>
        public static List<Companion> All => seats.Values.ToList();

        /// <summary>The seat whose companion has this NPC name.</summary>
        public static Companion ByNpc(string npcName)
        {
            // An empty name never matches a seat.
            if (string.IsNullOrEmpty(npcName)) return null;
            foreach (var c in seats.Values)
                if (c.NpcName == npcName) return c;
            return null;
        }

        /// <summary>
        /// The seat this copy of the game owns. With no network she is the host's
        /// KOA, the only one that exists.
        /// </summary>
        public static Companion Mine => Get(Side.Me);

        /// <summary>
        /// Whether an owner's KOA is running. A fake owner's KOA is held for her
        /// by the one who called for it.
        /// </summary>
        public static bool KoaAlive(long owner)
        {
            var c = Get(owner);
            if (c == null) return false;
            // A fake has no KOA of her own. She is alive exactly when her carrier's seat is alive,
            // and she is dead if the carrier has no seat.
            return c.IsFake ? Get(c.Carrier)?.Alive == true : c.Alive;
        }


        /// <summary>The name to show, wherever the owner is: her Steam name online, her invented one for a fake.</summary>
        public static string OwnerNameOf(long owner)
        {
            var c = Get(owner);
            // A fake is checked first, because her shown owner is the friend name, not a farmer.
            if (c != null && c.IsFake) return c.FriendName;
            if (!string.IsNullOrEmpty(c?.OwnerName)) return c.OwnerName;
            return Game1.GetPlayer(owner)?.Name ?? owner.ToString();
        }

        // ---------------------------------------------------------------- roster

        /// <summary>The host's own companion, sitting before anybody has come to the table.</summary>
        public static Companion SeatHost()
        {
            var id = Side.Me;
            var npc = hostNpcName();
            // A seat is reused only while the NPC name matches. Otherwise it is replaced, and the
            // host's own NPC is never unspawned.
            if (seats.TryGetValue(id, out var mine) && mine.NpcName == npc) return mine;

            mine = new Companion(id, npc, isHostOwn: true, carrier: id, friend: null)   // the host holds her own
            {
                OwnerName = Game1.player?.Name ?? "",
                DisplayName = hostDisplayName() ?? npc,
                Look = BrainClient.AppearanceId,
                Process = Side.Process,
                Spawned = true,
            };
            seats[id] = mine;
            TableTalk.Seat(id);
            monitor.Log($"[party] seated the host's own companion '{npc}'", LogLevel.Debug);
            Broadcast();
            Screen.State(mine);
            return mine;
        }

        public static void OnHello(long from, HelloMsg h)
        {
            var look = h.appearanceId ?? "";
            // A bad look is dropped rather than refused. With no look, NameFor falls back to the
            // owner's id.
            if (look.Length > 0 && !Looks.IsLookId(look))
            {
                monitor.Log($"[party] Hello from {from} carried look '{look}', which is not one; she is seated without a look", LogLevel.Warn);
                look = "";
            }
            var process = h.process ?? "";

            // --- who is this seat for, and is it somebody else's KOA -----
            Companion c;
            if (from == Side.Me)                              // the screen speaking for the host
                c = SeatHost();
            else
            {
                c = Get(from);
                if (c == null && !h.koaAlive)
                {
                    // No KOA at that seat: she is only met once somebody runs one
                    monitor.Log($"[party] Hello from {from} says no KOA is running; not seated", LogLevel.Debug);
                    return;
                }
                // This check runs before any seat is made or changed. A turned-away owner keeps no
                // seat, even one she held before.
                if (TwinsOf(look, process, from).FirstOrDefault() is { } twin)
                {
                    TurnAway(from, twin);                     // same KOA, two seats
                    return;
                }
                // Once she is seated properly, a later turn-away may speak to her again.
                turnedAway.Remove(from);
                // The NPC name is kept while the look is the same. A new look means a new name and
                // a fresh NPC.
                var npc = c != null && c.Look == look ? c.NpcName : NameFor(look, from);
                if (c != null && c.NpcName != npc)            // their look changed: a new npc
                {
                    Unspawn(c);
                    seats.Remove(from);
                    TableTalk.Forget(from);
                    c = null;
                }
                if (c == null)
                {
                    c = new Companion(from, npc, isHostOwn: false, carrier: from, friend: null);
                    seats[from] = c;
                    TableTalk.Seat(from);
                }
            }

            c.Look = look;
            c.Process = process;
            c.Alive = h.koaAlive;
            // With no name in the Hello, the name the seat already knew is kept, or else the
            // farmer's name, or else the bare id.
            c.OwnerName = string.IsNullOrEmpty(h.name) ? OwnerNameOf(from) : h.name;
            if (!string.IsNullOrEmpty(h.companion)) c.DisplayName = h.companion;
            if (string.IsNullOrEmpty(c.DisplayName)) c.DisplayName = c.NpcName;
            if (!string.IsNullOrEmpty(h.gender)) c.Gender = h.gender;
            c.DanceLine     = h.danceLine ?? "";
            c.UiLang        = h.uiLang ?? "";
            c.ModVersion    = h.modVersion ?? "";
            c.LastHello     = DateTime.Now;

            // The host's own KOA wins over a guest seat with the same look from another process.
            // Those guests are turned away instead of her.
            if (from == Side.Me)                              // her own KOA landed here
                foreach (var twin in TwinsOf(look, process, from))
                    TurnAway(twin.Owner, c);

            var role = from == Side.Host ? "host" : "guest";
            monitor.Log($"[brain] Hello from {c.OwnerName} ({from}): koa={(h.koaAlive ? "alive" : "dead")} role={role} companion={c.NpcName} look={c.Look} mod={c.ModVersion}", LogLevel.Info);

            Broadcast();
            // The host's own companion is never brought here; SeatHost already marks her as
            // spawned.
            if (!c.IsHostOwn && c.Alive && !c.Spawned)
                Spawn(c);
            Screen.State(c);
        }

        /// <summary>
        /// Seats already held by the same KOA (its look id) for another owner,
        /// unless both run in the same process.
        /// </summary>
        static List<Companion> TwinsOf(string look, string process, long owner)
        {
            // An empty or malformed look never makes twins, so such seats are told apart only by
            // owner.
            if (!Looks.IsLookId(look)) return new List<Companion>();
            return seats.Values.Where(x => x.Owner != owner && !x.IsFake
                    && x.Look == look
                    && (process.Length == 0 || x.Process != process))
                .ToList();
        }

        private static readonly HashSet<long> turnedAway = new HashSet<long>();

        /// <summary>
        /// The same KOA, some other creator: she goes as she came, with a line to
        /// say so. Not a fault, so the card does not go red.
        /// </summary>
        static void TurnAway(long owner, Companion twin)
        {
            var name = OwnerNameOf(owner);
            var c = Get(owner);
            if (c != null) { Unspawn(c); seats.Remove(owner); TableTalk.Forget(owner); Broadcast(); }
            // The seat is dropped on every such Hello. The log line and the orange notice come
            // only once, until she leaves or is seated.
            if (!turnedAway.Add(owner)) return;              // heard once, not every Hello

            monitor.Log($"[party] {name} ({owner}) runs the KOA already seated for {OwnerNameOf(twin.Owner)} (look {twin.Look}); not seated",
                        LogLevel.Info);
            Screen.SayToPlayer(owner, "party.same-koa", new { npc = twin.DisplayName, who = OwnerNameOf(twin.Owner) },
                               "Orange" /* a warning */);
        }

        public static void Leave(long owner)
        {
            turnedAway.Remove(owner);
            if (Get(owner) is Companion c)
            {
                if (!c.IsHostOwn) Unspawn(c);
                seats.Remove(owner);
                TableTalk.Forget(owner);
                monitor.Log($"[party] {OwnerNameOf(owner)} ({owner}) left; {c.NpcName} goes too", LogLevel.Info);
            }
            // Their fakes came in under their wing: with it goes their company too
            foreach (var f in seats.Values.Where(x => x.IsFake && x.Carrier == owner).ToList())
            {
                // The list is copied first because seats changes inside the loop. Her drawer entry
                // is keyed by her name, so AddFake with that name brings back the same id and
                // things.
                Unspawn(f); seats.Remove(f.Owner); TableTalk.Forget(f.Owner);
                drawer[f.FriendName] = f;                 // their things wait for her
            }
            Broadcast();
        }

        public static void Reset()
        {
            TableTalk.Reset();
            overnight = false;
            seats.Clear();
            drawer.Clear();
            turnedAway.Clear();
            nextFake = FakeBase;
        }

        /// <summary>
        /// Close the day: put the company away before the game saves it, so
        /// none of them is saved at the farmhouse. The host's own companion stays.
        /// </summary>
        public static void PackUpGuests()
        {
            overnight = true;
            foreach (var c in seats.Values)
                if (!c.IsHostOwn && c.Spawned)
                    Unspawn(c);
        }

        /// <summary>Set while a day is being closed: guests wait for the morning.</summary>
        static bool overnight;

        static bool GuestsMayCome => !overnight && !Game1.newDay;

        public static void SeatGuestsAgain(bool broadcast = false)
        {
            // Morning: the new day lets guests come again.
            if (broadcast) overnight = false;

            if (!GuestsMayCome) return;
            foreach (var c in All)
                if (!c.IsHostOwn && !c.Spawned && KoaAlive(c.Owner))
                    Spawn(c);
        }

        public static NPC Spawn(Companion c)
        {
            // Somebody else's KOA at night waits for the next day, like any guest;
            // the host's own companion stays.
            if (!c.IsHostOwn && !GuestsMayCome)
            {
                monitor.Log($"[party] {c.NpcName} waits for morning: the day is being closed and saved",
                            LogLevel.Trace);
                return null;
            }

            var who = c.Who;
            var loc = who?.currentLocation;
            // With no owner location, nothing happens and Spawned stays false, so SeatGuestsAgain
            // tries again later.
            if (loc == null) return null;

            // They may already exist somewhere: a save carries the host's own
            // KOA, and moving the same NPC here again would leave a stale clone
            // behind in the old location.
            var existing = FindEverywhere(c.NpcName);
            // The existing NPC is adopted, not copied, so only one NPC of that name stays in the
            // world.
            if (existing != null)
            {
                c.Spawned = true;
                c._cachedTargetNPC = existing;
                return existing;
            }

            try
            {
                // The NPC appears one tile (64 pixels) to the right of the owner.
                var npc = new NPC(
                    new AnimatedSprite($"Characters\\{c.NpcName}", 0, 16, 32),
                    who.Position + new Vector2(64, 0),
                    loc.Name,
                    2,
                    c.NpcName,                        // internal name
                    true,
                    Game1.content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>($"Portraits\\{c.NpcName}"));
                npc.displayName = c.DisplayName;
                loc.addCharacter(npc);

                c.Spawned = true;
                c._cachedTargetNPC = npc;
                c.isFollowing = true;
                c.lastOwnerLocation = loc;
                monitor.Log($"[party] {c.NpcName} ({c.DisplayName}) is here for {OwnerNameOf(c.Owner)} at {loc.Name}",
                            LogLevel.Info);
                return npc;
            }
            catch (Exception ex)
            {
                // On failure Spawned stays false, so a later pass may try again.
                monitor.Log($"[party] could not bring {c.NpcName} for {OwnerNameOf(c.Owner)}: {ex.Message}", LogLevel.Error);
                return null;
            }
        }

        /// <summary>Take a companion's NPC out of their location (not the host's own).</summary>
        public static void Unspawn(Companion c)
        {
            // The host's own NPC is never taken out, even when her seat goes.
            if (c == null || c.IsHostOwn) return;
            // Every copy of the name, not just the cached one: a stray copy
            // would otherwise stay behind with nothing held to remove it.
            foreach (var npc in FindAll(c.NpcName))
                npc.currentLocation?.characters.Remove(npc);
            c.Spawned = false;
            c._cachedTargetNPC = null;
            c.currentFisher = null;
        }

        /// <summary>
        /// A companion's NPC can already exist somewhere: carried into the save by
        /// whoever hosted last, so the host's own KOA is one.
        /// </summary>
        public static NPC FindEverywhere(string npcName)
        {
            NPC match = null;
            // Returning false ends the walk at the first match.
            Utility.ForEachLocation(loc =>
            {
                foreach (var n in loc.characters)
                    if (n.Name == npcName) { match = n; return false; }
                return true;
            }, true, true);
            return match;
        }

        /// <summary>
        /// Every NPC of this name, wherever they are, strays included.
        /// </summary>
        public static List<NPC> FindAll(string npcName)
        {
            var all = new List<NPC>();
            Utility.ForEachLocation(loc =>
            {
                foreach (var n in loc.characters)
                    if (n.Name == npcName)
                        all.Add(n);
                return true;
            }, true, true);
            return all;
        }

        // ---------------------------------------------------------------- ids

        /// <summary>The NPC a new seat with this look gets.</summary>
        public static string NameFor(string look, long owner)
        {
            var name = "koa_" + (string.IsNullOrEmpty(look) ? Hex(owner) : look);
            // Two creators with one look is possible and not the same thing as one
            // KOA twice: a seat already holds the name but not that look.
            var other = ByNpc(name);
            if (other != null && other.Owner != owner)
                name += "_" + Hex(owner).Substring(12);
            return name;
        }

        /// <summary>An owner id as sixteen hex digits.</summary>
        static string Hex(long id) => ((ulong)id).ToString("x16");

        // ---------------------------------------------------------------- screen

        public static void Broadcast()
        {
            // For fakes, the roster shows the invented friend as the owner.
            var r = new RosterMsg();
            foreach (var c in seats.Values)
                r.seats.Add(new RosterEntry
                {
                    owner = c.Owner, npc = c.NpcName, name = c.DisplayName, gender = c.Gender,
                    danceLine = c.DanceLine, look = c.Look,
                    ownerName = c.IsFake ? c.FriendName : c.OwnerName, fake = c.IsFake,
                    host = c.IsHostOwn,
                });
            Screen.Roster(r);
        }

        // ---------------------------------------------------------------- friends

        /// <summary>
        /// An invented owner: her own KOA, thought by the host's AI from seat here.
        /// </summary>
        public static Companion AddFake(string friend, string companion, string look)
        {
            // A friend name already seated is refused with null, so two fakes never share a name.
            if (seats.Values.Any(x => x.IsFake && x.FriendName == friend)) return null;
            // Her things are kept, so the same name later is the same companion again.
            if (!drawer.Remove(friend, out var c))
            {
                if (!string.IsNullOrEmpty(look) && !Looks.IsLookId(look))
                {
                    monitor.Log($"[party] '{look}' is not a look id (10 lowercase hex, as the look pack shows it); {friend}'s companion gets one of her own", LogLevel.Info);
                    look = null;
                }
                look = string.IsNullOrEmpty(look) ? LookOf(friend) : look;
                // The post-increment hands the same value to the id and to NameFor, then moves the
                // counter on for the next fake.
                c = new Companion(nextFake, NameFor(look, nextFake++), isHostOwn: false, carrier: Side.Me, friend: friend)
                { Look = look, DisplayName = string.IsNullOrEmpty(companion) ? friend : companion, OwnerName = friend };
            }
            else if (!string.IsNullOrEmpty(companion)) c.DisplayName = companion;
            // A companion taken from the drawer may have had a carrier who has since left. Whoever
            // adds her now carries her.
            c.Carrier = Side.Me;
            seats[c.Owner] = c;
            TableTalk.Seat(c.Owner);
            monitor.Log($"[party] fake owner {friend} (#{c.Owner - FakeBase + 1}, companion {c.DisplayName} as {c.NpcName}) thinks through {OwnerNameOf(c.Carrier)}, look '{c.Look}'",
                        LogLevel.Info);
            Broadcast();
            Spawn(c);
            return c;
        }

        /// <summary>The fake owner of this name, if there is one.</summary>
        public static Companion FakeOf(string friend) =>
            seats.Values.FirstOrDefault(x => x.IsFake && x.FriendName == friend);

        /// <summary>The fake owners now held here.</summary>
        public static List<Companion> Fakes =>
            seats.Values.Where(x => x.IsFake).ToList();

        /// <summary>
        /// A fake owner leaves the seats. Their things are either kept for the
        /// next time they are added, or their bag is emptied.
        /// </summary>
        public static void RemoveFake(Companion fake, bool keepThings)
        {
            if (fake == null || !fake.IsFake) return;
            Unspawn(fake);
            seats.Remove(fake.Owner);
            TableTalk.Forget(fake.Owner);
            if (keepThings)
                drawer[fake.FriendName] = fake;
            else
            {
                // Nothing is kept: her bag empties here rather than lingering.
                drawer.Remove(fake.FriendName);
                // Her bag is only removed when her things are not kept. A kept fake keeps BagId
                // for when she comes back.
                Game1.player?.team?.globalInventories.Remove(fake.BagId);
            }
            monitor.Log($"[party] fake owner {fake.FriendName} left{(keepThings ? "; her things are kept" : "; her things are gone")}", LogLevel.Info);
            Broadcast();
        }

        // Fakes' looks are not our guests': stable per name, so the same friend
        // gets the same look on every machine without anybody agreeing it.
        static string LookOf(string friend)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("fake:" + friend));
                // The first five hash bytes give ten lowercase hex digits, the shape
                // Looks.IsLookId takes as a look id. The "fake:" prefix is part of the input, so
                // it must stay the same for a name to keep its look.
                return string.Concat(h.Take(5).Select(b => b.ToString("x2")));
            }
        }
    }
}
