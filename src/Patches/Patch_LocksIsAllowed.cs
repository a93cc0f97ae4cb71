/*
 * Postfixes the first of three lock-comp methods, each taking a single Pawn, that exists. When
 * that method denies a golem, the postfix calls the same method again with the golem's controller,
 * and allows the golem if the controller is allowed. The method found is cached in _target, where
 * the postfix reuses it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace WVCGolemLocksCompat.Patches
{
    /// <summary>
    /// SECONDARY PATCH — CompLock.IsAllowed / PawnCanOpen postfix.
    ///
    /// Locks' CompLock exposes a pawn-level allow-check.  We use a TargetMethod()
    /// search at startup and only resolve the method reference once.
    ///
    /// If the method is found, we postfix it.  If the result is already true we
    /// leave it alone; otherwise we check the golem's bonded controller.
    /// </summary>
    [HarmonyPatch]
    public static class Patch_LocksIsAllowed
    {
        private static MethodBase _target;
        /// <summary>
        /// Ensures the name search runs only once. The postfix also relies on _target for its
        /// re-invocation.
        /// </summary>
        private static bool _targetSearched = false;

        static MethodBase TargetMethod()
        {
            if (_targetSearched) return _target;
            _targetSearched = true;

            Type compLockType = AccessTools.TypeByName("Locks.CompLock");
            if (compLockType == null)
            {
                Log.Warning("[CP Locks+WVC Golems] Locks.CompLock type not found — IsAllowed patch skipped.");
                return null;
            }

            // Primary candidate name.
            _target = AccessTools.Method(compLockType, "IsAllowed", new[] { typeof(Pawn) })
                   // Alternate names:
               ?? AccessTools.Method(compLockType, "PawnCanOpen", new[] { typeof(Pawn) })
               ?? AccessTools.Method(compLockType, "PawnCanOpenLogged", new[] { typeof(Pawn) });

            if (_target != null)
                Log.Message($"[CP Locks+WVC Golems] IsAllowed patch targeting: Locks.CompLock.{_target.Name}");
            else
                Log.Warning("[CP Locks+WVC Golems] Could not find CompLock.IsAllowed / PawnCanOpen — golem allow-check patch skipped.");

            return _target;
        }

        /// <summary>
        /// __instance is the lock comp the check ran on, and it is reused as the target of the
        /// re-invocation.
        /// </summary>
        public static void Postfix(object __instance, Pawn pawn, ref bool __result)
        {
            if (__result) return; // already allowed, nothing to do

            if (!GolemHelper.IsWVCGolem(pawn)) return;

            Pawn controller = GolemHelper.GetGolemController(pawn);
            if (controller == null) return;

            // Re-invoke the original check with the controller instead.
            if (_target != null)
            {
                try
                {
                    // The re-invocation goes through the patched method, so this postfix runs
                    // again with the controller as pawn. It returns early there unless the
                    // controller is itself a golem.
                    bool controllerAllowed = (bool)_target.Invoke(__instance, new object[] { controller });
                    if (controllerAllowed)
                        __result = true;
                }
                catch (Exception ex)
                {
                    // Any exception from the call is logged and leaves the denial in place.
                    Log.ErrorOnce($"[CP Locks+WVC Golems] Exception in IsAllowed re-check: {ex.Message}", "CPLocksWVC.IsAllowedRecheck".GetHashCode());
                }
            }
        }
    }
}
