// Stand-in for Stardew Valley 1.6's characters (Character, NPC, Farmer and kin): only what RenvedorMod calls.
// Written from the mod's calls. The host calls update(time, location) on every character each tick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Characters;
using StardewValley.Inventories;
using StardewValley.Objects;
using StardewValley.Pathfinding;

namespace StardewValley
{
    public enum Gender { Male, Female, Undefined }

    public enum FriendshipStatus { Friendly, Dating, Engaged, Married, Divorced }

    public class Character
    {
        // sprite rows of the four facings (0 up, 1 right, 2 down, 3 left)
        internal static readonly int[] Rows = { 2, 1, 0, 3 };
        public string Name;
        string shownName;
        public virtual string displayName { get => shownName ?? DataName ?? Name; set => shownName = value; }
        protected virtual string DataName => null;
        public Vector2 Position, drawOffset;
        Vector2 lastPosition;
        bool moved, glowing;
        public int FacingDirection = 2, speed = 2;
        public GameLocation currentLocation;
        public AnimatedSprite Sprite;
        public PathFindController controller;
        public bool flip, farmerPassesThrough, isEmoting;
        float emoteTimer;

        public Vector2 getStandingPosition() => Position + new Vector2(32f, 32f);
        public Vector2 Tile => new Vector2((int)(getStandingPosition().X / 64f), (int)(getStandingPosition().Y / 64f));
        public Point TilePoint => new Point((int)Tile.X, (int)Tile.Y);
        public bool isMoving() => moved;

        public void faceDirection(int direction)
        {
            FacingDirection = direction;
            if (Sprite != null && !Sprite.ignoreSourceRectUpdates)
            {
                Sprite.currentFrame = Rows[direction] * 4;
                Sprite.UpdateSourceRect();
            }
        }

        public void faceGeneralDirection(Vector2 target, int yOffset = 0)
        {
            Vector2 d = target - getStandingPosition() - new Vector2(0, yOffset);
            faceDirection(Math.Abs(d.X) > Math.Abs(d.Y) ? (d.X > 0 ? 1 : 3) : (d.Y > 0 ? 2 : 0));
        }

