/*
 * Small working replacement for the lock add-on (avius.locks): only what the mod calls or finds
 * by name. A mech passes a door freely unless the door admits only mechanitors' mechs; then its
 * overseer, read from the game's mechanitor side, must be let through by the colonist side.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Locks
{
    public class MechanoidDoorState
    {
        public bool OnlyMechanitorsMechs { get; set; }
    }

    public class ColonistDoorState
    {
        public bool Any { get; set; }
        public List<Pawn> AllowedPawns { get; } = new List<Pawn>();
    }

    public class LockState
    {
        public MechanoidDoorState MechanoidDoor { get; } = new MechanoidDoorState();
        public ColonistDoorState ColonistDoor { get; } = new ColonistDoorState();
    }

    public static class LockUtility
    {
        private static List<PawnKindDef> mechKinds;

        /// <summary>The same list on every read, built on the first from the mechanoid kinds.</summary>
        public static List<PawnKindDef> MechKinds =>
            mechKinds ?? (mechKinds = DefDatabase<PawnKindDef>.AllDefs.Where(IsMechanoidKind).ToList());

        internal static bool IsMechanoidKind(PawnKindDef kind) => kind.race?.race?.IsMechanoid == true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HandleMechanoid(Pawn pawn, LockState respectedState)
        {
            if (!respectedState.MechanoidDoor.OnlyMechanitorsMechs) return true;
            Pawn overseer = MechanitorUtility.OverseerOf(pawn);
            if (overseer == null) return false;
            return respectedState.ColonistDoor.Any || respectedState.ColonistDoor.AllowedPawns.Contains(overseer);
        }
    }

    public class CompLock : ThingComp
    {
        public LockState State { get; } = new LockState();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAllowed(Pawn pawn) => State.ColonistDoor.Any || State.ColonistDoor.AllowedPawns.Contains(pawn);
    }

    public class ITab_Lock
    {
        /// <summary>The kinds the tab offers: MechKinds less any kind whose race is no mechanoid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<PawnKindDef> GetMechKinds() => LockUtility.MechKinds.Where(LockUtility.IsMechanoidKind).ToList();
    }
}
