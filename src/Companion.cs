/*
 * Holds all the mutable state for one companion as public fields with no logic of their own,
 * grouped by activity: sleep, fishing, outings, errands, escort and romance. The constructor fixes
 * its identity, which is the owner, NPC name, host flag and friend, while Carrier and every other
 * field stay writable. Who picks the farmer this copy stands beside, and Here follows from it.
 * BagId turns the identity into a backpack id. For example, a companion that is not the host's,
 * with an empty Look and an Owner of 255, gets "KOA.CompanionBackpack.p00000000000000ff". The
 * owner id is cast to ulong, so a negative id still prints as 16 hex digits.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StardewValley;
using AICompanionMod.Net;

namespace AICompanionMod
{
    /// <summary>
    /// One companion actor in a session.
    /// Owner is the player the companion belongs to; Carrier is the machine running this copy.
    /// </summary>
    internal sealed class Companion
    {
        public const string HomeRegion = "Other";   // companions are nobody's villagers
        public readonly long Owner;
        public readonly string NpcName;
        public readonly bool IsHostOwn;   // the host friend's own companion
        public readonly bool IsFake;      // set when a friend name is given
        public readonly string FriendName;
        /// <summary>
        /// Unlike Owner, this can change after construction. For fake copies, Who looks up this id
        /// instead of Owner and falls back to the main player when the lookup gives null.
        /// </summary>
        public long Carrier;              // machine id running this copy
        public bool Alive;
        public string DisplayName = "";
        public string Gender = "";
        public string DanceLine = "";
        public string Look = "";
        public string OwnerName = "";
        public string UiLang = "";        // the owner's UI language
        public string ModVersion = "";
        public string Process = "";
        public bool Spawned;
        public DateTime LastHello;
        public AIResponse pendingResponse;
        public string pendingResponseTrigger = "";
        /// <summary>
        /// Each entry pairs a response with a trigger string, the same pair that pendingResponse
        /// and pendingResponseTrigger hold for a single reply. Readonly fixes the queue instance,
        /// not its contents.
        /// </summary>
        public readonly Queue<(AIResponse, string)> waitingReplies = new();
        /// <summary>
        /// DateTime.MinValue is earlier than any real clock time, so any check against the current
        /// time finds this moment already past.
        /// </summary>
        public DateTime speakingUntil = DateTime.MinValue;
        public bool isFollowing = true;
        public int awaitingAICount;
        public DateTime awaitingAIStart;
        public int autoChatTimer;
        public bool isPaused;
        public bool isParked;
        public bool isCheatMode;
        public Vector2 lastFollowPlayerPos;
        public bool hasSaidGoodnight;
        public bool hasTriggeredUrgentReturn;
        public int lateNightWarningStage;

        public double lastLocationChatTime;
        public GameLocation lastOwnerLocation;

        // --- Sleep ---
        public int bedState;
        /// <summary>
        /// Starts at (-1, -1), a value no real tile has, unlike (0, 0).
        /// </summary>
        public Point bedTile = new(-1, -1);
        public Vector2 bedSpotPx = Vector2.Zero;
        public Point ownerWakeTile;
        public bool ownerWakeTileKnown;
        public bool ownerMovedToday;
        public int bedHoldTicks;
        public bool wakeInBedPending;

        // --- Caches and timers ---

        public NPC _cachedTargetNPC;
        public int magnetRestUntil;

        public int _npcCacheTimer;

        // Notifications buffered per kind before they are reported.
        public int _notificationTimer;
        /// <summary>
        /// Readonly fixes both buffer instances, so emptying a buffer means changing its contents
        /// rather than assigning a new dictionary. The item and count buffers are both keyed by
        /// string.
        /// </summary>
        public readonly Dictionary<string, Item> _notificationBufferItem = new();
        public readonly Dictionary<string, int> _notificationBufferCount = new();

        // --- Daily work ---
        public bool isWorking;
        public int workTimer;
        public string currentWorkType = "";

        // --- Extension animation ---
        public int extAnimFrame;
        public float extAnimTimer;
        public string extAnimAction = "";
        public SpriteExtRegistry.Segment extAnimSeg;
        public float extAnimInterval;
        public bool extAnimFlip;
        public int toolDirCounter;
        public bool extPoseLocked;

        // --- Kiss pose ---
        public bool kissExtPoseActive;
        public int kissExtPoseTicks;
        public SpriteExtRegistry.Segment kissExtPoseSeg;
        public bool kissExtPoseFlip;

        // --- Fishing ---
        public bool isFishing;
        public int fishingTimer;
        /// <summary>
        /// Starts at 2, the game's facing value for down.
        /// </summary>
        public int fishingFacing = 2;
        public Vector2 fishingTargetTile;
        public NPC currentFisher;
        public DateTime lastFishingSfxTime = DateTime.MinValue;

        // --- Outings ---
        public bool isOuting;
        public int outingStartTime;
        public int outingEndTime;
        public string outingPlaceDisplay = "";
        public string outingLocationName = "";
        /// <summary>
        /// A set, so adding the same string twice keeps a single entry.
        /// </summary>
        public readonly HashSet<string> outingSeenNpcs = new();
        public bool outingEncounterFired;
        public Vector2 outingDepartTargetPx = Vector2.Zero;
        public int outingCooldownUntil;
        public bool outingDeparting;
        public int outingDepartTimeout;
        public bool outingFishingTrip;
        public bool outingFishingStay;
        public string overnightOutingSummary;
        public string overnightOutingNotice;
        public object overnightOutingNoticeArgs;
        public Vector2 outingDestTile = Vector2.Zero;

        // --- Errands ---
        public ErrandTask errandTask;
        public GatherTask gatherTask;
        public bool errandTravelActive;
        public int errandTravelPhase;
        public string errandDestLocation;
        public string errandStartLocation;
        public Warp errandPendingWarp;
        public Vector2 errandLastPos;
        public bool errandLegInFlight;
        public bool errandLegArrived;
        public int errandSettleTicks;
        public int errandShoppingTicks;
        public int errandPathRetries;
        public int errandStuckTicks;

        // --- Escort ---

        public bool isEscorting;
        public bool escortAsked;
        public bool escortWarpPending;
        public int escortEndCountdown;
        public int escortCeremonyTicks;
        public bool escortWaitingAtExit;
        public int escortPathRetries;
        public int escortStartDelay;
        public bool escortPlayerLagging;
        public Vector2 escortLastPos;
        public int escortStuckTicks;

        // --- Romance ---

        public bool _romanceBaselineReady;
        /// <summary>
        /// Keys compare by ordinal rules ignoring case, so "ab" and "AB" read and overwrite the
        /// same entry.
        /// </summary>
        public readonly Dictionary<string, string> _romanceStatusCache = new(System.StringComparer.OrdinalIgnoreCase);
        public readonly Queue<KeyValuePair<string, string>> _pendingRomanceEvents = new();

        /// <summary>
        /// IsFake depends only on whether friend is null. An empty string still makes a fake copy,
        /// while null makes a real one. Carrier starts as given but stays writable afterwards.
        /// </summary>
        public Companion(long owner, string npcName, bool isHostOwn, long carrier, string friend)
        {
            Owner = owner; NpcName = npcName; IsHostOwn = isHostOwn;
            Carrier = carrier; FriendName = friend; IsFake = friend != null;
        }

        /// <summary>The farmer this copy stands next to. Fake copies follow the carrier's
        /// farmer, or the main player when the carrier is not online.</summary>
        public Farmer Who => IsFake
            ? Game1.GetPlayer(Carrier, true) ?? Game1.MasterPlayer
            : Game1.GetPlayer(Owner, true);

        /// <summary>
        /// Null whenever Who is null, because the member access is null-conditional.
        /// </summary>
        public GameLocation Here => Who?.currentLocation;

        /// <summary>Per-companion bag id. The host friend's keeps the unsuffixed id; every
        /// other companion gets one bag of their own.</summary>
        public string BagId => IsHostOwn ? "KOA.CompanionBackpack"
            : "KOA.CompanionBackpack." + (string.IsNullOrEmpty(Look) ? "p" + ((ulong)Owner).ToString("x16") : Look);
    }
}
