/*
 * Plain stand-in for the game host (Verse and RimWorld), not the game itself: only the members
 * the mod uses, plus the host's part of starting mods. The host (example/, tests/) marks mods
 * active, adds defs, loads the mod assemblies and then calls
 * StaticConstructorOnStartupUtility.CallAll. Log lines go to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Verse
{
    public static class Log
    {
        private static readonly HashSet<int> usedKeys = new HashSet<int>();

        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);

        public static void ErrorOnce(string text, int key)
        {
            if (usedKeys.Add(key)) Error(text);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class StaticConstructorOnStartupUtility
    {
        /// <summary>
        /// Runs the static constructor of every [StaticConstructorOnStartup] class in the loaded
        /// assemblies. Assemblies load lazily, so the host loads the mod assemblies first.
        /// </summary>
        public static void CallAll()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in asm.GetTypes())
                {
                    if (type.IsDefined(typeof(StaticConstructorOnStartup), false))
                        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }
    }

    public class ModMetaData
    {
        public string PackageId { get; }

        public ModMetaData(string packageId)
        {
            PackageId = packageId;
        }
    }

    public static class ModLister
    {
        private static readonly List<ModMetaData> activeMods = new List<ModMetaData>();

        public static void SetActive(string packageId) => activeMods.Add(new ModMetaData(packageId));

        public static ModMetaData GetActiveModWithIdentifier(string identifier) =>
            activeMods.FirstOrDefault(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
    }

    public class Def
    {
        public string defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;

        public static void Add(T def) => defs.Add(def);
    }

    public class RaceProperties
    {
        public bool IsMechanoid;
    }

    public class ThingDef : Def
    {
        public RaceProperties race;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class CompProperties
    {
    }

    public class ThingComp
    {
    }

    public class Pawn
    {
        public ThingDef def;
        public PawnKindDef kindDef;
        public List<ThingComp> AllComps = new List<ThingComp>();
        /// <summary>Set on mechanitors only.</summary>
        public Pawn_MechanitorTracker mechanitor;

        // Not inlined, so that a Harmony patch reaches every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Pawn GetOverseer() => MechanitorUtility.OverseerOf(this);
    }

    public class MapPawns
    {
        public List<Pawn> AllPawnsSpawned { get; } = new List<Pawn>();
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();
    }

    public static class Find
    {
        public static List<Map> Maps { get; } = new List<Map>();
    }
}

namespace RimWorld
{
    /// <summary>The mechanitor side: the mechs a mechanitor oversees. Golems are never in it.</summary>
    public class Pawn_MechanitorTracker
    {
        public List<Pawn> OverseenPawns = new List<Pawn>();
    }

    public static class MechanitorUtility
    {
        /// <summary>The spawned mechanitor whose tracker holds the mech, or null.</summary>
        public static Pawn OverseerOf(Pawn mech) =>
            Find.Maps.SelectMany(m => m.mapPawns.AllPawnsSpawned)
                .FirstOrDefault(p => p.mechanitor != null && p.mechanitor.OverseenPawns.Contains(mech));
    }
}
