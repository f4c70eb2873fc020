// The typed lines: the player's and the game's part of a run (stand-in for the game's input, not the game's code).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;

namespace Host
{
    public partial class Session
    {
        private static readonly string Help =
            "lines: <console command> | chat <text> | whisper <text> | key <SButton> | click <x> <y> | answer <n> | gift <npc> <itemId> | talk <npc> | emote <id> | kiss <npc> | garbage"
            + " | trash <itemId> [n] | hit <tool> <npc> | craft <itemId> [bench] | ship <itemId> [n] | find <itemId> [n] | place <itemId> | warp <location> [x y] | move <x> <y> | bed | time <hhmm>"
            + " | sleep | hp <n> | stamina <n> | dance <npc> | gmcm [option value] | join <name> [modVersion|none] | leave <name> | as <name> <line> | wait <seconds> | show | quit";

        public void Do(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Contains(' ') ? line[(line.IndexOf(' ') + 1)..] : "";
            Farmer me = Game1.player;
            try
            {
                if (ModHelper.Commands.TryGetValue(w[0], out var command)) { command.run(w[0], w.Skip(1).ToArray()); return; }
                switch (w[0])
                {
                    case "help":
                        Console.WriteLine(Help);
                        foreach (var c in ModHelper.Commands) Console.WriteLine($"[SMAPI] command {c.Key}: {c.Value.doc}");
                        break;
                    case "quit": quit = true; break;
                    case "wait": waitTicks = (int)(double.Parse(w[1]) * TicksPerSecond); break;
                    case "chat":
                        Game1.chatBox.receiveChatMessage(me.UniqueMultiplayerID, 0, LocalizedContentManager.CurrentLanguageCode, rest);
                        Game1.Multiplayer.sendChatMessage(LocalizedContentManager.CurrentLanguageCode, rest, Multiplayer.AllPlayers);
                        break;
                    case "whisper":
                        long from = me.UniqueMultiplayerID;
                        foreach (int id in new[] { 0, Game1.ScreenId }.Distinct())
                            OnScreen(id, () => Game1.chatBox.receiveChatMessage(from, 3, LocalizedContentManager.CurrentLanguageCode, rest));
                        break;
                    case "key":
                        var button = Enum.Parse<SButton>(w[1], true);
                        ModEvents.Instance.Input.OnButtonPressed.Raise(new ButtonPressedEventArgs { Button = button });
                        // SMAPI would later raise ButtonReleased and report the button as held in
                        // between; a key line raises only ButtonPressed, and only on the current
                        // screen.
                        if (Enum.TryParse(button.ToString(), out Keys key)) Game1.activeClickableMenu?.receiveKeyPress(key);
                        break;
                    case "click":
                        Game1.activeClickableMenu?.performHoverAction(int.Parse(w[1]), int.Parse(w[2]));
                        Game1.activeClickableMenu?.receiveLeftClick(int.Parse(w[1]), int.Parse(w[2]));
                        break;
                    case "answer": (Game1.activeClickableMenu as DialogueBox)?.Answer(int.Parse(w[1])); break;
                    case "gift":
                        me.Items.Insert(0, ItemRegistry.Create(w[2]));
                        me.CurrentToolIndex = 0;
                        Npc(w[1]).tryToReceiveActiveObject(me);
                        break;
                    case "talk": Npc(w[1]).checkAction(me, me.currentLocation); break;
                    case "emote": me.doEmote(int.Parse(w[1])); break;
                    case "kiss": OtherMods.Kiss(me, Npc(w[1])); break;
                    case "dance": Game1.Print($"[festival] {w[1]} dances in the {(new StardewValley.Network.NetDancePartner { Value = Npc(w[1]) }.GetGender() == Gender.Female ? "girls'" : "guys'")} row"); break;
                    case "gmcm": OtherMods.Menu(w.Skip(1).ToArray()); break;
                    // The game takes the can's id from the tile's Action property; this line
                    // always performs 'Garbage 1', whichever can, if any, is by the player.
                    case "garbage": me.currentLocation.performAction("Garbage 1", me, new xTile.Dimensions.Location(me.TilePoint.X, me.TilePoint.Y)); break;
                    case "trash":
                        Item trashed = Take(w[1], Count(w, 2));
                        Utility.trashItem(trashed);
                        break;
                    case "hit":
                        var tool = (Tool)ItemRegistry.Create("(T)" + w[1]);
                        NPC target = Npc(w[2]);
                        tool.DoFunction(target.currentLocation, (int)target.Position.X, (int)target.Position.Y, 1, me);
                        break;
                    case "craft":
                        Game1.activeClickableMenu = w.Length > 2 && w[2] == "bench" ? new CraftingPage() : new GameMenu(GameMenu.craftingTab);
                        // Unlike crafting in the game, no ingredients are used up: the crafting
                        // menu is opened and the item is simply added to the inventory.
                        me.addItemToInventory(ItemRegistry.Create(w[1]));
                        break;
                    case "ship":
                        Game1.getFarm().getShippingBin(me).Add(Take(w[1], Count(w, 2)));
                        break;
                    case "find": me.addItemToInventory(ItemRegistry.Create(w[1], Count(w, 2))); break;
                    case "place":
                        var furniture = (Furniture)Take(w[1], 1);
                        furniture.TileLocation = me.Tile;
                        me.currentLocation.furniture.Add(furniture);
                        Game1.Print($"[place] {furniture.DisplayName} at {me.currentLocation.Name} ({me.TilePoint.X},{me.TilePoint.Y})");
                        break;
                    case "warp":
                        GameLocation to = Game1.getLocationFromName(w[1]);
                        Point at = w.Length > 3 ? new Point(int.Parse(w[2]), int.Parse(w[3])) : WorldFile.Arrival(to);
                        Game1.warpFarmer(to.Name, at.X, at.Y, false);
                        break;
                    case "move": me.Position = new Vector2(int.Parse(w[1]), int.Parse(w[2])) * 64f; break;
                    case "bed":
                        FarmHouse home = Utility.getHomeOfFarmer(me);
                        Vector2 bed = home.furniture.OfType<BedFurniture>().First().TileLocation + new Vector2(1, 1);
                        if (me.currentLocation != home) Game1.warpFarmer(home.Name, (int)bed.X, (int)bed.Y, false);
                        me.Position = bed * 64f;
                        // The game's bed asks whether to go to sleep and ends the day on yes; here
                        // getting in bed only sets the flag, and the day ends on a 'sleep' line.
                        me.isInBed.Value = true;
                        Game1.Print($"[bed] {me.Name} gets into bed");
                        break;
                    case "time": SetTime(int.Parse(w[1])); break;
                    case "sleep": EndDay(); break;
                    case "hp": me.health = int.Parse(w[1]); break;
                    case "stamina": me.stamina = float.Parse(w[1]); break;
                    case "join": Join(w[1], w.Length > 2 ? w[2] : null); break;
                    case "leave": Leave(w[1]); break;
                    case "as": OnScreen(ScreenOf(w[1]), () => Do(string.Join(' ', w.Skip(2)))); break;
                    case "show": Show(); break;
                    default: Console.WriteLine($"Unknown line '{w[0]}'. Type 'help'."); break;
                }
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException or NullReferenceException or InvalidCastException)
            {
                Console.WriteLine($"Can't do '{line}': {ex.Message}");
            }
        }

