using System.Linq;
using System.Reflection;

namespace ValheimReforged
{
    public partial class CompanionBrain
    {
        private static readonly MethodInfo cloneMember = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // The clone holds its tool as its weapon; its swing is switched to one of the body's
        // native melee animations (CompanionPiece.MeleeAnimations), on a copy of the item's shared
        // data so the player's own tools keep theirs.
        private bool PrepareTool()
        {
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon == null)
            {
                phase = "no tool";
                return false;
            }
            if (weapon == animatedWeapon) return true;
            Attack attack = weapon.m_shared.m_attack;
            if (attack != null && CompanionPiece.MeleeAnimations.Count > 0 && !CompanionPiece.MeleeAnimations.ContainsKey(attack.m_attackAnimation))
            {
                var native = CompanionPiece.MeleeAnimations.First();
                var shared = (ItemDrop.ItemData.SharedData)cloneMember.Invoke(weapon.m_shared, null);
                shared.m_attack = (Attack)cloneMember.Invoke(attack, null);
                shared.m_attack.m_attackAnimation = native.Key;
                shared.m_attack.m_attackChainLevels = 0;
                shared.m_attack.m_attackRandomAnimations = 0;
                shared.m_animationState = native.Value;
                weapon.m_shared = shared;
            }
            animatedWeapon = weapon;
            return true;
        }
    }
}
