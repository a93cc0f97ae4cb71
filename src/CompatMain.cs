/*
 * At startup, checks that both the lock add-on and the golem add-on are active. If either is
 * missing it logs a warning and stops, leaving the game unpatched. Otherwise it appends every
 * golem pawn kind to the lock add-on's mech-kind list, which it reaches by reflection, and then
 * applies all Harmony patch classes in this assembly. GolemHelper and the patch classes do the
 * per-pawn work; this class decides only whether they get installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace WVCGolemLocksCompat
{
    /// <summary>
    /// Entry point and one‑time setup for the CP's Locks + WVC Golems compat mod.
    ///
    /// Responsibilities:
    ///   1. Guard against this mod running without both required dependencies.
    ///   2. Inject all WVC golem PawnKindDefs into Locks' MechKinds list so
    ///      the Lock tab UI includes them in door/lock configuration dialogs.
    ///   3. Patch Locks' door-pathfinding and auto-lock methods to treat golems
    ///      as the same "kind" as their linked Mechanitor controller.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class CompatMain
    {
        /// <summary>
        /// Created before the mod check, so the instance exists even when setup is skipped and
        /// nothing is patched.
        /// </summary>
        public static readonly Harmony Harmony;

        static CompatMain()
        {
            Harmony = new Harmony("compat.locks.wvc_golems");

            // Guard: only fire if both required mods are loaded.
            bool locksActive = ModLister.GetActiveModWithIdentifier("avius.locks") != null;
            bool wvcActive   = ModLister.GetActiveModWithIdentifier("wvc.sergkart.races.biotech") != null;

            // Returning here leaves both the mech-kind list and all patches untouched, so the
            // patch classes never run.
            if (!locksActive || !wvcActive)
            {
                Log.Warning("[CP Locks+WVC Golems] A required mod is not active — skipping.");
                return;
            }

            // Inject golem kinds into the MechKinds list eagerly at startup.
            int injected = InjectGolemKindsIntoMechKinds();
            Log.Message($"[CP Locks+WVC Golems] Injected {injected} WVC golem kind(s) into Locks' mech list.");

            // Apply Harmony patches.
            Harmony.PatchAll(Assembly.GetExecutingAssembly());
            Log.Message("[CP Locks+WVC Golems] Harmony patches applied.");
        }

        /// <summary>
        /// Reflects into Locks.LockUtility.MechKinds (a static property returning a
        /// List&lt;PawnKindDef&gt;) and appends any WVC golem kinds not already present.
        /// </summary>
        private static int InjectGolemKindsIntoMechKinds()
        {
            Type lockUtilType = AccessTools.TypeByName("Locks.LockUtility");
            if (lockUtilType == null)
            {
                Log.Error("[CP Locks+WVC Golems] Locks.LockUtility not found.");
                return 0;
            }

            PropertyInfo mechKindsProp = AccessTools.Property(lockUtilType, "MechKinds");
            if (mechKindsProp == null)
            {
                Log.Error("[CP Locks+WVC Golems] LockUtility.MechKinds property not found.");
                return 0;
            }

            // The additions go into whatever object the property returns. If the property yields
            // anything other than a List<PawnKindDef>, the as-cast gives null and the error below
            // is logged.
            var mechKinds = mechKindsProp.GetValue(null) as List<PawnKindDef>;
            if (mechKinds == null)
            {
                Log.Error("[CP Locks+WVC Golems] LockUtility.MechKinds returned null.");
                return 0;
            }

            // Keeps kinds whose race carries the golem comp properties, sorted by defName so the
            // append order does not depend on def load order.
            var golemKinds = DefDatabase<PawnKindDef>.AllDefs
                .Where(k => k.race != null && GolemHelper.RaceIsWVCGolem(k.race))
                .OrderBy(k => k.defName);

            int added = 0;
            foreach (var golemKind in golemKinds)
            {
                // The Contains check skips kinds already in the list, so the returned count covers
                // only newly added entries.
                if (!mechKinds.Contains(golemKind))
                {
                    mechKinds.Add(golemKind);
                    added++;
                }
            }

            return added;
        }
    }
}