        public void Halt()
        {
            Sprite?.StopAnimation();
            faceDirection(FacingDirection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void doEmote(int whichEmote, bool playSound = true, bool nextEventCommand = true)
        {
            // Only sets the flag and the one-second timer and prints; playSound and
            // nextEventCommand are ignored, whereas the game draws the emote above the head and
            // plays a sound when playSound is true.
            isEmoting = true;
            emoteTimer = 1000f;
            Game1.Print($"[emote] {displayName}: {whichEmote}");
        }

        public void showTextAboveHead(string text, Color? spriteTextColor = null, int style = 2, int duration = 3000, int preTimer = 0)
        {
            // Only prints the text; color, style, duration and preTimer are ignored, whereas the
            // game draws a speech bubble above the head for duration milliseconds.
            Game1.Print($"[bubble] {displayName}: {text}");
        }

        public void startGlowing(Color glowingColor, bool border, float glowRate)
        {
            // The color, border and rate are ignored here; the game tints the drawn sprite with
            // the pulsing glow.
            if (!glowing) Game1.Print($"[glow] {displayName} starts glowing");
            glowing = true;
        }

        public void stopGlowing()
        {
            if (glowing) Game1.Print($"[glow] {displayName} stops glowing");
            glowing = false;
        }

        public virtual void update(GameTime time, GameLocation location)
        {
            if (controller != null && controller.update(time)) controller = null;
            if (isEmoting && (emoteTimer -= (float)time.ElapsedGameTime.TotalMilliseconds) <= 0) isEmoting = false;
            if (Sprite?.CurrentAnimation != null) Sprite.animateOnce(time);
            moved = Position != lastPosition;
            lastPosition = Position;
        }
    }

    public class NPC : Character
    {
        public Stack<Dialogue> CurrentDialogue = new Stack<Dialogue>();
        public NetBool datable = new NetBool(), isSleeping = new NetBool();
        public bool Breather = true;
        public virtual bool IsVillager => true;
        public Gender Gender => Game1.characterData != null && Game1.characterData.TryGetValue(Name, out var d) ? d.Gender : Gender.Undefined;
        protected override string DataName => Game1.characterData.TryGetValue(Name ?? "", out var d) ? d.DisplayName : null;

        public NPC() { }

        public NPC(AnimatedSprite sprite, Vector2 position, string defaultMap, int facingDir, string name, bool datable = false, Texture2D portrait = null)
        {
            Sprite = sprite;
            Position = position;
            Name = name;
            this.datable.Value = datable;
            currentLocation = Game1.getLocationFromName(defaultMap);
            faceDirection(facingDir);
        }

        public void facePlayer(Farmer who) => faceGeneralDirection(who.getStandingPosition());

        // Talking: a held gift is offered first, else today's line from Characters/Dialogue/<name>.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool checkAction(Farmer who, GameLocation l)
        {
            if (who.ActiveObject != null && tryToReceiveActiveObject(who)) return true;
            if (!who.friendshipData.TryGetValue(Name, out Friendship f)) who.friendshipData[Name] = f = new Friendship();
            if (CurrentDialogue.Count == 0 && !f.TalkedToToday)
            {
                try
                {
                    var lines = Game1.content.Load<Dictionary<string, string>>("Characters/Dialogue/" + Name);
                    string day = new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }[(Game1.dayOfMonth + 6) % 7];
                    // Unlike the game, a missing weekday key falls back to the file's first entry,
                    // and a dialogue file that fails to load leaves the villager silent, so
                    // checkAction returns false.
                    string text = lines.TryGetValue(day, out var t) ? t : lines.Values.FirstOrDefault();
                    if (text != null) CurrentDialogue.Push(new Dialogue(this, null, text));
                }
                catch (Exception) { }
            }
            if (CurrentDialogue.Count == 0) return false;
            if (!f.TalkedToToday) { f.TalkedToToday = true; f.Points += 20; }
            facePlayer(who);
            Game1.drawDialogue(this);
            return true;
        }

        // The game's gift limits: one gift a day, two a week.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool tryToReceiveActiveObject(Farmer who, bool probe = false)
        {
            Object o = who.ActiveObject;
            if (o == null || !o.canBeGivenAsGift()) return false;
            if (!who.friendshipData.TryGetValue(Name, out Friendship f)) who.friendshipData[Name] = f = new Friendship();
            if (o.ItemId == "458" && Game1.characterData.TryGetValue(Name, out var data) && data.CanBeRomanced)
            {   // a bouquet asks a datable villager out: from eight hearts on she says yes
                if (probe) return true;
                bool yes = f.Points >= 2000 && f.Status == FriendshipStatus.Friendly;
                if (yes) { f.Status = FriendshipStatus.Dating; who.reduceActiveItemByOne(); }
                Game1.Print(yes ? $"[romance] {displayName} accepts the bouquet: you are dating now" : $"[message] {displayName} doesn't take the bouquet.");
                return yes;
            }
            // Unlike the game, a birthday does not lift the weekly limit here, and a spouse is
            // held to it like anyone else.
            if (f.GiftsToday > 0 || f.GiftsThisWeek >= 2)
            {
                if (!probe) Game1.Print($"[message] You've already given {displayName} " + (f.GiftsToday > 0 ? "a gift today." : "two gifts this week."));
                return false;
            }
            if (probe) return true;
            receiveGift(o, who);
            who.reduceActiveItemByOne();
            return true;
        }

        // Taste from Data/NPCGiftTastes ("love text/ids/like text/ids/dislike text/ids/hate text/ids/neutral text/ids").
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void receiveGift(Object o, Farmer giver)
        {
            // Only the villager's own entry is read; the game also falls back to the universal
            // taste lists when an item is not named there.
            string[] t = Game1.content.Load<Dictionary<string, string>>("Data/NPCGiftTastes").TryGetValue(Name, out var s) ? s.Split('/') : new string[0];
            int taste = 4;
            for (int i = 0; i < 4 && taste == 4; i++)
                if (t.Length > 2 * i + 1 && t[2 * i + 1].Split(' ').Any(id => id == o.ItemId || id == o.Category.ToString())) taste = i;
            if (!giver.friendshipData.TryGetValue(Name, out Friendship f)) giver.friendshipData[Name] = f = new Friendship();
            // Unlike the game, there is no eightfold birthday multiplier and no bonus for item
            // quality, so a loved gift always adds exactly 80 points here.
            f.Points = Math.Max(0, f.Points + new[] { 80, 45, -20, -40, 20 }[taste]);
            f.GiftsToday++;
            f.GiftsThisWeek++;
            Game1.Print($"[gift] {giver.Name} gives {o.DisplayName} to {displayName}" + (t.Length > 2 * taste ? ": " + t[2 * taste] : ""));
        }
    }

