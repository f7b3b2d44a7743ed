/*
 * Holds shared types: enums for classes, effect kinds, talent perks and node tiers, an interface
 * for string-keyed values serialized to text with server and local setters, and one static rank
 * field.
 */
namespace ValheimReforged
{
    // Saved as (int)Class, so the order is the save format.
    public enum RpgClass { None, Warrior, Archer, Mage, Rogue }

    /// <summary>
    /// None is the first member, so a zero or default Eff means no effect.
    /// </summary>
    public enum Eff
    {
        None,
        Damage, MeleeDamage, RangedDamage, MagicDamage, ElementalDamage, BloodDamage,
        SwordDamage, KnifeDamage, AxeDamage, ClubDamage, BowDamage, CrossbowDamage,
        ChoppingDamage, MiningDamage,
        MaxHealth, MaxStamina, MaxEitr, HealthRegen, StaminaRegen, EitrRegen,
        MoveSpeed, LifeSteal, Crit, Execute, Opening, KillHeal,
        Resist, ElementalResist, ArmorBonus,
        Cooldown, StaminaCost, AbilityPower, Experience,
        HarvestYield, FoodDuration, FishingSkill, AmmoSave, FreeAmmo
    }

    /// <summary>
    /// None is the first member here too, so a default TalentPerk is no perk.
    /// </summary>
    public enum TalentPerk { None, Rhythm, Assassin, Execute, Stagger, Sniper, Opener, Echo, Siphon, Prospector, Woodsman, Bountiful, Feast, Swimmer }

    public enum NodeTier { Minor, Notable, Keystone }

    public interface ISynced
    {
        string Key { get; }
        string Serialize();
        void SetServer(string value);
        void ClearServer();
        bool ApplyLocal(string value);
    }

    // The Prospector rank during a mining hit, as WoodBonus is for wood.
    internal static class OreBonus
    {
        public static int Rank;
    }
}
