/*
 * Picks as its patch target the first method found while searching three candidate lock add-on
 * types for five method names. The postfix then appends the pawn kinds of golems currently spawned
 * on any map to that method's result. A List result is extended in place; any other enumerable of
 * kinds is replaced with a new list holding the union. The search runs once and its result,
 * including null, is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace WVCGolemLocksCompat.Patches
{
    /// <summary>
    /// SECONDARY PATCH — UI kind enumeration.
    ///
    /// Even though CompatMain injects golem kinds into LockUtility.MechKinds at
    /// startup, Locks' lock-tab and dialog code may apply its own filtering logic
    /// before presenting options.  If that happens, the golem kind would silently
    /// disappear from the UI even though the mech-kind list is populated.
    ///
    /// This patch targets whatever method produces the mech-kind list used by the
    /// dialog, and appends the kinds of all golems currently spawned on any map.
    ///
    /// TargetMethod() searches the likely candidates at startup and logs a warning
    /// if it cannot locate the right one — easy to diagnose from the game log.
    /// </summary>
    [HarmonyPatch]
    public static class Patch_LocksDrawMechs
    {
        private static MethodBase _target;
        /// <summary>
        /// Makes repeated TargetMethod calls return the cached result without searching again.
        /// </summary>
        private static bool _targetSearched = false;

        static MethodBase TargetMethod()
        {
            if (_targetSearched) return _target;
            _targetSearched = true;

            // Candidates ordered from most-specific to broadest.
            string[] typeNames = new[]
            {
                "Locks.CompLock",
                "Locks.ITab_Lock",
                "Locks.Dialog_Lock",
            };

            string[] methodNames = new[]
            {
                "GetMechKinds",
                "DrawMechs",
                "GetAvailableMechs",
                "GetMechLabel",
                "MechKinds",
            };

            // Types form the outer loop, so any matching name in an earlier type wins. For
            // example, if CompLock has DrawMechs and ITab_Lock has GetMechKinds,
            // CompLock.DrawMechs is chosen.
            foreach (string typeName in typeNames)
            {
                Type t = AccessTools.TypeByName(typeName);
                if (t == null) continue;

                foreach (string mName in methodNames)
                {
                    var m = AccessTools.Method(t, mName);
                    if (m != null)
                    {
                        _target = m;
                        Log.Message($"[CP Locks+WVC Golems] UI patch targeting: {typeName}.{mName}");
                        return _target;
                    }
                }
            }

            Log.Warning("[CP Locks+WVC Golems] Could not locate Locks' mech-kind enumeration method. " +
                        "Golems will still pass through doors correctly but may not appear in the UI picker.");
            return null;
        }

        // Postfix signature: any context object + the result collection.
        // We use object for the result and handle both List<PawnKindDef> and
        // IEnumerable<PawnKindDef> via a cast, skipping the patch if neither works.
        public static void Postfix(ref object __result)
        {
            // A null result passes through unchanged.
            if (__result == null) return;

            // Build the set of golem kinds currently present on the map.
            var golemKinds = GetAllGolemKindsOnMap();
            // Only spawned golems count. If none are on any map, the result is left as it is.
            if (!golemKinds.Any()) return;

            // A List is checked first so it can be modified in place. Any other
            // IEnumerable<PawnKindDef> is replaced by a union list without duplicates, and other
            // result types are left alone.
            if (__result is List<PawnKindDef> list)
            {
                foreach (var k in golemKinds)
                {
                    // The Contains check avoids adding a second entry for kinds the startup
                    // injection already put in.
                    if (!list.Contains(k))
                        list.Add(k);
                }
            }
            else if (__result is IEnumerable<PawnKindDef> seq)
            {
                // Can't add to a non-List IEnumerable, so materialise and replace.
                __result = seq.Union(golemKinds).ToList();
            }
        }

        private static IEnumerable<PawnKindDef> GetAllGolemKindsOnMap()
        {
            var result = new HashSet<PawnKindDef>();
            // Scans every loaded map. The HashSet collapses kinds shared by several golems or maps
            // into one entry.
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.AllPawnsSpawned)
                {
                    if (GolemHelper.IsWVCGolem(pawn) && pawn.kindDef != null)
                        result.Add(pawn.kindDef);
                }
            }
            return result;
        }
    }
}
