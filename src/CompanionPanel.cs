/*
 * Draws a modal panel centred in the UI viewport and turns clicks on it into requests to the mod.
 * Four rows each show a coloured status dot, a status label and a button, with a close button
 * below them. Labels and colours are re-read from mod.PanelPaused, PanelParked and PanelCheat on
 * every draw, so the panel stores no toggle state itself. Hovering sets an index from 0 to 4, and
 * draw uses it to tint the matching button. Clicks play a sound and then send "pause", "park" or
 * "cheat" through PanelRequest, open the backpack, or close the menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;

namespace AICompanionMod
{
    public class CompanionPanel : IClickableMenu
    {
        private readonly ModEntry mod;
        private const int PANEL_W = 400;
        /// <summary>
        /// With these sizes the close button ends 328 pixels from the top (24 + 48 + 4 × 52 + 8 +
        /// 40), which leaves 34 pixels below it.
        /// </summary>
        private const int PANEL_H = 362;
        private const int BORDER = 24;
        private const int ROW_H = 52;
        private const int BTN_W = 110;
        private const int BTN_H = 40;

        private static readonly Color ColorOn = new(106, 224, 120);
        private static readonly Color ColorOff = new(255, 180, 60);
        private static readonly Color ColorCheatOn = new(255, 100, 100);

        private Rectangle pauseBtn, parkBtn, backpackBtn, cheatBtn, closeBtn;
        private int hovered = -1;

        /// <summary>
        /// Centres the panel using integer division, so a 1280 × 720 viewport puts it at (440,
        /// 179). The button rectangles are laid out once here, from that position.
        /// </summary>
        public CompanionPanel(ModEntry mod)
            : base((Game1.uiViewport.Width - PANEL_W) / 2, (Game1.uiViewport.Height - PANEL_H) / 2, PANEL_W, PANEL_H)
        {
            this.mod = mod;
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            // Right-aligns the buttons: 400 − 24 − 110 places them 266 pixels from the panel's
            // left edge.
            int btnX = xPositionOnScreen + PANEL_W - BORDER - BTN_W;
            // The same row1 formula is repeated in draw, and the two must match or the buttons
            // drift away from their drawn rows.
            int row1 = yPositionOnScreen + BORDER + 48;
            pauseBtn = new Rectangle(btnX, row1, BTN_W, BTN_H);
            parkBtn = new Rectangle(btnX, row1 + ROW_H, BTN_W, BTN_H);
            backpackBtn = new Rectangle(btnX, row1 + ROW_H * 2, BTN_W, BTN_H);
            cheatBtn = new Rectangle(btnX, row1 + ROW_H * 3, BTN_W, BTN_H);
            int closeW = 90;
            // Centres the 90-pixel close button at (400 − 90) / 2 = 155 pixels in, one row below
            // the fourth button plus 8 pixels.
            closeBtn = new Rectangle(xPositionOnScreen + (PANEL_W - closeW) / 2,
                                     row1 + ROW_H * 4 + 8, closeW, BTN_H);
        }

        public override void draw(SpriteBatch b)
        {
            // Dims the whole screen with half-transparent black before the panel is drawn over it.
            b.Draw(Game1.fadeToBlackRect, Game1.graphics.GraphicsDevice.Viewport.Bounds, Color.Black * 0.5f);

            drawTextureBox(b, Game1.mouseCursors, new Rectangle(384, 373, 18, 18), xPositionOnScreen, yPositionOnScreen, PANEL_W, PANEL_H, Color.White, 4f, drawShadow: false);

            string title = "KOA";
            Vector2 titleSize = Game1.dialogueFont.MeasureString(title);
            Utility.drawTextWithShadow(b, title, Game1.dialogueFont,
                new Vector2(xPositionOnScreen + (PANEL_W - titleSize.X) / 2f, yPositionOnScreen + BORDER + 4),
                Game1.textColor);

            int row1 = yPositionOnScreen + BORDER + 48;
            // Each row switches three things together from one flag: the status text, the dot
            // colour and the button label. For example, when paused the dot uses ColorOff and the
            // button offers resume.
            DrawRow(b, 0, row1, mod.PanelPaused ? I18n.Get("panel.paused") : I18n.Get("panel.active"),
                mod.PanelPaused ? ColorOff : ColorOn, mod.PanelPaused ? I18n.Get("panel.resume") : I18n.Get("panel.pause"));
            DrawRow(b, 1, row1 + ROW_H, mod.PanelParked ? I18n.Get("panel.parked") : I18n.Get("panel.following"),
                mod.PanelParked ? ColorOff : ColorOn, mod.PanelParked ? I18n.Get("panel.follow") : I18n.Get("panel.park"));
            DrawRow(b, 2, row1 + ROW_H * 2, I18n.Get("panel.backpack"),
                ColorOn, I18n.Get("panel.open"));
            DrawRow(b, 3, row1 + ROW_H * 3, mod.PanelCheat ? I18n.Get("panel.power-on") : I18n.Get("panel.normal"),
                mod.PanelCheat ? ColorCheatOn : ColorOn, mod.PanelCheat ? I18n.Get("panel.power-off") : I18n.Get("panel.power"));
            DrawButton(b, I18n.Get("panel.close"), closeBtn, hovered == 4);

            drawMouse(b);
        }

        private void DrawRow(SpriteBatch b, int idx, int y, string status, Color statusColor, string btnLabel)
        {
            int statusX = xPositionOnScreen + BORDER + 16;
            // Uses the height of "X" in the small font as the line height to centre text in the
            // 52-pixel row. A height of 20 gives statusY = y + 16.
            float rowH = Game1.smallFont.MeasureString("X").Y;
            int statusY = y + (int)((ROW_H - rowH) / 2f);
            // Draws an 8 × 8 dot 14 pixels left of the text, centred on its middle line.
            b.Draw(Game1.fadeToBlackRect, new Rectangle(statusX - 14, statusY + (int)(rowH / 2f) - 4, 8, 8), statusColor);
            Utility.drawTextWithShadow(b, status, Game1.smallFont, new Vector2(statusX, statusY), Game1.textColor);

            // Any index other than 0, 1 or 2 maps to the cheat button.
            Rectangle rect = idx switch { 0 => pauseBtn, 1 => parkBtn, 2 => backpackBtn, _ => cheatBtn };
            DrawButton(b, btnLabel, rect, hovered == idx);
        }

        private static void DrawButton(SpriteBatch b, string label, Rectangle rect, bool hover)
        {
            drawTextureBox(b, Game1.mouseCursors, new Rectangle(432, 439, 9, 9),
                rect.X, rect.Y, rect.Width, rect.Height, hover ? Color.Wheat : Color.White, 4f, drawShadow: false);
            Vector2 sz = Game1.smallFont.MeasureString(label);
            Utility.drawTextWithShadow(b, label, Game1.smallFont,
                new Vector2(rect.X + (rect.Width - sz.X) / 2f, rect.Y + (rect.Height - sz.Y) / 2f), Game1.textColor);
        }

        public override void performHoverAction(int x, int y)
        {
            base.performHoverAction(x, y);
            // Checked in the same order as clicks. A value of -1 means no button is highlighted.
            if (pauseBtn.Contains(x, y)) hovered = 0;
            else if (parkBtn.Contains(x, y)) hovered = 1;
            else if (backpackBtn.Contains(x, y)) hovered = 2;
            else if (cheatBtn.Contains(x, y)) hovered = 3;
            else if (closeBtn.Contains(x, y)) hovered = 4;
            else hovered = -1;
        }

        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            base.receiveLeftClick(x, y, playSound);
            if (pauseBtn.Contains(x, y))
            {
                Game1.playSound("drumkit6");
                mod.PanelRequest("pause");
            }
            else if (parkBtn.Contains(x, y))
            {
                Game1.playSound("drumkit6");
                mod.PanelRequest("park");
            }
            else if (backpackBtn.Contains(x, y))
            {
                Game1.playSound("drumkit6");
                // Closes this panel before opening the backpack, so the exit cannot act on the
                // newly opened menu. The sound flag is off because a click sound has already
                // played.
                exitThisMenu(playSound: false);
                mod.OpenBackpackFromPanel();
            }
            else if (cheatBtn.Contains(x, y))
            {
                Game1.playSound("drumkit6");
                mod.PanelRequest("cheat");
            }
            else if (closeBtn.Contains(x, y))
            {
                Game1.playSound("bigDeSelect");
                exitThisMenu();
            }
        }

        /// <summary>
        /// Only forwards to the base menu; the panel adds no key handling of its own.
        /// </summary>
        public override void receiveKeyPress(Microsoft.Xna.Framework.Input.Keys key) { base.receiveKeyPress(key); }
    }
}
