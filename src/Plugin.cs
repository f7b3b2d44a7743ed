/*
 * Sets up a BepInEx plugin that binds every setting, moves values of renamed settings into their
 * current sections, applies the Harmony patches and then drives the subsystems each frame.
 * Settings are public static fields, so other classes read them directly. The SyncedEntry fields
 * are the server-enforceable ones and are all built after Net.Hook has received the config file;
 * the plain ConfigEntry fields stay local. Each frame, Update runs every subsystem through Guard,
 * so a throwing subsystem is logged and skipped while the rest keep running. It then loads the
 * local player's RPG data, applies regeneration once a second and handles the panel key and the
 * two ability keys. FixedUpdate advances dashes on the physics step, and OnGUI draws the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// The GUID in this attribute is also the Harmony id used at the end of Awake, so the patches
    /// carry the plugin's own identifier.
    /// </summary>
    [BepInPlugin("com.peltalia.valheimreforged", "Reforged Classes", "0.5.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned as the first step of Awake, before anything else runs, because Guard and
        /// MigrateOldSections write to it.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// Holds the local player's RPG data. Update sets it to null whenever there is no local
        /// player and loads it again from the next one, so a character change never keeps the old
        /// character's data.
        /// </summary>
        public static RpgData Data;

        // ----- synced (server-anforderbar) -----
        public static SyncedEntry<int> MaxLevel, PointsPerLevel, TalentPointsPerLevel, TalentPointsPerBoss,
            TranscendMax, TalentPointsPerTranscend;
        public static SyncedEntry<float> XpMultiplier, XpBase, XpExponent, TalentPower, AbilityDamage;
        public static SyncedEntry<bool> DisableVanillaSkillGain, AllowRefund;

        // ----- lokal -----
        public static ConfigEntry<bool> ShowXpFloater, ShowCombatText;
        public static ConfigEntry<KeyCode> MenuKey;
        /// <summary>
        /// Holds exactly two slots. The loops in Awake and Update both run i from 0 to 1, and
        /// Update passes i to Abilities.Cast as the slot number, so the array size and both loop
        /// bounds must change together.
        /// </summary>
        public static ConfigEntry<KeyCode>[] AbilityKeys = new ConfigEntry<KeyCode>[2];

        // HUD-Position (Pixel bei 1080p, Abstand vom linken/unteren Bildschirmrand)
        public static ConfigEntry<float> HudX, HudY;
        public static ConfigEntry<float> PartyHudX, PartyHudY;
        public static SyncedEntry<float> GrowthTimeMultiplier;
        public static ConfigEntry<bool> PlantTimerHover;
        public static SyncedEntry<bool> InfiniteFuel;
        public static ConfigEntry<bool> CompanionsEnabled, CompanionDebug, CompanionMail;
        public static ConfigEntry<int> CompanionMailAt, CompanionMax;
        public static ConfigEntry<float> CompanionLeash, CompanionWorkerLeash, BlueprintMaxRadius, ShopPriceMultiplier, ShopRestockMinutes;
        public static ConfigEntry<int> ShopSize;
        public static ConfigEntry<float> CompanionRadius, CompanionCapacity, CompanionChopInterval, CompanionDamage;
        public static ConfigEntry<bool> EnemyBarDetails;
        public static ConfigEntry<float> EnemyBarScale;
        public static SyncedEntry<bool> PortalMapEnabled;
        public static ConfigEntry<bool> RemoveFog, RemoveMistlandsMist, OptionalQuests;
        public static ConfigEntry<int> OptionalDays, OptionalOfferDays, OptionalMaxActive, OptionalMaxOffers;
        public static ConfigEntry<float> OptionalXpEasy, OptionalXpMedium, OptionalXpHard, OptionalXpEpic;
        public static ConfigEntry<bool> DungeonResetEnabled;
        public static ConfigEntry<int> DungeonResetDays;
        public static ConfigEntry<bool> SmelterAuto, SmelterStoreOutput;
        public static ConfigEntry<float> SmelterRange, SmelterInterval;
        public static ConfigEntry<string> SmelterInputs;
        public static ConfigEntry<bool> CookingEnabled, CookingStoreDone, CookingPullRaw;
        public static ConfigEntry<float> CookingRange, CookingInterval;
        public static ConfigEntry<bool> PlantAll;
        public static ConfigEntry<string> PlantAllIgnore;
        public static ConfigEntry<bool> MillEnabled;
        public static ConfigEntry<string> MillModel;
        public static ConfigEntry<float> MillScale;
        public static ConfigEntry<int> MillWoodCost;
        public static ConfigEntry<float> MillRange, MillInterval;
        public static ConfigEntry<bool> PlantGridEnabled;
        public static ConfigEntry<int> PlantGridSize;
        public static ConfigEntry<float> PlantGridSpacing;
        public static ConfigEntry<KeyCode> PlantGridKey;
        public static ConfigEntry<bool> PartyHud, QuestsEnabled, QuestTracker, ClockHud, Clock24h;
        public static ConfigEntry<float> ClockHudX, ClockHudY, QuestTrackerX, QuestTrackerY, OptTrackerX, OptTrackerY;
        public static ConfigEntry<KeyCode> PartyHudDragKey;
        public static SyncedEntry<bool> ChestCrafting, ServerMapEnabled, DeathKeepItems, DeathNoTombstone, DeathKeepFood,
            DeathKeepEffects, DeathKeepSkills;
        public static SyncedEntry<float> ItemWeightMultiplier, ItemStackMultiplier, ChestRange, RecyclePercent;
        public static SyncedEntry<bool> RecycleEnabled;
        public static ConfigEntry<bool> RecycleNoRecipe, RecycleScaleDurability;
        public static ConfigEntry<string> RecycleIgnore;
        public static ConfigEntry<bool> QuickRespawn, QuickTeleport;
        public static ConfigEntry<float> RespawnDelay, TeleportSpeed;
        public static ConfigEntry<KeyCode> RecycleKey;
        public static ConfigEntry<bool> ChestCraftingWithOtherMods, AutoStoreEnabled, AutoStoreOnlyWithItem, AutoStoreMessage, AutoStoreOnPickup;
        public static ConfigEntry<float> AutoStoreRange;
        public static ConfigEntry<KeyCode> AutoStoreKey;
        public static ConfigEntry<int> ExtraInventoryRows;
        public static ConfigEntry<bool> EquipmentPanel;
        public static SyncedEntry<bool> AutoRepairEnabled;
        public static ConfigEntry<string> EquipRuleRing, EquipRuleLucky, EquipRuleWisp;

        // ----- Gruppe & Mail (Server-Einstellungen; Mail-Daten liegen auf dem Server) -----
        public static SyncedEntry<bool> PartyEnabled, MailEnabled;
        public static SyncedEntry<int> PartyMaxSize, MailMaxPerPlayer, MailMaxItems;
        public static SyncedEntry<float> PartyRange, PartyXpShare;

        /// <summary>
        /// Collects frame time between regeneration ticks. It keeps growing while the character has
        /// no class, so the first tick fires on the first frame after a class is chosen.
        /// </summary>
        private float regenTimer;

        void Awake()
        {
            // Set before any binding so that failures in later steps, such as the config
            // migration, can already be logged.
            Log = Logger;
            // The lock setting is bound and Net.Hook receives the config file before the first
            // SyncedEntry is built below, so every synced entry is created after the hook.
            Net.LockConfiguration = Config.Bind("Server", "LockConfiguration", true,
                "Server only. When true, this server's settings override the clients' (sent on connect and whenever this file changes). When false, every client uses its own settings.");
            Net.Hook(Config);

            // Each SyncedEntry takes the config file, a section, a key, a default and a
            // description. Some also take an acceptable-value range as a last argument.
            MaxLevel = new SyncedEntry<int>(Config, "Progression", "MaxLevel", 50, "Maximum character level");
            PointsPerLevel = new SyncedEntry<int>(Config, "Progression", "PointsPerLevel", 1, "Skill points per level");
            TalentPointsPerLevel = new SyncedEntry<int>(Config, "Progression", "TalentPointsPerLevel", 1, "Talent tree points per level");
            TalentPointsPerBoss = new SyncedEntry<int>(Config, "Progression", "TalentPointsPerBoss", 3,
                "Talent tree points per defeated boss");
            TranscendMax = new SyncedEntry<int>(Config, "Transcendence", "MaxTranscendences", 10,
                "How many times a character can transcend at the maximum level (0 disables transcendence)");
            TalentPointsPerTranscend = new SyncedEntry<int>(Config, "Transcendence", "TalentPointsPerTranscendence", 10,
                "Extra talent points granted for each transcendence");
            XpMultiplier = new SyncedEntry<float>(Config, "Progression", "XpMultiplier", 1f, "XP multiplier per kill");
            XpBase = new SyncedEntry<float>(Config, "Progression", "XpBase", 90f,
                "XP needed to go from level 1 to 2; each next level needs XpBase * level ^ XpExponent");
            XpExponent = new SyncedEntry<float>(Config, "Progression", "XpExponent", 1.3f, "How fast the XP needed per level grows");
            TalentPower = new SyncedEntry<float>(Config, "Balance", "TalentPower", 1f, "Multiplier applied to every bonus of the Talents tab");
            AbilityDamage = new SyncedEntry<float>(Config, "Balance", "AbilityDamage", 1f, "Multiplier applied to the damage of active abilities");
            DisableVanillaSkillGain = new SyncedEntry<bool>(Config, "Progression", "DisableVanillaSkillGain", false,
                "Disables skill gain by use; skills scale with the character level instead");
            AllowRefund = new SyncedEntry<bool>(Config, "Progression", "AllowRefund", true,
                "Allows refunding talent points with Ctrl+click (free)");

            ShowXpFloater = Config.Bind("Interface", "ShowXpFloater", true, "Shows gained XP as floating text over the slain monster");
            ShowCombatText = Config.Bind("Interface", "ShowCombatText", true, "Shows floating text for critical hits, execute and opening bonuses");
            HudX = Config.Bind("Interface", "HudX", 250f, "Distance in pixels (at 1080p) from the left edge of the screen to the level medallion; the ability slots follow it");
            HudY = Config.Bind("Interface", "HudY", 116f, "Distance in pixels (at 1080p) from the bottom edge of the screen to the top of the ability slots");
            MenuKey = Config.Bind("Keys", "Menu", KeyCode.K, "Opens the RPG panel");
            // Default keys by slot: V for slot 1 and B for slot 2. The loop stores them under the
            // keys "Ability1" and "Ability2" in the Keys section.
            var defaultKeys = new[] { KeyCode.V, KeyCode.B };
            for (int i = 0; i < 2; i++)
            {
                AbilityKeys[i] = Config.Bind("Keys", "Ability" + (i + 1), defaultKeys[i], "Skill bar active ability, slot " + (i + 1));
            }

            PartyEnabled = new SyncedEntry<bool>(Config, "Party", "PartyEnabled", true,
                "Enables the party system (kill XP shared with nearby party members)");
            PartyMaxSize = new SyncedEntry<int>(Config, "Party", "PartyMaxSize", 5, "Maximum number of players in a party");
            PartyRange = new SyncedEntry<float>(Config, "Party", "PartyRange", 100f,
                "Party members within this distance (meters) of a kill receive XP");
            PartyXpShare = new SyncedEntry<float>(Config, "Party", "PartyXpShare", 1f,
                "Fraction of the kill XP each party member receives (1 = the same amount as the killer, 0.5 = half)");
            PartyHud = Config.Bind("Interface", "PartyHud", true,
                "Shows the party HUD (name, health, stamina and distance of each member) while in a party");
            PartyHudX = Config.Bind("Interface", "PartyHudX", 20f,
                "Party HUD position: pixels (at 1080p) from the left edge. Drag the HUD to change it");
            PartyHudY = Config.Bind("Interface", "PartyHudY", 220f,
                "Party HUD position: pixels (at 1080p) from the top edge. Drag the HUD to change it");
            PartyHudDragKey = Config.Bind("Keys", "PartyHudDrag", KeyCode.LeftAlt,
                "Hold this key to free the mouse and drag the party HUD and the quest tracker");
            // Unlike the local settings, the range for a synced entry is passed as a separate
            // constructor argument instead of inside a ConfigDescription.
            GrowthTimeMultiplier = new SyncedEntry<float>(Config, "Planting", "GrowthTimeMultiplier", 1f,
                "Multiplier for the time crops take to grow (1 = vanilla, 0.5 = half the time, 0.1 = ten times faster)",
                new AcceptableValueRange<float>(0.01f, 5f));
            InfiniteFuel = new SyncedEntry<bool>(Config, "Fuel", "InfiniteFuel", false,
                "Campfires, hearths, braziers, torches, lamps and cooking stations no longer consume fuel while lit (you still need to add fuel once to light them)");
            SmelterAuto = Config.Bind("Smelting", "SmelterAuto", true,
                "Furnaces and kilns load plain wood, coal and ore from nearby chests automatically");
            SmelterStoreOutput = Config.Bind("Smelting", "StoreOutput", true,
                "Finished bars (or charcoal) go to a nearby chest, preferring chests that already have them");
            // BepInEx clamps a value outside an AcceptableValueRange to the nearest bound. For
            // example, a ChestRange of 100 in this section becomes 60, and 0.5 becomes 1.
            SmelterRange = Config.Bind("Smelting", "ChestRange", 15f,
                new ConfigDescription("Radius in meters around the furnace in which chests are used",
                new AcceptableValueRange<float>(1f, 60f)));
            SmelterInterval = Config.Bind("Smelting", "Interval", 2f,
                new ConfigDescription("Seconds between checks of each furnace", new AcceptableValueRange<float>(0.5f, 30f)));
            // The pattern matches the whole names Wood or Coal, or any name ending in Ore or
            // Scrap. "CopperOre" and "IronScrap" match, but "FineWood" does not, because Wood is
            // anchored at both ends.
            SmelterInputs = Config.Bind("Smelting", "Inputs", "^(Wood|Coal)$|Ore$|Scrap$",
                "Regular expression: item prefab names that may be taken from chests (default: plain wood, coal, ores and scrap)");
            DungeonResetEnabled = Config.Bind("Dungeons", "ResetEnabled", true,
                "Server: dungeon contents reset every few in-game days (chests get their loot again, dead monsters respawn, loose items vanish). A dungeon with a player inside is not reset until everyone leaves");
            DungeonResetDays = Config.Bind("Dungeons", "ResetDays", 1,
                new ConfigDescription("In-game days between dungeon resets", new AcceptableValueRange<int>(1, 30)));
            CookingEnabled = Config.Bind("Cooking", "CookingEnabled", true,
                "Cooking stations use nearby chests: cooked food is stored and raw food is loaded automatically");
            CookingStoreDone = Config.Bind("Cooking", "StoreCooked", true,
                "Cooked food goes to a nearby chest that already contains that food");
            CookingPullRaw = Config.Bind("Cooking", "LoadRaw", true,
                "Free slots of the station are filled with raw food taken from any nearby chest");
            CookingRange = Config.Bind("Cooking", "ChestRange", 15f,
                new ConfigDescription("Radius in meters around the station in which chests are used",
                new AcceptableValueRange<float>(1f, 60f)));
            CookingInterval = Config.Bind("Cooking", "Interval", 2f,
                new ConfigDescription("Seconds between checks of each station", new AcceptableValueRange<float>(0.5f, 30f)));
            PlantAll = Config.Bind("Planting", "PlantAllPickables", true,
                "Lets the cultivator plant every plant that regrows when picked (thistle, dandelion, berries...), using the item itself. Trees are excluded. Needs a restart, and must be enabled on the server and every client");
            // The alternatives have no anchors, so a prefab matches if any listed word appears
            // anywhere in its name.
            PlantAllIgnore = Config.Bind("Planting", "PlantAllIgnore",
                "Branch|Stone|Flint|Core|Crystal|Tin|Copper|Obsidian|Amber|Coal|Meteorite|Remains|Egg|Barrel|Silver|Dolmen|Sap",
                "Regular expression: pickable prefabs that cannot be planted");
            PlantTimerHover = Config.Bind("Planting", "ShowGrowthTimer", true,
                "Shows the time left until a planted crop is ready when you look at it");
            ItemWeightMultiplier = new SyncedEntry<float>(Config, "Items", "ItemWeightMultiplier", 1f,
                "Global multiplier for the weight of every item (1 = vanilla, 0.5 = half the weight, 0 = weightless)",
                new AcceptableValueRange<float>(0f, 5f));
            ItemStackMultiplier = new SyncedEntry<float>(Config, "Items", "ItemStackMultiplier", 1f,
                "Global multiplier for the stack size of every stackable item (1 = vanilla, 2 = double). Items that do not stack are not changed",
                new AcceptableValueRange<float>(1f, 50f));
            ChestCrafting = new SyncedEntry<bool>(Config, "Chests", "ChestCrafting", true,
                "Craft, build and upgrade using the items of nearby chests");
            ChestRange = new SyncedEntry<float>(Config, "Chests", "ChestRange", 20f,
                "Distance in meters within which chests are used for crafting",
                new AcceptableValueRange<float>(1f, 150f));
            ChestCraftingWithOtherMods = Config.Bind("Chests", "ChestCraftingWithOtherMods", false,
                "Chest crafting turns itself off when another craft-from-containers mod (e.g. AzuCraftyBoxes) is installed; set to true to run it anyway");
            AutoStoreEnabled = Config.Bind("AutoStore", "AutoStoreEnabled", true,
                "Enables sending items to nearby chests (with the key below, or automatically on pickup if AutoStoreOnPickup is on)");
            AutoStoreOnPickup = Config.Bind("AutoStore", "AutoStoreOnPickup", false,
                "Items you pick up from the ground go straight into a nearby chest that already holds that item (off = only when you send them with the key)");
            AutoStoreRange = Config.Bind("AutoStore", "AutoStoreRange", 10f,
                new ConfigDescription("Distance in meters within which chests are used for auto-store",
                new AcceptableValueRange<float>(1f, 50f)));
            AutoStoreOnlyWithItem = Config.Bind("AutoStore", "OnlyContainersWithItem", true,
                "Only store into chests that already contain the item (turn off to store into any chest with room)");
            AutoStoreMessage = Config.Bind("AutoStore", "ShowMessage", true, "Shows a message when an item is stored automatically");
            AutoStoreKey = Config.Bind("AutoStore", "StoreItemKey", KeyCode.Mouse2,
                "Press this key (middle mouse button by default) while hovering an item in your inventory to send that item to a nearby chest (None = disabled)");
            ExtraInventoryRows = Config.Bind("Inventory", "ExtraInventoryRows", 0,
                new ConfigDescription("Extra rows added to the player inventory (0 = vanilla). Items in the extra rows move to free slots if you lower this value",
                new AcceptableValueRange<int>(0, 6)));
            ServerMapEnabled = new SyncedEntry<bool>(Config, "ServerMap", "ServerMapEnabled", true,
                "Shares the explored map between all players: the server stores it per world and sends it to everyone (pins are not shared)");
            EquipmentPanel = Config.Bind("Equipment", "EquipmentPanel", true,
                "Shows the equipment panel next to the inventory: the game's equipment slots (helmet, chest, legs, shoulders, utility, amulet/trinket) plus extra slots (ring, lucky bone, wisp light)");
            AutoRepairEnabled = new SyncedEntry<bool>(Config, "Equipment", "AutoRepairAtStations", false,
                "When you use a crafting station, every item it can repair is repaired automatically (no need to press the repair button)");
            EquipRuleRing = Config.Bind("Equipment", "RingSlotItems", "ring|band",
                "Regular expression: items (by prefab or displayed name) that fit the Ring slot");
            EquipRuleLucky = Config.Bind("Equipment", "LuckyBoneSlotItems", "bone|lucky|trinket",
                "Regular expression: items that fit the Lucky bone slot");
            EquipRuleWisp = Config.Bind("Equipment", "WispLightSlotItems", "wisp",
                "Regular expression: items that fit the Wisp light slot (they are not accepted by the Utility slot)");
            DeathKeepItems = new SyncedEntry<bool>(Config, "Death", "KeepItemsOnDeath", true,
                "On death no tombstone is created and nothing is dropped: the inventory and the equipped items stay with you");
            DeathNoTombstone = new SyncedEntry<bool>(Config, "Death", "NoTombstone", false,
                "Never create a tombstone, even when KeepItemsOnDeath is off. With both settings like that, the items are destroyed on death");
            DeathKeepFood = new SyncedEntry<bool>(Config, "Death", "KeepFoodOnDeath", true,
                "Food and its bonuses are not lost on death");
            DeathKeepEffects = new SyncedEntry<bool>(Config, "Death", "KeepStatusEffectsOnDeath", true,
                "Potion and other status effects are not removed on death");
            DeathKeepSkills = new SyncedEntry<bool>(Config, "Death", "KeepSkillsOnDeath", true,
                "Skills do not lose levels on death (your character level is never lost on death)");
            RecycleEnabled = new SyncedEntry<bool>(Config, "Recycle", "RecycleEnabled", true,
                "Hold an item with the mouse in the inventory and press the recycle key to destroy it and get part of its crafting materials back");
            RecyclePercent = new SyncedEntry<float>(Config, "Recycle", "RecyclePercent", 50f,
                "Percentage of the crafting materials returned when recycling (0 = nothing, 100 = everything)",
                new AcceptableValueRange<float>(0f, 100f));
            RecycleKey = Config.Bind("Recycle", "RecycleKey", KeyCode.Delete,
                "Key that recycles the item you are holding with the mouse");
            RecycleScaleDurability = Config.Bind("Recycle", "ScaleByDurability", false,
                "Worn items return proportionally fewer materials");
            RecycleIgnore = Config.Bind("Recycle", "IgnoredMaterials", "Upgrader",
                "Regular expression (case-insensitive, on the item prefab name): recipe materials that are never returned, for example special tokens other mods add to recipes");
            RecycleNoRecipe = Config.Bind("Recycle", "DeleteItemsWithoutRecipe", true,
                "Items with no crafting recipe (resources, food...) are simply deleted; turn off to refuse deleting them");
            QuickRespawn = Config.Bind("QuickDeath", "QuickRespawn", true, "Respawn faster after dying");
            RespawnDelay = Config.Bind("QuickDeath", "RespawnDelay", 3f,
                new ConfigDescription("Seconds to wait before respawning after death (the game waits 10)",
                new AcceptableValueRange<float>(0f, 10f)));
            QuickTeleport = Config.Bind("QuickTeleport", "QuickTeleport", true, "Teleport faster through portals and dungeon entrances");
            TeleportSpeed = Config.Bind("QuickTeleport", "TeleportSpeed", 3f,
                new ConfigDescription("How many times faster the teleport wait runs (1 = vanilla)",
                new AcceptableValueRange<float>(1f, 10f)));
            OptionalQuests = Config.Bind("Quests", "OptionalQuests", true,
                "Every in-game day a new optional quest is offered (catalog in BepInEx/config/ValheimReforged/OptionalQuests.yml)");
            OptionalDays = Config.Bind("Quests", "OptionalDays", 15, new ConfigDescription("In-game days you have to finish an optional quest after accepting it", new AcceptableValueRange<int>(1, 100)));
            OptionalOfferDays = Config.Bind("Quests", "OptionalOfferDays", 3, new ConfigDescription("In-game days an offered quest waits to be accepted", new AcceptableValueRange<int>(1, 30)));
            OptionalMaxActive = Config.Bind("Quests", "OptionalMaxActive", 5, new ConfigDescription("How many optional quests you can have accepted at the same time", new AcceptableValueRange<int>(1, 20)));
            OptionalMaxOffers = Config.Bind("Quests", "OptionalMaxOffers", 5, new ConfigDescription("How many offered quests are kept waiting (the oldest is dropped)", new AcceptableValueRange<int>(1, 20)));
            OptionalXpEasy = Config.Bind("Quests", "XpEasy", 15f, "XP of an easy optional quest, in percent of the XP needed for your next level");
            OptionalXpMedium = Config.Bind("Quests", "XpMedium", 35f, "XP of a medium optional quest, in percent of the XP needed for your next level");
            OptionalXpHard = Config.Bind("Quests", "XpHard", 70f, "XP of a hard optional quest, in percent of the XP needed for your next level");
            OptionalXpEpic = Config.Bind("Quests", "XpEpic", 140f, "XP of an epic optional quest, in percent of the XP needed for your next level");
            RemoveFog = Config.Bind("Visual", "RemoveFog", false, "Removes the fog of the weather (visual only, on your game)");
            RemoveMistlandsMist = Config.Bind("Visual", "RemoveMistlandsMist", false, "Removes the thick mist particles of the Mistlands and local mist emitters (visual only, on your game)");
            PortalMapEnabled = new SyncedEntry<bool>(Config, "ServerMap", "PortalMapIcons", true,
                "Every portal gets a red icon on the map of all players; clicking the icon teleports you to it (needs the server map)");
            EnemyBarDetails = Config.Bind("Interface", "EnemyBarDetails", true, "Monster health bars show the current and maximum health and are a bit larger");
            EnemyBarScale = Config.Bind("Interface", "EnemyBarScale", 1.3f,
                new ConfigDescription("Size of the monster health bars (1 = vanilla)", new AcceptableValueRange<float>(0.5f, 3f)));
            CompanionsEnabled = Config.Bind("Companions", "CompanionsEnabled", true,
                "Adds the Companions tab: hire helpers (a Lumberjack that chops trees and brings the wood to your base). Must match on the server and every client");
            CompanionDebug = Config.Bind("Companions", "DebugLog", false,
                "Writes detailed companion activity (movement, chopping, deliveries) to the log");
            CompanionLeash = Config.Bind("Companions", "WarriorLeash", 10f,
                new ConfigDescription("Warriors never go farther than this many meters from you; beyond it they drop their target and come back",
                new AcceptableValueRange<float>(3f, 50f)));
            CompanionMail = Config.Bind("Companions", "MailWood", true,
                "The Lumberjack mails the wood to the player who hired him instead of walking back to the base (needs the mail; falls back to the base chest)");
            CompanionMailAt = Config.Bind("Companions", "MailAt", 10,
                new ConfigDescription("Wood the Lumberjack collects before mailing it", new AcceptableValueRange<int>(1, 500)));
            CompanionWorkerLeash = Config.Bind("Companions", "WorkerLeash", 40f,
                new ConfigDescription("Lumberjacks and miners never work farther than this many meters from you; beyond it they come back",
                new AcceptableValueRange<float>(10f, 150f)));
            BlueprintMaxRadius = Config.Bind("Blueprints", "MaxRadius", 30f,
                new ConfigDescription("Largest copy radius of the Blueprint Hammer, in meters", new AcceptableValueRange<float>(5f, 80f)));
            ShopPriceMultiplier = Config.Bind("Shop", "PriceMultiplier", 1f, new ConfigDescription("Multiplier for every price in the shop", new AcceptableValueRange<float>(0.05f, 20f)));
            ShopRestockMinutes = Config.Bind("Shop", "RestockMinutes", 15f, new ConfigDescription("Real-time minutes between shop restocks", new AcceptableValueRange<float>(1f, 600f)));
            ShopSize = Config.Bind("Shop", "Items", 12, new ConfigDescription("How many items the shop offers at a time", new AcceptableValueRange<int>(1, 60)));
            CompanionMax = Config.Bind("Companions", "MaxCompanions", 3,
                new ConfigDescription("How many companions you can have", new AcceptableValueRange<int>(1, 20)));
            CompanionRadius = Config.Bind("Companions", "WorkRadius", 40f,
                new ConfigDescription("Radius in meters around the base in which the Lumberjack looks for trees", new AcceptableValueRange<float>(5f, 150f)));
            CompanionCapacity = Config.Bind("Companions", "CarryCapacity", 60f,
                new ConfigDescription("Wood the Lumberjack carries before going to deliver", new AcceptableValueRange<float>(5f, 500f)));
            CompanionChopInterval = Config.Bind("Companions", "ChopInterval", 1.6f,
                new ConfigDescription("Seconds between axe swings", new AcceptableValueRange<float>(0.5f, 10f)));
            CompanionDamage = Config.Bind("Companions", "ChopDamage", 40f,
                new ConfigDescription("Chop damage applied at the companion's attack animation impact, within reach and with a clear line to the tree",
                new AcceptableValueRange<float>(1f, 500f)));
            QuestsEnabled = Config.Bind("Quests", "QuestsEnabled", true, "Enables the quest campaign (catalog in BepInEx/config/ValheimReforged/Quests.yml)");
            MillEnabled = Config.Bind("Mill", "MillEnabled", true,
                "Adds the Mill to the hammer (needs a workbench nearby): a green chest that harvests mature crops around it and can replant from its own seeds. Must be enabled on the server and on every client");
            // With AcceptableValueList, BepInEx accepts only the listed strings, Windmill or
            // Chest.
            MillModel = Config.Bind("Mill", "Model", "Windmill",
                new ConfigDescription("Visual of the Mill: the game's Windmill (spinning blades) or a green Chest",
                new AcceptableValueList<string>("Windmill", "Chest")));
            MillScale = Config.Bind("Mill", "WindmillScale", 0.5f,
                new ConfigDescription("Size of the Windmill model (1 = original size). Needs a restart", new AcceptableValueRange<float>(0.2f, 2f)));
            MillWoodCost = Config.Bind("Mill", "WoodCost", 5, new ConfigDescription("Wood needed to build a Mill", new AcceptableValueRange<int>(1, 100)));
            MillRange = Config.Bind("Mill", "Range", 10f, new ConfigDescription("Radius in meters in which the Mill harvests and replants", new AcceptableValueRange<float>(2f, 40f)));
            MillInterval = Config.Bind("Mill", "Interval", 5f, new ConfigDescription("Seconds between harvest rounds", new AcceptableValueRange<float>(1f, 60f)));
            PlantGridEnabled = Config.Bind("Planting", "PlantGridEnabled", true,
                "Planting with the cultivator shows a grid and plants a whole grid at once, keeping the plant's minimum spacing");
            // Only 1, 4 or 16 are accepted, which are the same three sizes that the PlantGridKey
            // cycles through according to its description.
            PlantGridSize = Config.Bind("Planting", "PlantGridSize", 4,
                new ConfigDescription("Grid size (cells per side): 1 = single plant, 4 = 4x4, 16 = 16x16",
                new AcceptableValueList<int>(1, 4, 16)));
            PlantGridSpacing = Config.Bind("Planting", "PlantGridSpacing", 0f,
                new ConfigDescription("Distance between plants in meters (0 = automatic, from each plant's grow radius)",
                new AcceptableValueRange<float>(0f, 5f)));
            PlantGridKey = Config.Bind("Keys", "PlantGridKey", KeyCode.F8,
                "While holding the cultivator with a plant selected, cycles the grid size (1x1, 4x4, 16x16)");
            ClockHud = Config.Bind("Interface", "ClockHud", true, "Shows the in-game time and day on screen");
            Clock24h = Config.Bind("Interface", "Clock24h", true, "Clock in 24-hour format (off = AM/PM)");
            ClockHudX = Config.Bind("Interface", "ClockHudX", -1f,
                "Clock position: pixels (at 1080p) from the left edge (-1 = right side of the screen). Drag it to change");
            ClockHudY = Config.Bind("Interface", "ClockHudY", 250f,
                "Clock position: pixels (at 1080p) from the top edge. Drag it to change");
            QuestTracker = Config.Bind("Interface", "QuestTracker", true, "Shows the current quest and its progress below the minimap");
            QuestTrackerX = Config.Bind("Interface", "QuestTrackerX", -1f,
                "Quest tracker position: pixels (at 1080p) from the left edge (-1 = right side of the screen). Drag it to change");
            OptTrackerX = Config.Bind("Interface", "OptionalTrackerX", -1f,
                "Optional quests tracker position: pixels (at 1080p) from the left edge (-1 = right side of the screen). Drag it to change");
            OptTrackerY = Config.Bind("Interface", "OptionalTrackerY", 430f,
                "Optional quests tracker position: pixels (at 1080p) from the top edge. Drag it to change");
            QuestTrackerY = Config.Bind("Interface", "QuestTrackerY", 290f,
                "Quest tracker position: pixels (at 1080p) from the top edge. Drag it to change");
            MailEnabled = new SyncedEntry<bool>(Config, "Mail", "MailEnabled", true,
                "Enables the mail system between party members (the mailbox is stored on the server)");
            MailMaxPerPlayer = new SyncedEntry<int>(Config, "Mail", "MailMaxPerPlayer", 50,
                "Maximum number of unread messages waiting for one character");
            MailMaxItems = new SyncedEntry<int>(Config, "Mail", "MailMaxItems", 5,
                "Maximum number of item stacks attached to one message");
            // Both initialisers run after every setting above is bound, and before the migration
            // and the patching.
            NodeConfig.Init();
            Quests.Init();
            // Runs after every Bind in Awake, so Config.Keys already holds every current
            // definition that a leftover entry can be matched against.
            MigrateOldSections();
            // Patches are applied last, after every static setting field above has been assigned.
            new Harmony("com.peltalia.valheimreforged").PatchAll();
        }

        /// <summary>
        /// Returns flat bonuses that grow linearly with level and are zero at level 1. For example,
        /// a Warrior at level 10 gets n = 9, so hp = 36, stamina = 9 and eitr = 0. A Mage at level
        /// 10 gets hp = 9 and eitr = 27. Any class without a case, such as None, gets all three
        /// values as 0.
        /// </summary>
        public static void LevelBonus(RpgClass c, int level, out float hp, out float stamina, out float eitr)
        {
            // Level is not clamped here. A level of 1 or above gives non-negative bonuses, while a
            // level of 0 would give n = -1 and negative values.
            int n = level - 1;
            // All three out values are zeroed first, so each class case only sets the stats it
            // raises. For example, a Rogue never gets eitr.
            hp = stamina = eitr = 0f;
            switch (c)
            {
                case RpgClass.Warrior: hp = n * 4f; stamina = n * 1.0f; break;
                case RpgClass.Archer: hp = n * 2f; stamina = n * 1.5f; break;
                case RpgClass.Mage: hp = n * 1f; eitr = n * 3f; break;
                case RpgClass.Rogue: hp = n * 2f; stamina = n * 2f; break;
            }
        }
        /// <summary>
        /// Remembers each subsystem name joined with an exception type name, so every distinct
        /// failure is logged only once. A subsystem that keeps throwing every frame would otherwise
        /// flood the log.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> guardLogged = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Runs one subsystem step and swallows any exception. The first NullReferenceException
        /// from "Party" is logged with its stack trace, and later ones stay silent. A different
        /// exception type from the same subsystem, or the same type from another subsystem, is
        /// still logged once.
        /// </summary>
        static void Guard(string name, Action action)
        {
            try { action(); }
            catch (Exception e) { if (guardLogged.Add(name + e.GetType().Name)) Log.LogError($"{name} failed: {e}"); }
        }
        /// <summary>
        /// Moves values left in the config file under section names that are no longer bound into
        /// the setting that now uses the same key. The values are copied as raw strings and the old
        /// entries are dropped. A failure only produces a warning, and Awake continues with
        /// patching.
        /// </summary>
        void MigrateOldSections()
        {
            try
            {
                // Counts the moved entries. The file is saved and a message is logged only when
                // this ends above zero.
                int moved = 0;
                // OrphanedEntries holds the entries read from the file that no current binding
                // claims. It is not public, so Harmony's Traverse reads it as a property first and
                // then as a field. If neither exists, the migration ends without changes.
                var refl = HarmonyLib.Traverse.Create(Config);
                var orphans = refl.Property("OrphanedEntries").GetValue<System.Collections.Generic.Dictionary<ConfigDefinition, string>>() ?? refl.Field("OrphanedEntries").GetValue<System.Collections.Generic.Dictionary<ConfigDefinition, string>>();
                if (orphans == null) return;
                // Iterates over a copy, because entries are removed from the dictionary inside the
                // loop, and removing from a Dictionary while enumerating it directly throws.
                foreach (var pair in orphans.ToList())
                {
                    ConfigEntryBase target = null;
                    // The old key name StoreInventoryKey maps explicitly to AutoStoreKey, whose
                    // current key is StoreItemKey. The name lookup below could not find it because
                    // the key names differ.
                    if (pair.Key.Key == "StoreInventoryKey") target = AutoStoreKey;
                    // A key name bound in several sections can't tell which one it belongs to, so
                    // it is left as it was.
                    var same = Config.Keys.Where(d => d.Key == pair.Key.Key && d.Section != pair.Key.Section).ToList();
                    // Example: an orphan ("OldSection", "SmelterAuto") has one current match,
                    // Smelting/SmelterAuto, and moves there. An orphan named ChestRange has three
                    // matches (Smelting, Cooking, Chests), so it stays. Definitions in the
                    // orphan's own section are excluded from the match.
                    if (target == null && same.Count == 1) target = Config[same[0]];
                    // SetSerializedValue parses the stored text into the target's type. The orphan
                    // is removed so that the following Save no longer writes it under its old
                    // section.
                    if (target != null) { target.SetSerializedValue(pair.Value); orphans.Remove(pair.Key); moved++; }
                }
                if (moved > 0) { Config.Save(); Log.LogInfo($"Configuration: {moved} settings moved to the new section names."); }
            }
            catch (Exception e) { Log.LogWarning("Config migration: " + e.Message); }
        }

        void Update()
        {
            // Every subsystem tick runs on every frame in this fixed order, each inside its own
            // Guard, before any local-player handling. So they also run when no player exists, for
            // example on a dedicated server.
            Guard("NodeConfig", NodeConfig.Tick);
            Guard("Party", Party.Tick);
            Guard("PartyUpdate", Party.Update);
            Guard("Mail", Mail.Tick);
            Guard("Quests", Quests.Tick);
            Guard("ItemTweaks", ItemTweaks.Tick);
            Guard("AutoStore", AutoStore.Tick);
            Guard("Recycle", Recycle.Tick);
            Guard("EquipSlots", EquipSlots.Tick);
            Guard("AutoRepair", AutoRepair.Tick);
            Guard("PlantGrid", PlantGrid.Tick);
            Guard("GatherPublish", GatherPublish.Tick);
            Guard("Blueprints", Blueprints.Tick);
            Guard("Companions", Companions.Tick);
            Guard("NoFogDiag", NoFogDiag.Tick);
            Guard("DungeonReset", DungeonReset.Tick);
            Guard("MillOffline", MillOffline.Tick);
            Guard("MapShare", MapShare.Tick);
            Guard("ExtraRows", ExtraRows.Tick);

            // Without a local player, the data is dropped and the rest of the frame is skipped.
            // That includes regeneration, the panel key and abilities.
            Player p = Player.m_localPlayer;
            if (p == null) { Data = null; return; }
            // Data is loaded only once per local player, on the first frame it exists, and is then
            // reused until the player goes away.
            if (Data == null) Data = RpgData.Load(p);
            regenTimer += Time.deltaTime;
            // Regeneration applies the per-tick amounts from Stats about once a second, and only
            // for a character with a class.
            if (regenTimer >= 1f && Data.Class != RpgClass.None)
            {
                // Setting the timer to 0 instead of subtracting 1 drops the leftover time. A tick
                // at 1.03 s starts the next second from 0, so real ticks come slightly more than a
                // second apart.
                regenTimer = 0f;
                float hp = Stats.Get(Eff.HealthRegen), st = Stats.Get(Eff.StaminaRegen), ei = Stats.Get(Eff.EitrRegen);
                // Health is healed only while below maximum. Stamina and eitr are added whenever
                // their regeneration is positive, with no check against their maximum here.
                if (hp > 0f && p.GetHealth() < p.GetMaxHealth()) p.Heal(hp, false);

                if (st > 0f) p.AddStamina(st);
                if (ei > 0f) p.AddEitr(ei);
            }
            // Escape first closes an open modal when Ui.CloseModal reports one. Only when no modal
            // is closed does it close the whole panel.
            if (Ui.Open && Input.GetKeyDown(KeyCode.Escape))
            {
                if (!Ui.CloseModal()) Ui.Open = false;
            }
            else if (Input.GetKeyDown(MenuKey.Value) && !Ui.BlockedByOtherUi() && !Ui.Typing) Ui.Open = !Ui.Open;

            // Abilities are not cast while the panel or another UI is open, or before a class is
            // chosen, so key presses meant for those screens do not trigger them.
            if (Ui.Open || Ui.BlockedByOtherUi() || Data.Class == RpgClass.None) return;
            // GetKeyDown fires only on the frame the key goes down, so holding a key casts its
            // slot once per press.
            for (int i = 0; i < 2; i++)
                if (Input.GetKeyDown(AbilityKeys[i].Value)) Abilities.Cast(p, Data, i);
        }

        void FixedUpdate()
        {
            // Dash movement is advanced on the physics step instead of per frame. Unlike the ticks
            // in Update, this call is not wrapped in Guard.
            if (Player.m_localPlayer != null) Dash.Step(Player.m_localPlayer);
        }

        void OnGUI()
        {
            // OnGUI can run several times per frame, once per GUI event, and Ui.Draw is called on
            // each of them.
            Ui.Draw();
        }
    }
}