    public class Farmer : Character
    {
        public long UniqueMultiplayerID;
        public Gender Gender;
        public FarmerTeam team;
        public Inventory Items = new Inventory();
        public int MaxItems = 36, CurrentToolIndex, health = 100, maxHealth = 100, MaxStamina = 270, Money, FarmingLevel;
        public float stamina = 270f;
        public NetBool isInBed = new NetBool(), exhausted = new NetBool(), divorceTonight = new NetBool();
        public NetRef<Ring> leftRing = new NetRef<Ring>(), rightRing = new NetRef<Ring>();
        public NetRef<Boots> boots = new NetRef<Boots>();
        public NetRef<Hat> hat = new NetRef<Hat>();
        public NetRef<Clothing> shirtItem = new NetRef<Clothing>(), pantsItem = new NetRef<Clothing>();
        public NetStringDictionary<Friendship, NetRef<Friendship>> friendshipData = new NetStringDictionary<Friendship, NetRef<Friendship>>();
        public HashSet<string> mailReceived = new HashSet<string>();
        public Dictionary<string, string> modData = new Dictionary<string, string>();

        // Players after the first share the first one's team.
        public Farmer(string name, long uniqueMultiplayerID, FarmerTeam team = null)
        {
            Name = name;
            UniqueMultiplayerID = uniqueMultiplayerID;
            this.team = team ?? new FarmerTeam();
        }

        public Item CurrentItem => CurrentToolIndex >= 0 && CurrentToolIndex < Items.Count ? Items[CurrentToolIndex] : null;
        public Object ActiveObject => CurrentItem as Object;

        // Fills matching stacks (999 a stack), then an empty slot; returns what did not fit.
        public Item addItemToInventory(Item item)
        {
            // The game uses each item's own stack limit, but here every stackable item caps at
            // 999: adding 20 to a stack of 990 fills it to 999 and puts the other 11 in a free
            // slot.
            foreach (Item i in Items)
            {
                if (i == null || i.Stack >= 999 || !i.canStackWith(item)) continue;
                int n = Math.Min(item.Stack, 999 - i.Stack);
                i.Stack += n;
                item.Stack -= n;
                if (item.Stack <= 0) return null;
            }
            int slot = Items.IndexOf(null);
            if (slot >= 0) Items[slot] = item;
            else if (Items.Count < MaxItems) Items.Add(item);
            else return item;
            return null;
        }

        public bool couldInventoryAcceptThisItem(Item item) =>
            Items.Count < MaxItems || Items.Contains(null) || Items.Any(i => i != null && i.canStackWith(item) && i.Stack + item.Stack <= 999);

        // What does not fit falls at the farmer's feet.
        public void addItemByMenuIfNecessary(Item item)
        {
            // When the inventory is full, the game opens a menu to choose what to keep; this stub
            // drops the leftover as debris at the farmer's feet instead.
            Item left = addItemToInventory(item);
            if (left != null) Game1.createItemDebris(left, getStandingPosition(), FacingDirection, currentLocation);
        }

        public void reduceActiveItemByOne()
        {
            if (CurrentItem != null && --CurrentItem.Stack <= 0) Items[CurrentToolIndex] = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformKiss(int facingDirection)
        {
            // Only turns and prints; the game also plays the kissing animation.
            faceDirection(facingDirection);
            Game1.Print($"[kiss] {Name} leans in for a kiss");
        }

        public List<Child> getChildren() => Utility.getHomeOfFarmer(this)?.characters.OfType<Child>().ToList() ?? new List<Child>();

        public int GetDaysMarried() => friendshipData.Values.FirstOrDefault(f => f.IsMarried())?.DaysMarried ?? 0;

        // Called by the host when a day starts: daily gift/talk limits, and weekly ones on Mondays.
        public void resetFriendshipsForNewDay()
        {
            foreach (Friendship f in friendshipData.Values)
            {
                // Only the limits are reset here; the game also lowers points for villagers who
                // were not talked to that day.
                f.GiftsToday = 0;
                f.TalkedToToday = false;
                if (Game1.dayOfMonth % 7 == 1) f.GiftsThisWeek = 0;
            }
        }
    }

