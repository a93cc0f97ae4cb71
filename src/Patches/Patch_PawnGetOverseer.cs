/*
 * When Pawn.GetOverseer finds no overseer for a golem, substitutes the golem's bonded controller,
 * so every caller of GetOverseer sees that controller.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace WVCGolemLocksCompat.Patches
{
    /// <summary>
    /// FALLBACK PATCH — Pawn.GetOverseer() postfix.
    ///
    /// For a golem, GetOverseer() returns null in most cases because WVC golems
    /// are not added to the Mechanitor tracker.
    ///
    /// This patch intercepts only when the original returns null AND the pawn
    /// is a WVC golem, so it has zero impact on normal vanilla flow.
    /// </summary>
    [HarmonyPatch(typeof(Pawn), nameof(Pawn.GetOverseer))]
    public static class Patch_PawnGetOverseer
    {
        public static void Postfix(Pawn __instance, ref Pawn __result)
        {
            // Only intervene when vanilla found no overseer.
            if (__result != null) return;

            if (!GolemHelper.IsWVCGolem(__instance)) return;

            // When the controller cannot be read, this assigns null again, which leaves the result
            // unchanged.
            __result = GolemHelper.GetGolemController(__instance);
        }
    }
}
