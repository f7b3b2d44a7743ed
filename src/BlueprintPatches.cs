using HarmonyLib;
using UnityEngine;

namespace ValheimReforged;

// The blueprint hammer is an ordinary item - it has to be on the ObjectDB and the
// ZNetScene (registered via Blueprints.RegisterItem).

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class BlueprintObjectDb
{
    private static void Postfix() => Blueprints.RegisterItem();
}

/// <summary>
/// RegisterItem checks before each addition, so running it from every one of these hooks adds
/// nothing twice.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class BlueprintObjectDbCopy
{
    private static void Postfix() => Blueprints.RegisterItem();
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class BlueprintZNetScene
{
    private static void Postfix() => Blueprints.RegisterItem();
}

// --- keep the blueprint hammer from attacking while it is equipped ---

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class BlueprintNoAttack
{
    /// <summary>
    /// Only the local player is stopped. Returning false skips StartAttack, and __result false
    /// reports that no attack began.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || !Blueprints.Equipped) return true;
        __result = false;
        return false;
    }
}
