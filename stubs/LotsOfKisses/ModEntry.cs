// Stand-in for the Lots of Kisses mod (not that mod's code): the partner check RenvedorMod's KissModCompat finds by name,
// and the kiss it allows: the player kisses a romanceable NPC they are dating, engaged or married to.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using StardewValley;
using StardewValley.GameData.Characters;

namespace LotsOfKisses
{
    public class ModEntry
    {
        /// <summary>Whether the NPC is one this mod has kisses for: a romanceable villager.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSupportedRomanticPartner(string npcName)
            => Game1.characterData.TryGetValue(npcName, out CharacterData d) && d.CanBeRomanced;

        /// <summary>The player's action on an NPC: a kiss when it is a supported partner they are romancing, else nothing (false).</summary>
        public static bool TryKiss(Farmer who, NPC npc)
        {
            if (!IsSupportedRomanticPartner(npc.Name) || !who.friendshipData.TryGetValue(npc.Name, out Friendship f)
                || f.Status is not (FriendshipStatus.Dating or FriendshipStatus.Engaged or FriendshipStatus.Married))
                return false;
            bool npcOnLeft = npc.Position.X < who.Position.X;
            CharacterData d = Game1.characterData[npc.Name];
            npc.flip = d.KissSpriteFacingRight != npcOnLeft;
            npc.Sprite.setCurrentAnimation(new List<FarmerSprite.AnimationFrame> { new FarmerSprite.AnimationFrame(d.KissSpriteIndex, 1500) });
            Game1.Print($"[LoK] {who.Name} kisses {npc.Name} (frame {d.KissSpriteIndex}, flip {npc.flip})");
            who.PerformKiss(npcOnLeft ? 3 : 1);
            return true;
        }
    }
}
