// Tests of the mod's jobs, through the game and lock methods it patches. Startup runs once per
// process and its patches stay, so every test lies in this one class and runs serially.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Locks;
using Verse;
using Xunit;

public class ModTests
{
    /// <summary>The log of one start through the host's steps, with one golem kind already in MechKinds.</summary>
    private static readonly string StartupLog = StartGame();

    /// <summary>
    /// Reading StartupLog here makes StartGame run before any test body, because a static field
    /// initializer alone need not run until the field is first read.
    /// </summary>
    public ModTests() => _ = StartupLog;

    private static string StartGame()
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // Log writes to the console, so redirecting it captures every startup log line in the
        // StringWriter.
        Console.SetOut(log);
        try
        {
            foreach (string id in Host.DefaultModIds) ModLister.SetActive(id);
            Host.AddDefs();
            // Golem_Stone goes into MechKinds before startup, so the mod should find it already
            // present and inject only Golem_Clay. The first read builds the list as [Mech_Lifter],
            // since only MechRace is a mechanoid race.
            LockUtility.MechKinds.Add(Host.GolemStone);
            Host.RunStartup();
            Host.BuildMap();
        }
        finally
        {
            // Restoring in finally keeps the console usable even if a startup step throws.
            Console.SetOut(console);
        }
        return log.ToString();
    }

    private static string RunExample(params string[] modIds)
    {
        // The example runs in its own process, so it can start with other mod ids without touching
        // this process's patches and lists. With no ids given, it falls back to
        // Host.DefaultModIds.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { "exec", typeof(Host).Assembly.Location }.Concat(modIds))
            start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        // Output is read to the end before WaitForExit, so a full pipe buffer cannot block the
        // child process.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Looks up the helper type by its assembly-qualified name, then invokes the named static
    /// method with a single argument.
    /// </summary>
    private static object CallGolemHelper(string method, object arg) =>
        Type.GetType("WVCGolemLocksCompat.GolemHelper, WVCGolemLocksCompat").GetMethod(method).Invoke(null, new[] { arg });

    [Fact]
    public void StartupGuard_WithOneModMissing_PatchesAndInjectsNothing()
    {
        // Only the lock add-on is active, so the startup guard should stop before any patching or
        // injection.
        string output = RunExample("avius.locks");

        Assert.Contains("A required mod is not active — skipping.", output);
        Assert.DoesNotContain("Injected", output);
        // The trailing NewLine proves that no golem kind follows Mech_Lifter.
        Assert.Contains("MechKinds: Mech_Lifter" + Environment.NewLine, output);
        Assert.Contains("Golem overseer: none", output);
        Assert.Contains("CompLock.IsAllowed(golem): False", output);
    }

    [Fact]
    public void Startup_AppendsGolemKindsInDefNameOrderAndLogsCount()
    {
        string output = RunExample();

        Assert.Contains("Injected 2 WVC golem kind(s)", output);
        // Golem_Stone was added to the defs before Golem_Clay, yet Clay comes first here, which
        // shows the append is sorted by defName.
        Assert.Contains("MechKinds: Mech_Lifter, Golem_Clay, Golem_Stone" + Environment.NewLine, output);
    }

    [Fact]
    public void Startup_KindAlreadyInMechKinds_IsNotAddedTwice()
    {
        Assert.Contains("Injected 1 WVC golem kind(s)", StartupLog);
        // Stone keeps its pre-added place before Clay, and neither kind appears twice.
        Assert.Equal(new[] { Host.MechKind, Host.GolemStone, Host.GolemClay }, LockUtility.MechKinds);
    }

    [Fact]
    public void PatchAll_AppliesTheFourPatchesAndLogsEachTarget()
    {
        // Filtering on the mod's Harmony owner id leaves out patches from any other owner. Sorting
        // by name makes the comparison independent of patch order.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("compat.locks.wvc_golems"))
            .Select(m => m.DeclaringType.Name + "." + m.Name)
            .OrderBy(name => name);

        Assert.Equal(new[] { "CompLock.IsAllowed", "ITab_Lock.GetMechKinds", "LockUtility.HandleMechanoid", "Pawn.GetOverseer" }, patched);
        foreach (string target in new[] { "LockUtility.HandleMechanoid", "ITab_Lock.GetMechKinds", "CompLock.IsAllowed" })
            Assert.Contains("targeting: Locks." + target, StartupLog);
    }

    [Fact]
    public void HandleMechanoid_GolemPassesWhenItsControllerIsAllowed()
    {
        // The door allows the mechanitor, and the golem is bonded to that mechanitor, so the golem
        // passes.
        Assert.True(LockUtility.HandleMechanoid(Host.Golem, Host.MechanitorsOnlyDoor()));
    }

    [Fact]
    public void HandleMechanoid_DenialStandsUnlessColonistSideLetsControllerThrough()
    {
        LockState door = Host.MechanitorsOnlyDoor();
        door.ColonistDoor.AllowedPawns.Clear();
        var unoverseenMech = new Pawn { def = Host.MechRace, kindDef = Host.MechKind };

        Assert.False(LockUtility.HandleMechanoid(Host.Golem, door));
        door.ColonistDoor.Any = true;
        Assert.True(LockUtility.HandleMechanoid(Host.Golem, door));
        // Even with Any set, a mech with no overseer is refused, because HandleMechanoid returns
        // false on a null overseer before it checks Any.
        Assert.False(LockUtility.HandleMechanoid(unoverseenMech, door));
    }

    [Fact]
    public void CompLockIsAllowed_GolemFollowsItsController()
    {
        var compLock = new CompLock();
        // A fresh CompLock allows nobody, so the golem is refused until its mechanitor is added.
        Assert.False(compLock.IsAllowed(Host.Golem));

        compLock.State.ColonistDoor.AllowedPawns.Add(Host.Mechanitor);
        Assert.True(compLock.IsAllowed(Host.Golem));
    }

    [Fact]
    public void LockTab_GainsKindsOfSpawnedGolemsOnceEach()
    {
        var spawned = Host.Map.mapPawns.AllPawnsSpawned;
        var secondGolem = new Pawn { def = Host.GolemRace, kindDef = Host.GolemClay };
        spawned.Add(secondGolem);
        try
        {
            Assert.Equal(new[] { Host.MechKind, Host.GolemClay }, new ITab_Lock().GetMechKinds());
            // Removing every golem, Host.Golem included, should drop Golem_Clay from the tab,
            // which shows the tab's golem kinds come from the spawned pawns.
            spawned.RemoveAll(p => p.def == Host.GolemRace);
            Assert.Equal(new[] { Host.MechKind }, new ITab_Lock().GetMechKinds());
        }
        finally
        {
            spawned.Remove(secondGolem);
            // The shared map is put back with Host.Golem spawned, because other tests read it.
            if (!spawned.Contains(Host.Golem)) spawned.Add(Host.Golem);
        }
    }

    [Fact]
    public void GetOverseer_GolemGetsItsControllerAndMechsKeepTheirs()
    {
        Assert.Same(Host.Mechanitor, Host.Golem.GetOverseer());
        // The patch must not change how mechs find their overseer through the tracker.
        Assert.Same(Host.Mechanitor, Host.Mech.GetOverseer());
    }

    [Fact]
    public void GolemHelper_SpotsGolemsAndReadsTheirController()
    {
        Assert.True((bool)CallGolemHelper("RaceIsWVCGolem", Host.GolemRace));
        Assert.False((bool)CallGolemHelper("RaceIsWVCGolem", Host.MechRace));
        Assert.True((bool)CallGolemHelper("IsWVCGolem", Host.Golem));
        // A null pawn counts as no golem rather than throwing.
        Assert.False((bool)CallGolemHelper("IsWVCGolem", null));
        Assert.Same(Host.Mechanitor, CallGolemHelper("GetGolemController", Host.Golem));
        Assert.Null(CallGolemHelper("GetGolemController", Host.Mech));
    }
}
