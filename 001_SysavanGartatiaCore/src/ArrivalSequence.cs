/*
 * Steps the arrival through Sick for 2.8 s, Standing for 1.5 s and Smoke for 1.1 s, then Finished.
 * Each deadline counts from the call that entered the phase, so late Advance calls stretch the
 * whole sequence.
 */
namespace Sysavan.Gartatia.Core;
public sealed class ArrivalSequence {
    public ArrivalPhase Phase { get; private set; }
    private double deadline;
    public bool Begin(double now){ if(Phase!=ArrivalPhase.Inactive)return false; Phase=ArrivalPhase.Sick; deadline=now+2.8; return true; }
    public bool Advance(double now){ if(Phase==ArrivalPhase.Inactive||Phase==ArrivalPhase.Finished||now<deadline)return false; if(Phase==ArrivalPhase.Sick){Phase=ArrivalPhase.Standing;deadline=now+1.5;} else if(Phase==ArrivalPhase.Standing){Phase=ArrivalPhase.Smoke;deadline=now+1.1;} else Phase=ArrivalPhase.Finished; return true; }
}
