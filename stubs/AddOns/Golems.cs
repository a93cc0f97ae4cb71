/*
 * Small working replacement for the golem add-on (wvc.sergkart.races.biotech): a golem race
 * carries CompProperties_Golem, and a golem pawn's CompGolem holds the pawn it is bonded to.
 */
using Verse;

namespace WVC_XenotypesAndGenes
{
    public class CompProperties_Golem : CompProperties
    {
    }

    public class CompGolem : ThingComp
    {
        public Pawn BondedPawn { get; set; }
    }
}
