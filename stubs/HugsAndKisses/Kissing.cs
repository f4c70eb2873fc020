// Stand-in for the Hugs and Kisses mod (not that mod's code): only the members RenvedorMod's KissModCompat finds by name.
// A kiss or hug between the player and an NPC: the NPC shows its kissing frame turned towards the player, and the player kisses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StardewValley;
using StardewValley.GameData.Characters;

namespace HugsAndKisses
{
    public static class Misc
    {
        /// <summary>The frame of the NPC's sheet that shows it kissing (its character data).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetKissingFrame(string name)
            => Game1.characterData.TryGetValue(name, out CharacterData d) ? d.KissSpriteIndex : 0;

        /// <summary>Whether that frame is drawn facing right.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetFacingRight(string name)
            => Game1.characterData.TryGetValue(name, out CharacterData d) && d.KissSpriteFacingRight;
    }

    public static class Kissing
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayerNPCKiss(Farmer player, NPC npc) => Gesture(player, npc, "kisses");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayerNPCHug(Farmer player, NPC npc) => Gesture(player, npc, "hugs");

        private static void Gesture(Farmer player, NPC npc, string verb)
        {
            bool npcOnLeft = npc.Position.X < player.Position.X;
            int frame = Misc.GetKissingFrame(npc.Name);
            npc.flip = Misc.GetFacingRight(npc.Name) != npcOnLeft;
            npc.Sprite.setCurrentAnimation(new List<FarmerSprite.AnimationFrame> { new FarmerSprite.AnimationFrame(frame, 1500) });
            Game1.Print($"[HnK] {player.Name} {verb} {npc.Name} (frame {frame}, flip {npc.flip})");
            player.PerformKiss(npcOnLeft ? 3 : 1);
        }
    }
}
