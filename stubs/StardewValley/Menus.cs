// Stand-in for Stardew Valley 1.6's menus, dialogue and HUD: only what RenvedorMod calls.
// Menus print what the player sees with Game1.Print; draw() records what it draws in IClickableMenu.Drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley
{
    public class Dialogue
    {
        public NPC speaker;
        public List<string> dialogues = new();

        // pages split at "#$b#"; portrait commands ($h, $s, $12...) are not shown
        public Dialogue(NPC speaker, string translationKey, string dialogueText)
        {
            // The translationKey argument is dropped here, while the game's Dialogue stores it;
            // the game also parses questions and other dialogue commands that this stub leaves in
            // the page text.
            this.speaker = speaker;
            foreach (string page in dialogueText.Split("#$b#"))
                dialogues.Add(Regex.Replace(page, @"\s*\$(\d{1,2}|neutral|[hsula])\b", "").Trim());
        }
    }

    public class Response
    {
        public string responseKey, responseText;
        public Response(string responseKey, string responseText) { this.responseKey = responseKey; this.responseText = responseText; }
    }

    public class HUDMessage
    {
        public string message;
        public Item messageSubject;
        public int number = -1;
        /// <summary>
        /// The whatType argument is ignored here, while the game's HUDMessage keeps it as the
        /// message type that picks the icon.
        /// </summary>
        public HUDMessage(string message, int whatType) { this.message = message; }
    }
}

namespace StardewValley.Menus
{
    public enum ItemExitBehavior { ReturnToPlayer }

    public abstract class IClickableMenu
    {
        // what the last draw() calls drew; the host clears it, draws the open menu and prints it
        public static readonly List<string> Drawn = new();
        public static Point Mouse;
        public int xPositionOnScreen, yPositionOnScreen, width, height;

        protected IClickableMenu() { }
        protected IClickableMenu(int x, int y, int width, int height)
        {
            xPositionOnScreen = x; yPositionOnScreen = y; this.width = width; this.height = height;
            Game1.Print($"[menu] {GetType().Name} opened");
        }

        public static string ColorName(Color c) =>
            typeof(Color).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(p => p.PropertyType == typeof(Color) && (Color)p.GetValue(null) == c)?.Name ?? $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        public static void DrawText(string text, Vector2 position) => Drawn.Add($"text \"{text}\" at {(int)position.X},{(int)position.Y}");

        public static void drawTextureBox(SpriteBatch b, Texture2D texture, Rectangle sourceRect, int x, int y, int width, int height, Color color, float scale = 1f, bool drawShadow = true)
            => Drawn.Add($"box at {x},{y} {width}x{height} {ColorName(color)}");

        public virtual void draw(SpriteBatch b) => drawTextureBox(b, null, Rectangle.Empty, xPositionOnScreen, yPositionOnScreen, width, height, Color.White);

        public void drawMouse(SpriteBatch b) => Drawn.Add($"cursor at {Mouse.X},{Mouse.Y}");

        public virtual void performHoverAction(int x, int y) => Mouse = new Point(x, y);

        public virtual void receiveLeftClick(int x, int y, bool playSound = true) => Mouse = new Point(x, y);

        public virtual void receiveKeyPress(Keys key)
        {
            if (key == Keys.Escape || key == Keys.E) exitThisMenu();
        }

        public void exitThisMenu(bool playSound = true)
        {
            if (playSound) Game1.playSound("bigDeSelect");
            if (Game1.activeClickableMenu == this) Game1.activeClickableMenu = null;
            Game1.Print($"[menu] {GetType().Name} closed");
        }
    }

    public class ChatBox : IClickableMenu
    {
        /// <summary>
        /// Entries here are plain strings, while the game's ChatBox keeps ChatMessage objects in
        /// this list, so reflection that reads or removes entries sees a different element type in
        /// this stub.
        /// </summary>
        private readonly List<string> messages = new();   // the mod removes its last lines through reflection

        public void addMessage(string message, Color color)
        {
            messages.Add(message);
            Game1.Print($"[chat] {message} ({ColorName(color)})");
        }

        // kinds: 0 public, 1 error, 2 notice, 3 whisper
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void receiveChatMessage(long sourceFarmer, int chatKind, LocalizedContentManager.LanguageCode language, string message)
        {
            string who = Game1.GetPlayer(sourceFarmer)?.Name ?? sourceFarmer.ToString();
            addMessage(chatKind == 3 ? $"{who} (whisper): {message}" : chatKind == 0 ? $"{who}: {message}" : message,
                chatKind switch { 1 => Color.Red, 2 => Color.Yellow, 3 => Color.Violet, _ => Color.White });
        }
    }

    public class DialogueBox : IClickableMenu
    {
        public List<Response> responses = new();
        private readonly List<string> pages;
        private readonly string speakerName;
        private readonly Action<Farmer, string> answered;
        private int page;

