/*
 * Postfixes the lock add-on's HandleMechanoid, which TargetMethod finds by name. When the original
 * denies a golem, the postfix reads the door's lock state by reflection. If mech passage is
 * limited to mechanitors' mechs, it grants passage when the colonist side allows any colonist, or
 * when the golem's controller is among the colonist side's allowed pawns. The property handles are
 * resolved once, from the runtime type of the first state object seen, and reused on every later
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace WVCGolemLocksCompat.Patches
{
    /// <summary>
    /// PRIMARY PATCH — door-pass-through gate for WVC golems.
    ///
    /// Locks.LockUtility.HandleMechanoid decides whether a mech pawn may pass
    /// a restricted door.
    ///
    /// For a golem, `pawn.OverseersPawn` is null (WVC golems are not in the vanilla
    /// Mechanitor tracker) and `GetOverseer()` may return null or an unexpected value.
    /// We postfix the method and re-run the equivalent overseer lookup using
    /// GolemHelper.GetGolemController() so that a golem is treated the same as its
    /// linked Mechanitor.
    /// </summary>
    [HarmonyPatch]
    public static class Patch_HandleMechanoid
    {
        // Named fields cached on first use via reflection.
        // We look LockState's property names up by string rather than compiling against them.
        private static bool _reflected = false;
        /// <summary>
        /// Filled by EnsureReflected. These stay null when their lookup fails, and the
        /// null-conditional reads below then return early.
        /// </summary>
        private static PropertyInfo _mechDoorProp;
        private static PropertyInfo _colonistDoorProp;
        private static PropertyInfo _onlyMechanitorsProp;
        private static PropertyInfo _colonistAnyProp;
        private static PropertyInfo _allowedPawnsProp;

        static MethodBase TargetMethod()
        {
            Type lockUtilType = AccessTools.TypeByName("Locks.LockUtility");
            if (lockUtilType == null)
            {
                Log.Warning("[CP Locks+WVC Golems] HandleMechanoid patch: LockUtility not found.");
                return null;
            }
            var method = AccessTools.Method(lockUtilType, "HandleMechanoid");
            if (method == null)
                Log.Warning("[CP Locks+WVC Golems] HandleMechanoid patch: method not found.");
            else
                Log.Message("[CP Locks+WVC Golems] HandleMechanoid patch targeting: Locks.LockUtility.HandleMechanoid");
            return method;
        }

        /// <summary>
        /// Harmony binds pawn and respectedState by parameter name, so these names must match the
        /// target method's parameters.
        /// </summary>
        static void Postfix(ref bool __result, Pawn pawn, object respectedState)
        {
            // The postfix only turns a denial into an allow; it never revokes passage.
            if (__result) return; // already allowed, nothing to do

            if (!GolemHelper.IsWVCGolem(pawn)) return;

            EnsureReflected(respectedState);
            // _onlyMechanitorsProp is null when MechanoidDoor or its property could not be found, so
            // none of the checks below can run.
            if (_onlyMechanitorsProp == null) return; // reflection failed

            object mechDoor = _mechDoorProp?.GetValue(respectedState);
            if (mechDoor == null) return;

            // The value is unboxed to bool, and a null value counts as false.
            bool onlyMechs = (bool)(_onlyMechanitorsProp.GetValue(mechDoor) ?? false);
            if (!onlyMechs) return; // any mech is fine, vanilla already handles it

            object colonistDoor = _colonistDoorProp?.GetValue(respectedState);
            if (colonistDoor == null) return;

            // When the colonist side allows any colonist, the golem passes without any controller
            // lookup.
            bool colonistAny = (bool)(_colonistAnyProp?.GetValue(colonistDoor) ?? false);
            if (colonistAny)
            {
                __result = true;
                return;
            }

            // Replicate the overseer-lookup, substituting our golem helper.
            Pawn controller = GolemHelper.GetGolemController(pawn);
            if (controller == null) return;

            // The controller is compared with the default equality comparer. If AllowedPawns is
            // missing, is not an IEnumerable<Pawn>, or lacks the controller, the denial stands.
            var allowed = _allowedPawnsProp?.GetValue(colonistDoor) as IEnumerable<Pawn>;
            if (allowed != null && allowed.Contains(controller))
                __result = true;
        }

        private static void EnsureReflected(object respectedState)
        {
            if (_reflected) return;
            // The flag is set before the null check, so a first call with a null state leaves
            // every handle null for good. The type of the first state object is also assumed for
            // all later ones.
            _reflected = true;

            if (respectedState == null) return;

            try
            {
                Type stateType = respectedState.GetType();

                _mechDoorProp     = stateType.GetProperty("MechanoidDoor",  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _colonistDoorProp = stateType.GetProperty("ColonistDoor",   BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // The nested lookups use the declared types of the two door properties, not the
                // runtime types of their values.
                Type mechDoorType = _mechDoorProp?.PropertyType;
                if (mechDoorType != null)
                {
                    _onlyMechanitorsProp = mechDoorType.GetProperty("OnlyMechanitorsMechs",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                Type colDoorType = _colonistDoorProp?.PropertyType;
                if (colDoorType != null)
                {
                    _colonistAnyProp  = colDoorType.GetProperty("Any",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _allowedPawnsProp = colDoorType.GetProperty("AllowedPawns",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                Log.Message($"[CP Locks+WVC Golems] LockState reflection OK. " +
                            $"MechanoidDoor={_mechDoorProp?.Name}, ColonistDoor={_colonistDoorProp?.Name}, " +
                            $"OnlyMechanitors={_onlyMechanitorsProp?.Name}, ColonistAny={_colonistAnyProp?.Name}, " +
                            $"AllowedPawns={_allowedPawnsProp?.Name}");
            }
            catch (Exception ex)
            {
                Log.Error($"[CP Locks+WVC Golems] LockState reflection failed: {ex.Message}");
            }
        }
    }
}
