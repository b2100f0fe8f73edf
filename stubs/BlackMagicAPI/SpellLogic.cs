/*
 * Stand-in for the BlackMagicAPI spell-modding library, not the library itself: the base class of
 * a spell's logic, which a spell mod subclasses and the game calls when a page casts the spell.
 */
using UnityEngine;

namespace BlackMagicAPI.Modules.Spells
{
    public abstract class SpellLogic : MonoBehaviour
    {
        /// <summary>Casts the spell; false when it did not cast.</summary>
        public abstract bool CastSpell(PlayerMovement caster, PageController page, Vector3 spawnPos, Vector3 viewDirectionVector, int castingLevel);
    }
}