    public class FarmerTeam
    {
        public Dictionary<string, Inventory> globalInventories = new Dictionary<string, Inventory>();

        public Inventory GetOrCreateGlobalInventory(string id) =>
            globalInventories.TryGetValue(id, out var inv) ? inv : globalInventories[id] = new Inventory();
    }

    public class AnimatedSprite
    {
        public string textureName;
        public Texture2D spriteTexture;
        public int currentFrame, SpriteWidth, SpriteHeight;
        public bool ignoreSourceRectUpdates;
        public Rectangle SourceRect;
        public List<FarmerSprite.AnimationFrame> CurrentAnimation;
        int currentAnimationIndex;
        float timer;

        public AnimatedSprite() { }

        public AnimatedSprite(string textureName, int currentFrame = 0, int spriteWidth = 16, int spriteHeight = 32)
        {
            this.textureName = textureName;
            this.currentFrame = currentFrame;
            SpriteWidth = spriteWidth;
            SpriteHeight = spriteHeight;
        }

        // Loaded on first use; set spriteTexture to null to load it again.
        public Texture2D Texture => spriteTexture ??= Game1.content.Load<Texture2D>(textureName);

        public void UpdateSourceRect()
        {
            if (ignoreSourceRectUpdates) return;
            // The game reads the loaded texture's width, but here a texture that has not been
            // loaded yet counts as 64 px wide, which is four 16 px frames a row.
            int perRow = Math.Max(1, (spriteTexture?.Width ?? 64) / SpriteWidth);
            SourceRect = new Rectangle(currentFrame % perRow * SpriteWidth, currentFrame / perRow * SpriteHeight, SpriteWidth, SpriteHeight);
        }

        // A looping animation over frames [startFrame, startFrame + numberOfFrames), called every tick.
        public void Animate(GameTime gameTime, int startFrame, int numberOfFrames, float interval)
        {
            if (currentFrame < startFrame || currentFrame >= startFrame + numberOfFrames) { currentFrame = startFrame; timer = 0; }
            if ((timer += (float)gameTime.ElapsedGameTime.TotalMilliseconds) > interval)
            {
                timer = 0;
                if (++currentFrame >= startFrame + numberOfFrames) currentFrame = startFrame;
            }
            UpdateSourceRect();
        }

        public void setCurrentAnimation(List<FarmerSprite.AnimationFrame> animation)
        {
            CurrentAnimation = animation;
            currentAnimationIndex = 0;
            timer = 0;
        }

        // Plays CurrentAnimation once, then clears it.
        public void animateOnce(GameTime time)
        {
            var f = CurrentAnimation[currentAnimationIndex];
            currentFrame = f.frame;
            UpdateSourceRect();
            if ((timer += (float)time.ElapsedGameTime.TotalMilliseconds) < f.milliseconds) return;
            timer = 0;
            if (++currentAnimationIndex >= CurrentAnimation.Count) StopAnimation();
        }

        public void StopAnimation()
        {
            CurrentAnimation = null;
            currentAnimationIndex = 0;
        }
    }

    public class FarmerSprite : AnimatedSprite
    {
        public struct AnimationFrame
        {
            public int frame, milliseconds;
            public AnimationFrame(int frame, int milliseconds) { this.frame = frame; this.milliseconds = milliseconds; }
        }
    }

    public class Friendship
    {
        public int Points, GiftsToday, GiftsThisWeek, CountdownToWedding, DaysMarried;
        public bool RoommateMarriage, TalkedToToday;
        public FriendshipStatus Status;

        public Friendship() { }
        public Friendship(int startingPoints) { Points = startingPoints; }
        public bool IsMarried() => Status == FriendshipStatus.Married;
        public bool IsEngaged() => Status == FriendshipStatus.Engaged;
    }

