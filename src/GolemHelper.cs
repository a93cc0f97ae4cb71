/*
 * Finds the golem add-on's comp types by name among the loaded assemblies, then finds the
 * Pawn-typed member on the golem comp that holds the bonded pawn, and caches the results in static
 * fields. Build runs lazily from the public methods and does its search once. If the search fails,
 * the fields stay null and the queries return false or null. RaceIsWVCGolem tests a race def's
 * comp properties, IsWVCGolem applies that test to a pawn's def, and GetGolemController reads the
 * bond member from the pawn's golem comp. The patches use these methods to spot golems and to
 * stand in their controller.
 */
using System;
using System.Linq;
using System.Reflection;
using RimWorld;
using Verse;

namespace WVCGolemLocksCompat
{
    /// <summary>
    /// Central helper for detecting WVC golems and resolving their Mechanitor controller.
    ///
    /// All reflection is done once on first access and then cached as
    /// FieldInfo / PropertyInfo handles, so there is no per-call overhead beyond a
    /// null-check and a virtual call.
    /// </summary>
    public static class GolemHelper
    {
        // ── Reflection handles (populated on first access) ───────────────────────

        private static bool _built = false;
        /// <summary>
        /// Both stay null when no loaded assembly defines the golem comp, and in that case every
        /// public method answers false or null.
        /// </summary>
        private static Type  _compGolemType      = null;
        private static Type  _compPropsGolemType = null;
        /// <summary>
        /// After Build, at most one of _bondField and _bondProp is non-null.
        /// </summary>
        private static FieldInfo _bondField     = null;
        private static PropertyInfo _bondProp   = null;

        // Candidate member names: try these in order
        // until one matches a Pawn-typed member on CompGolem.
        private static readonly string[] BondCandidates = new[]
        {
            "BondedPawn",   // most likely
            "bondedPawn",
            "Owner",
            "owner",
            "Controller",
            "controller",
            "Overseer",
            "overseer",
            "Master",
            "master",
        };

        // ── Initialisation ────────────────────────────────────────────────────────

        private static void Build()
        {
            if (_built) return;
            // The flag is set before the search, so a failed lookup is not retried on later calls,
            // and an assembly loaded afterwards is never examined.
            _built = true;

            // Locate the WVC assembly by searching loaded assemblies for CompGolem.
            // We can't use a direct typeof() because the DLL is an external reference
            // that won't exist in a vanilla/core-only context.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Both types are read from the same assembly, and the loop stops at the first
                    // assembly that defines CompGolem. If that assembly lacks
                    // CompProperties_Golem, _compPropsGolemType stays null and RaceIsWVCGolem
                    // returns false for every race.
                    _compGolemType      = asm.GetType("WVC_XenotypesAndGenes.CompGolem");
                    _compPropsGolemType = asm.GetType("WVC_XenotypesAndGenes.CompProperties_Golem");
                    if (_compGolemType != null) break;
                }
                catch { /* skip unloadable assemblies */ }
            }

            if (_compGolemType == null)
            {
                Log.Warning("[CP Locks+WVC Golems] WVC_XenotypesAndGenes.CompGolem not found — golem integration inactive.");
                return;
            }

            // Find the bonded-pawn member.
            foreach (string name in BondCandidates)
            {
                // Each candidate name is tried first as a field and then as a property. A match
                // whose type is not Pawn is reset to null, so it does not count. For example, a
                // non-Pawn field named Owner is cleared, and the property named Owner is tried
                // next.
                _bondField = _compGolemType.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_bondField != null && typeof(Pawn).IsAssignableFrom(_bondField.FieldType))
                    break;
                _bondField = null;

                _bondProp = _compGolemType.GetProperty(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_bondProp != null && typeof(Pawn).IsAssignableFrom(_bondProp.PropertyType))
                    break;
                _bondProp = null;
            }

            // The comp type stays set in this case, so GetGolemController still finds the comp but
            // returns null.
            if (_bondField == null && _bondProp == null)
            {
                // Log all public/non-public fields on CompGolem to help pin down the name.
                string candidates = string.Join(", ",
                    _compGolemType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => typeof(Pawn).IsAssignableFrom(f.FieldType))
                        .Select(f => f.Name));
                Log.Warning($"[CP Locks+WVC Golems] Bond member not found on CompGolem. " +
                            $"Pawn-typed fields: [{candidates}]. " +
                            $"Add the correct name to GolemHelper.BondCandidates and recompile.");
                return;
            }

            // Reading _bondProp.Name cannot fail here, because the check above guarantees that at
            // least one of the two members is non-null.
            Log.Message($"[CP Locks+WVC Golems] CompGolem bond member: {_bondField?.Name ?? _bondProp.Name}");
        }

        // ── Public API ───────────────────────────────────────────────────────────

        /// <summary>
        /// Returns true if the given ThingDef is a WVC golem race.
        /// </summary>
        public static bool RaceIsWVCGolem(ThingDef raceDef)
        {
            Build();

            // Look for CompProperties_Golem in the race's comp list.
            if (_compPropsGolemType != null && raceDef?.comps != null)
            {
                // IsInstanceOfType also matches subclasses of the golem comp properties type.
                if (raceDef.comps.Any(cp => _compPropsGolemType.IsInstanceOfType(cp)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the given pawn is a living WVC golem.
        /// </summary>
        public static bool IsWVCGolem(Pawn pawn)
        {
            if (pawn == null) return false;
            return RaceIsWVCGolem(pawn.def);
        }

        /// <summary>
        /// Returns the Mechanitor pawn bonded to this golem, or null if not found.
        /// </summary>
        public static Pawn GetGolemController(Pawn golem)
        {
            if (golem == null) return null;

            Build();

            if (_compGolemType == null) return null;

            // Takes the first comp that is a CompGolem or a subclass of it. A null AllComps gives
            // null here.
            var comp = golem.AllComps?.FirstOrDefault(c => _compGolemType.IsInstanceOfType(c));
            if (comp == null) return null;

            try
            {
                if (_bondField != null)
                    return _bondField.GetValue(comp) as Pawn;

                if (_bondProp != null)
                    return _bondProp.GetValue(comp) as Pawn;
            }
            catch (Exception ex)
            {
                Log.ErrorOnce($"[CP Locks+WVC Golems] Exception reading golem controller: {ex.Message}",
                              "CPLocksWVC.GolemController".GetHashCode());
            }

            // Also reached when Build found the comp type but no bond member.
            return null;
        }
    }
}