        private static int Count(string[] w, int i) => w.Length > i ? int.Parse(w[i]) : 1;

        private static NPC Npc(string name)
            => Game1.getCharacterFromName(name, false) ?? throw new ArgumentException($"no NPC named {name}");

        /// <summary>The player's item with that id, taken out of the inventory (made when the player has none, as a test line may ask).</summary>
        private static Item Take(string itemId, int count)
        {
            Farmer me = Game1.player;
            Item item = ItemRegistry.Create(itemId, count);
            Item have = me.Items.FirstOrDefault(i => i != null && i.QualifiedItemId == item.QualifiedItemId);
            if (have != null) me.Items.Remove(have);
            return item;
        }

        private static void OnScreen(int id, Action action)
        {
            int back = Game1.ScreenId;
            Game1.ScreenId = id;
            try { action(); }
            finally { Game1.ScreenId = back; }
        }

        /// <summary>Ends the day as the game does: DayEnding, Saving, Saved, then the next morning.</summary>
        public void EndDay()
        {
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnDayEnding.Raise(new DayEndingEventArgs()));
            Game1.newDay = true;
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnSaving.Raise(new SavingEventArgs()));
            // No save file is written: this prints each location where a farmer stands, with the
            // characters in it.
            Game1.Print("[save] writing " + string.Join("; ", Game1.getAllFarmers().Select(f => f.currentLocation).Where(l => l != null).Distinct()
                .Select(l => $"{l.Name} with {string.Join(", ", l.characters.Select(n => n.Name))}")));
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnSaved.Raise(new SavedEventArgs()));
            WorldFile.NewDay();
            Game1.newDay = false;
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnDayStarted.Raise(new DayStartedEventArgs()));
        }

        private void Show()
        {
            Console.WriteLine($"[show] day {Game1.dayOfMonth} of {Game1.currentSeason}, year {Game1.year}, {Game1.timeOfDay}");
            foreach (Farmer f in Game1.getAllFarmers())
                Console.WriteLine($"[show] player {f.Name} ({f.UniqueMultiplayerID}) at {f.currentLocation?.Name} ({f.TilePoint.X},{f.TilePoint.Y}) hp {f.health}/{f.maxHealth} stamina {f.stamina} money {f.Money}g"
                    + $" inventory: {string.Join(", ", f.Items.Where(i => i != null).Select(i => $"{i.DisplayName} x{i.Stack}"))}");
            foreach (var c in Companions())
            {
                NPC npc = Game1.getCharacterFromName((string)Field(c, "NpcName"), false);
                string state = string.Join(" ", new[] { "isFollowing", "isPaused", "isParked", "isCheatMode", "Spawned" }.Where(n => Field(c, n) is true));
                Console.WriteLine($"[show] companion {Field(c, "NpcName")} of {Field(c, "OwnerName")} at {npc?.currentLocation?.Name ?? "-"} ({npc?.TilePoint.X},{npc?.TilePoint.Y}) {state}"
                    + (npc == null ? "" : $" sprite {npc.Sprite.SourceRect} flip {npc.flip} offset {npc.drawOffset} texture {npc.Sprite.Texture.Width}x{npc.Sprite.Texture.Height}"));
            }
            ShowRosters();
            foreach (var bag in Game1.player.team.globalInventories.Where(b => b.Key.StartsWith("KOA.CompanionBackpack")))
                Console.WriteLine($"[show] backpack {bag.Key}: {string.Join(", ", bag.Value.Where(i => i != null).Select(i => $"{i.DisplayName} x{i.Stack}"))}");
            IClickableMenu menu = Game1.activeClickableMenu;
            if (menu == null) { Console.WriteLine("[show] no menu open"); return; }
            IClickableMenu.Drawn.Clear();
            var batch = new SpriteBatch(Game1.graphics.GraphicsDevice);
            batch.Begin();
            menu.draw(batch);
            batch.End();
            Console.WriteLine($"[show] menu {menu.GetType().Name} draws:");
            foreach (string d in IClickableMenu.Drawn) Console.WriteLine("[show]   " + d);
        }

        /// <summary>The mod's companions (its own table, read as SMAPI's console would show it).</summary>
        private IEnumerable<object> Companions()
            => (Mod.GetType().Assembly.GetType("AICompanionMod.Net.Companions")?.GetProperty("All")?.GetValue(null) as System.Collections.IEnumerable)?.Cast<object>() ?? Array.Empty<object>();

        private static object Field(object o, string name)
            => o.GetType().GetField(name)?.GetValue(o) ?? o.GetType().GetProperty(name)?.GetValue(o);
    }
}
