/*
 * Reports which scheduled contact points of an attack have been reached as the clock advances,
 * returning each index exactly once and in order.
 */
namespace Sysavan.Gartatia.Core;
public sealed class AttackContactClock {
    private readonly double[] contacts; private int next; private double age; private bool cancelled;
    public AttackContactClock(System.Collections.Generic.IReadOnlyList<float> times) { if (times == null) throw new System.ArgumentNullException(nameof(times)); contacts=new double[times.Count]; for(int i=0;i<times.Count;i++) { if(float.IsNaN(times[i]) || float.IsInfinity(times[i]) || times[i]<0 || (i>0 && times[i]<=times[i-1])) throw new System.ArgumentException("Contacts must be finite, ordered and unique."); contacts[i]=times[i]; } }
    /// <summary>
    /// sourceSeconds may not go backwards. With contacts at 0.1 and 0.3, Advance(0.35) returns [0,
    /// 1] and later calls return none. After Cancel the age still updates, but nothing fires.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<int> Advance(double sourceSeconds) { if(double.IsNaN(sourceSeconds) || double.IsInfinity(sourceSeconds) || sourceSeconds<age) throw new System.ArgumentOutOfRangeException(nameof(sourceSeconds)); age=sourceSeconds; var fired=new System.Collections.Generic.List<int>(); if(cancelled) return fired; while(next<contacts.Length && contacts[next]<=age) fired.Add(next++); return fired; }
    public void Cancel(){cancelled=true;}
}
