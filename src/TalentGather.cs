/*
 * Harmony patches that strengthen harvesting and several other talent effects for players. Hits on
 * trees, logs, destructibles and rocks get their pickaxe and chop damage scaled by the hitting
 * player's mining and chopping stats. The same prefix stores Prospector and Woodsman ranks in
 * static fields; a postfix on DropTable.GetDropList reads them to append extra ore or wood, and
 * the finalizer clears them once the damage call ends. For a player other than the local one, the
 * values come from that player's ZDO, which GatherPublish.Tick fills in on the owning client.
 * Other patches add pickable yield, extend food time, heal on eating and refund ammunition, each
 * only for the local player.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>Boost tool damage and reveal stamina on vanilla harvest work.</summary>
    [HarmonyPatch]
    internal static class TalentGather
    {
        /// <summary>
        /// The five damage handlers share one prefix and finalizer; MineRock is hooked through
        /// RPC_Hit, the others through RPC_Damage.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage", null);
            yield return AccessTools.Method(typeof(TreeLog), "RPC_Damage", null);
            yield return AccessTools.Method(typeof(Destructible), "RPC_Damage", null);
            yield return AccessTools.Method(typeof(MineRock), "RPC_Hit", null);
            yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage", null);
        }

        /// <summary>
        /// Runs on every machine that executes a patched handler, so it must work for hits by
        /// remote players as well as local ones.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            try
            {
                // Ranks are cleared before any early return, so a hit by a non-player or by a
                // player without a ZDO never inherits ranks from an earlier hit.
                OreBonus.Rank = 0;
                WoodBonus.Rank = 0;
                var attacker = hit.GetAttacker() as Player;
                if (attacker == null) return;
                // The local player reads its own stats directly; any other player is read through
                // the ZDO keys that GatherPublish writes.
                bool local = attacker == Player.m_localPlayer && Plugin.Data != null;
                ZDO zdo = local ? null : attacker.GetComponent<ZNetView>()?.GetZDO();
                if (!local && zdo == null) return;
                // Example: with a mining stat of 0.25, a 40 pickaxe hit becomes 40 × 1.25 = 50; a
                // hit with no pickaxe damage is left unchanged.
                float mine = local ? Stats.Get(Eff.MiningDamage) : zdo.GetFloat("VR_MineDmg");
                if (mine > 0f && hit.m_damage.m_pickaxe > 0f)
                    hit.m_damage.m_pickaxe *= 1f + mine;
                float chop = local ? Stats.Get(Eff.ChoppingDamage) : zdo.GetFloat("VR_ChopDmg");
                if (chop > 0f && hit.m_damage.m_chop > 0f)
                    hit.m_damage.m_chop *= 1f + chop;
                // A rank is set only when that damage type is present, so a pickaxe hit yields no
                // Woodsman rank and a chop hit no Prospector rank.
                int oreRank = hit.m_damage.m_pickaxe > 0f ? (local ? Talents.PerkRank(TalentPerk.Prospector) : zdo.GetInt("VR_PerkOre")) : 0;
                int woodRank = hit.m_damage.m_chop > 0f ? (local ? Talents.PerkRank(TalentPerk.Woodsman) : zdo.GetInt("VR_PerkWood")) : 0;
                OreBonus.Rank = oreRank;
                WoodBonus.Rank = woodRank;
                // Stamina is restored only on the local client, by the perk value times its rank,
                // separately for each perk.
                if (local && oreRank > 0)
                    attacker.AddStamina(Talents.PerkValue(TalentPerk.Prospector) * oreRank);
                if (local && woodRank > 0)
                    attacker.AddStamina(Talents.PerkValue(TalentPerk.Woodsman) * woodRank);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"TalentGather: {ex.Message}"); }
        }

        /// <summary>
        /// Resets the ranks after the original method returns or throws, so drop rolls outside a
        /// patched hit get no bonus.
        /// </summary>
        private static void Finalizer()
        {
            OreBonus.Rank = 0;
            WoodBonus.Rank = 0;
        }
    }

    /// <summary>Keep the local player's mining/forestry stat available to remote clients.</summary>
    internal static class GatherPublish
    {
        /// <summary>
        /// Time.time after which the next publish may run.
        /// </summary>
        private static float next;

        /// <summary>
        /// Publishes at most once every 2 seconds and only from the client that owns the player's
        /// ZDO; each key is written only when its value differs from what is stored.
        /// </summary>
        public static void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null || Plugin.Data == null || Time.time < next) return;
            next = Time.time + 2f;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            float mine = Stats.Get(Eff.MiningDamage);
            float chop = Stats.Get(Eff.ChoppingDamage);
            int ore = Talents.PerkRank(TalentPerk.Prospector);
            int wood = Talents.PerkRank(TalentPerk.Woodsman);
            if (zdo.GetFloat("VR_MineDmg") != mine) zdo.Set("VR_MineDmg", mine);
            if (zdo.GetFloat("VR_ChopDmg") != chop) zdo.Set("VR_ChopDmg", chop);
            if (zdo.GetInt("VR_PerkOre") != ore) zdo.Set("VR_PerkOre", ore);
            if (zdo.GetInt("VR_PerkWood") != wood) zdo.Set("VR_PerkWood", wood);
        }
    }

    /// <summary>
    /// Rank is set and cleared by TalentGather; Items is the anchored name pattern for wood drops,
    /// so only these five exact names qualify.
    /// </summary>
    internal static class WoodBonus
    {
        public static int Rank;
        public static readonly System.Text.RegularExpressions.Regex Items = new System.Text.RegularExpressions.Regex(
            @"^(Wood|FineWood|RoundLog|ElderBark|YggdrasilWood)$");
    }

    /// <summary>Prospector and Woodsman drop extras via copies in the actual drop list.</summary>
    [HarmonyPatch]
    internal static class TalentGatherDrops
    {
        /// <summary>
        /// Patches every GetDropList overload declared on DropTable.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(DropTable)))
                if (method.Name == "GetDropList")
                    yield return method;
        }

        /// <summary>
        /// Adds bonus drops by appending copies of prefabs already in the rolled list, so nothing
        /// is added when the list has no matching item.
        /// </summary>
        private static void Postfix(List<GameObject> __result)
        {
            if (__result == null) return;
            if (OreBonus.Rank > 0)
            {
                // Only the first ore or scrap entry is copied. Example: a perk parameter of 0.5 at
                // rank 3 gives RoundToInt(1.5) = 2 copies; at rank 1 it gives RoundToInt(0.5) = 0.
                var original = __result.FirstOrDefault(g => g != null &&
                    (g.name.EndsWith("Ore") || g.name.EndsWith("Scrap")));
                int extra = original != null ? Mathf.RoundToInt(Talents.PerkParam(TalentPerk.Prospector) * OreBonus.Rank) : 0;
                for (int i = 0; i < extra; i++) __result.Add(original);
            }
            if (WoodBonus.Rank > 0)
            {
                int extra = Mathf.RoundToInt(Talents.PerkParam(TalentPerk.Woodsman) * WoodBonus.Rank);
                // Distinct makes every wood type gain the same number of copies however often it
                // already appears; with 2 extra and Wood and RoundLog present, four entries are
                // added.
                var woods = __result.Where(g => g != null && WoodBonus.Items.IsMatch(g.name))
                    .Distinct().ToList();
                foreach (var original in woods)
                    for (int i = 0; i < extra; i++) __result.Add(original);
            }
        }
    }

    /// <summary>Bountiful Harvest and Cornucopia add drops to interactive pickables.</summary>
    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class TalentHarvest
    {
        /// <summary>
        /// Runs only after a successful pick by the local player.
        /// </summary>
        private static void Postfix(Pickable __instance, Humanoid character, bool __result)
        {
            try
            {
                var player = character as Player;
                if (!__result || player == null || player != Player.m_localPlayer) return;
                float amt = Stats.Get(Eff.HarvestYield);
                int bountiful = Talents.PerkRank(TalentPerk.Bountiful);
                if (amt <= 0 && bountiful == 0) return;
                if (__instance.m_itemPrefab == null || __instance.m_amount <= 0) return;
                // The yield stat scales the pickable's amount, and a Bountiful roll, with a
                // percent chance of perk value times rank, adds the full amount once more.
                float result = __instance.m_amount * amt;
                if (bountiful > 0 && UnityEngine.Random.value * 100f < Talents.PerkValue(TalentPerk.Bountiful) * bountiful)
                    result += __instance.m_amount;
                // The fractional part becomes a chance: 2.6 drops 2, with a 60% chance of 3.
                int final = (int)result;
                if (UnityEngine.Random.value < result - final) final++;
                if (final > 0)
                    HarmonyLib.Traverse.Create(__instance).Method("Drop", __instance.m_itemPrefab, 2, final).GetValue();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"TalentHarvest: {ex.Message}"); }
        }
    }

    /// <summary>Epicurean lengthens food duration; Feast adds burst healing on eat.</summary>
    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class TalentFood
    {
        /// <summary>
        /// Only after a successful eat by the local player. Feast heals max health × perk value ×
        /// rank / 100, so 200 health at 5 per rank, rank 2, heals 20.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer) return;
                int feast = Talents.PerkRank(TalentPerk.Feast);
                if (feast > 0)
                    __instance.Heal(__instance.GetMaxHealth() * Talents.PerkValue(TalentPerk.Feast) * feast / 100f, true);
                float dur = Stats.Get(Eff.FoodDuration);
                if (dur <= 0) return;
                var foods = HarmonyLib.Traverse.Create(__instance).Field("m_foods").GetValue<System.Collections.IList>();
                if (foods == null) return;
                // Each active food with the same shared name as the item just eaten gets its
                // remaining time multiplied by 1 + duration; 0.2 turns 1200 into 1440.
                foreach (var f in foods)
                {
                    var trav = HarmonyLib.Traverse.Create(f);
                    var foodItem = trav.Field("m_item").GetValue<ItemDrop.ItemData>();
                    if (foodItem != null && foodItem.m_shared.m_name == item.m_shared.m_name)
                        trav.Field("m_time").SetValue(trav.Field("m_time").GetValue<float>() * (1f + dur));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"TalentFood: {ex.Message}"); }
        }
    }

    /// <summary>Skillful Shots: save a share of used ammunition.</summary>
    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    internal static class TalentAmmoSave
    {
        /// <summary>
        /// After a successful ammo use by the local player, may add one unit of the ammo's drop
        /// prefab back to the inventory. The stat chance is capped at 0.75, while an active
        /// FreeAmmo buff raises it to 1.
        /// </summary>
        private static void Postfix(Attack __instance, ItemDrop.ItemData ammoItem, bool __result)
        {
            try
            {
                var character = HarmonyLib.Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>() as Player;
                if (!__result || ammoItem == null || character == null || character != Player.m_localPlayer) return;
                if (ammoItem.m_dropPrefab == null) return;
                float chance = Mathf.Min(Stats.Get(Eff.AmmoSave), 0.75f);
                if (Buffs.Get(Eff.FreeAmmo) > 0f) chance = 1f;
                if (chance > 0 && UnityEngine.Random.value < chance)
                    character.GetInventory().AddItem(ammoItem.m_dropPrefab, 1);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"TalentAmmoSave: {ex.Message}"); }
        }
    }
}
