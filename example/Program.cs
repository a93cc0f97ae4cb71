/*
 * The start: does the game's part for the mod and no more. It marks mods active (both add-ons by
 * default, or the ids given as arguments), adds defs, loads the built mod, runs the
 * [StaticConstructorOnStartup] static constructors, and builds a map with a mechanitor colonist,
 * a golem bonded to it and a mech it oversees. Then it prints what the mod changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Locks;
using RimWorld;
using Verse;
using WVC_XenotypesAndGenes;

public static class Host
{
    public static readonly string[] DefaultModIds = { "avius.locks", "wvc.sergkart.races.biotech" };

    public static ThingDef MechRace, GolemRace;
    public static PawnKindDef MechKind, GolemClay, GolemStone;
    public static Pawn Mechanitor, Golem, Mech;
    public static Map Map;

    /// <summary>The whole start, as the game runs it.</summary>
    public static void Start(string[] modIds)
    {
        foreach (string id in modIds) ModLister.SetActive(id);
        AddDefs();
        RunStartup();
        BuildMap();
    }

    public static void AddDefs()
    {
        MechRace = new ThingDef { defName = "Mech_Race", race = new RaceProperties { IsMechanoid = true } };
        GolemRace = new ThingDef { defName = "Golem_Race", race = new RaceProperties() };
        GolemRace.comps.Add(new CompProperties_Golem());
        MechKind = new PawnKindDef { defName = "Mech_Lifter", race = MechRace };
        // Added out of defName order: the mod appends golem kinds sorted.
        GolemStone = new PawnKindDef { defName = "Golem_Stone", race = GolemRace };
        GolemClay = new PawnKindDef { defName = "Golem_Clay", race = GolemRace };
        foreach (ThingDef def in new[] { MechRace, GolemRace }) DefDatabase<ThingDef>.Add(def);
        foreach (PawnKindDef kind in new[] { MechKind, GolemStone, GolemClay }) DefDatabase<PawnKindDef>.Add(kind);
    }

    /// <summary>Loads the mod and add-on assemblies, then runs the startup static constructors.</summary>
    public static void RunStartup()
    {
        Assembly.LoadFrom(ModAssemblyPath());
        _ = typeof(LockUtility).Assembly;
        _ = typeof(CompGolem).Assembly;
        StaticConstructorOnStartupUtility.CallAll();
    }

    public static void BuildMap()
    {
        Mechanitor = new Pawn { def = new ThingDef { defName = "Human", race = new RaceProperties() },
                                kindDef = new PawnKindDef { defName = "Colonist" },
                                mechanitor = new Pawn_MechanitorTracker() };
        Golem = new Pawn { def = GolemRace, kindDef = GolemClay };
        Golem.AllComps.Add(new CompGolem { BondedPawn = Mechanitor });
        Mech = new Pawn { def = MechRace, kindDef = MechKind };
        Mechanitor.mechanitor.OverseenPawns.Add(Mech);
        Map = new Map();
        Map.mapPawns.AllPawnsSpawned.AddRange(new[] { Mechanitor, Golem, Mech });
        Find.Maps.Add(Map);
    }

    /// <summary>A door that admits only mechanitors' mechs and, of colonists, only the mechanitor.</summary>
    public static LockState MechanitorsOnlyDoor()
    {
        var state = new LockState();
        state.MechanoidDoor.OnlyMechanitorsMechs = true;
        state.ColonistDoor.AllowedPawns.Add(Mechanitor);
        return state;
    }

    private static string ModAssemblyPath()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string path = Path.Combine(dir.FullName, "Assemblies", "WVCGolemLocksCompat.dll");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("Build the mod first: Assemblies/WVCGolemLocksCompat.dll not found.");
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        Host.Start(args.Length > 0 ? args : Host.DefaultModIds);

        var compLock = new CompLock();
        compLock.State.ColonistDoor.AllowedPawns.Add(Host.Mechanitor);

        Console.WriteLine("MechKinds: " + string.Join(", ", LockUtility.MechKinds.Select(k => k.defName)));
        Console.WriteLine("Lock tab kinds: " + string.Join(", ", new ITab_Lock().GetMechKinds().Select(k => k.defName)));
        Console.WriteLine("Golem overseer: " + (Host.Golem.GetOverseer()?.kindDef.defName ?? "none"));
        Console.WriteLine("HandleMechanoid(golem) at a mechanitors-only door allowing the colonist: " +
                          LockUtility.HandleMechanoid(Host.Golem, Host.MechanitorsOnlyDoor()));
        Console.WriteLine("CompLock.IsAllowed(golem): " + compLock.IsAllowed(Host.Golem));
    }
}