    // Filled by the host from its world data; sound is the cue played by makeSound.
    public class FarmAnimal : Character
    {
        public string sound;
        public int friendshipTowardFarmer;
        public NetBool wasPet = new NetBool();

        public void pet(Farmer who)
        {
            if (wasPet.Value) return;
            wasPet.Value = true;
            friendshipTowardFarmer = Math.Min(1000, friendshipTowardFarmer + 15);
            Game1.Print($"[pet] {who.Name} pets {Name}");
        }

        public void makeSound()
        {
            if (sound != null) Game1.playSound(sound);
        }
    }
}

namespace StardewValley.Characters
{
    public class Pet : NPC { public override bool IsVillager => false; }
    public class Horse : NPC { public override bool IsVillager => false; }
    public class Child : NPC { public override bool IsVillager => false; }
}

namespace StardewValley.Monsters { internal class MonstersNamespace { } }

namespace StardewValley.Pathfinding
{
    // Walks a character along passable, dry tiles to endPoint, then faces finalFacingDirection and calls endBehaviorFunction.
    public class PathFindController
    {
        public delegate void endBehavior(Character c, GameLocation location);

        public Stack<Point> pathToEndPoint;
        public Character character;
        public GameLocation location;
        public int finalFacingDirection;
        public endBehavior endBehaviorFunction;

        public PathFindController(Character c, GameLocation location, Point endPoint, int finalFacingDirection, endBehavior endBehaviorFunction = null, int limit = 10000)
        {
            character = c;
            this.location = location;
            this.finalFacingDirection = finalFacingDirection;
            this.endBehaviorFunction = endBehaviorFunction;
            pathToEndPoint = findPathForNPCSchedules(c.TilePoint, endPoint, location, limit, c);
        }

        // Breadth-first search; the path starts with the start tile and ends with endPoint. Null when none within limit tiles.
        public static Stack<Point> findPathForNPCSchedules(Point startPoint, Point endPoint, GameLocation location, int limit, Character npc)
        {
            var from = new Dictionary<Point, Point> { [startPoint] = startPoint };
            var open = new Queue<Point>();
            open.Enqueue(startPoint);
            while (open.Count > 0 && from.Count <= limit)
            {
                Point p = open.Dequeue();
                if (p == endPoint)
                {
                    var path = new Stack<Point>();
                    for (; p != startPoint; p = from[p]) path.Push(p);
                    path.Push(startPoint);
                    return path;
                }
                foreach (Point d in new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) })
                {
                    Point q = new Point(p.X + d.X, p.Y + d.Y);
                    if (!from.ContainsKey(q) && location.isTileOnMap(new Vector2(q.X, q.Y))
                        && location.isTilePassable(new xTile.Dimensions.Location(q.X, q.Y), Game1.viewport) && !location.isWaterTile(q.X, q.Y))
                    {
                        from[q] = p;
                        open.Enqueue(q);
                    }
                }
            }
            return null;
        }

        // One tick: moves speed * 4 px toward the next tile (a tile in 5-8 ticks). True when done or when she left the location.
        public bool update(GameTime time)
        {
            if (character.currentLocation != location || pathToEndPoint == null || pathToEndPoint.Count == 0) return true;
            Point next = pathToEndPoint.Peek();
            Vector2 to = new Vector2(next.X * 64f, next.Y * 64f) - character.Position;
            float step = character.speed * 4f;
            if (to.Length() <= step)
            {
                character.Position += to;
                pathToEndPoint.Pop();
                if (pathToEndPoint.Count > 0) return false;
                character.Halt();
                if (finalFacingDirection >= 0) character.faceDirection(finalFacingDirection);
                endBehaviorFunction?.Invoke(character, location);
                return true;
            }
            character.Position += to / to.Length() * step;
            character.FacingDirection = Math.Abs(to.X) > Math.Abs(to.Y) ? (to.X > 0 ? 1 : 3) : (to.Y > 0 ? 2 : 0);
            character.Sprite?.Animate(time, Character.Rows[character.FacingDirection] * 4, 4, 100f);
            return false;
        }
    }
}