        public DialogueBox(Dialogue dialogue) : base((Game1.uiViewport.Width - 1200) / 2, Game1.uiViewport.Height - 320, 1200, 300)
        {
            pages = dialogue.dialogues;
            speakerName = dialogue.speaker?.displayName;
            Game1.Print($"[dialogue] {speakerName}: {pages[0]}");
        }

        // a question; answered(who, responseKey) runs once the box is closed
        public DialogueBox(string dialogue, Response[] responses, Action<Farmer, string> answered)
            : base((Game1.uiViewport.Width - 1200) / 2, Game1.uiViewport.Height - 320 - responses.Length * 48, 1200, 300 + responses.Length * 48)
        {
            pages = new List<string> { dialogue };
            this.responses.AddRange(responses);
            this.answered = answered;
            Game1.Print($"[question] {dialogue}");
            for (int i = 0; i < responses.Length; i++)
                Game1.Print($"  {i}. {responses[i].responseText}");
        }

        private Rectangle ResponseRow(int i) => new(xPositionOnScreen + 32, yPositionOnScreen + 120 + i * 48, width - 64, 48);

        public void Answer(int number)
        {
            Response r = responses[number];
            Game1.Print($"[answer] {r.responseText}");
            exitThisMenu(false);
            answered?.Invoke(Game1.player, r.responseKey);
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            base.receiveLeftClick(x, y, playSound);
            for (int i = 0; i < responses.Count; i++)
                if (ResponseRow(i).Contains(x, y)) { Answer(i); return; }
            if (responses.Count > 0) return;
            if (++page < pages.Count) Game1.Print($"[dialogue] {speakerName}: {pages[page]}");
            else exitThisMenu(false);
        }

        public override void draw(SpriteBatch b)
        {
            base.draw(b);
            DrawText(speakerName == null ? pages[page] : $"{speakerName}: {pages[page]}", new Vector2(xPositionOnScreen + 32, yPositionOnScreen + 32));
            for (int i = 0; i < responses.Count; i++)
                DrawText($"{i}. {responses[i].responseText}", ResponseRow(i).Location.ToVector2());
        }
    }

    public class ItemGrabMenu : IClickableMenu
    {
        public delegate void behaviorOnItemSelect(Item item, Farmer who);
        public IList<Item> items;
        public behaviorOnItemSelect behaviorOnItemGrab;

        public ItemGrabMenu(IList<Item> inventory, bool reverseGrab, bool showReceivingMenu, Func<Item, bool> highlightFunction,
            behaviorOnItemSelect behaviorOnItemSelectFunction, string message, behaviorOnItemSelect behaviorOnItemGrab,
            bool snapToBottom, bool canBeExitedWithKey, bool playRightClickSound, bool allowRightClick, bool showOrganizeButton,
            int source, Item sourceItem, int whichSpecialButton, object context, ItemExitBehavior heldItemExitBehavior)
            : base((Game1.uiViewport.Width - 832) / 2, (Game1.uiViewport.Height - 256) / 2, 832, 256)
        {
            items = inventory;
            this.behaviorOnItemGrab = behaviorOnItemGrab;
            Game1.Print("[menu] items: " + Describe(items));
        }

        public static string Describe(IEnumerable<Item> items) =>
            items.Any(i => i != null) ? string.Join(", ", items.Where(i => i != null).Select(i => $"{i.DisplayName} x{i.Stack}")) : "(empty)";

        // slots: 12 to a row, 64px each, from (x+32, y+32)
        private Point Slot(int i) => new(xPositionOnScreen + 32 + i % 12 * 64, yPositionOnScreen + 32 + i / 12 * 64);

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            base.receiveLeftClick(x, y, playSound);
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                if (item == null || !new Rectangle(Slot(i), new Point(64, 64)).Contains(x, y)) continue;
                Game1.Print($"[menu] took {item.DisplayName} x{item.Stack}");
                // The item stays in items here and only the callback runs, while the game's menu
                // moves the clicked item out of the grab inventory to the player.
                behaviorOnItemGrab?.Invoke(item, Game1.player);
                return;
            }
        }

        public override void draw(SpriteBatch b)
        {
            base.draw(b);
            for (int i = 0; i < items.Count; i++)
                if (items[i] != null) DrawText($"{items[i].DisplayName} x{items[i].Stack}", Slot(i).ToVector2());
        }
    }

    public class GameMenu : IClickableMenu
    {
        public const int craftingTab = 4;
        public int currentTab;

        public GameMenu(int startingTab = 0) : base((Game1.uiViewport.Width - 800) / 2, (Game1.uiViewport.Height - 600) / 2, 800, 600)
        {
            currentTab = startingTab;
            Game1.Print($"[menu] game menu tab {(currentTab == craftingTab ? "crafting" : currentTab.ToString())}");
        }
    }

    public class CraftingPage : IClickableMenu { }

    public class ShippingMenu : IClickableMenu { }

    /// <summary>
    /// Empty here, so opening it saves nothing, while the game's SaveGameMenu writes the save file.
    /// </summary>
    public class SaveGameMenu : IClickableMenu { }
}

namespace StardewValley.BellsAndWhistles { internal class BellsAndWhistlesNamespace { } }
