/*
 * Turns attack time windows into samples spaced about 60 per second, and releases the samples
 * whose time has passed as the source clock advances.
 */
namespace Sysavan.Gartatia.Core;
public readonly struct AttackSample { public int Window { get; } public float SourceSeconds { get; } public AttackSample(int window,float seconds){Window=window;SourceSeconds=seconds;} }
public sealed class AttackWindowClock {
    private readonly System.Collections.Generic.List<AttackSample> samples=new System.Collections.Generic.List<AttackSample>(); private int next; private double age; private bool cancelled;
    /// <summary>
    /// Windows must be finite, ordered, end by 60 s and start after the previous one ends. Each
    /// window gets steps = max(1, ceil(length × 60)) intervals and steps + 1 samples, including
    /// both ends. A window from 0 to 0.5 s gives 30 steps and 31 samples; a zero-length window
    /// gives two samples at its start.
    /// </summary>
    public AttackWindowClock(System.Collections.Generic.IReadOnlyList<(float Start,float End)> windows){for(int i=0;i<windows.Count;i++){var w=windows[i];if(float.IsNaN(w.Start)||float.IsNaN(w.End)||float.IsInfinity(w.Start)||float.IsInfinity(w.End)||w.Start<0||w.End<w.Start||w.End>60||(i>0&&w.Start<=windows[i-1].End))throw new System.ArgumentException("Invalid attack windows.");int steps=System.Math.Max(1,(int)System.Math.Ceiling((w.End-w.Start)*60));for(int j=0;j<=steps;j++)samples.Add(new AttackSample(i,w.Start+(w.End-w.Start)*j/steps));}}
    /// <summary>
    /// Each sample is returned once, in order; after Cancel no samples are returned.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<AttackSample> Advance(double sourceSeconds){if(double.IsNaN(sourceSeconds)||double.IsInfinity(sourceSeconds)||sourceSeconds<age)throw new System.ArgumentOutOfRangeException(nameof(sourceSeconds));age=sourceSeconds;var fired=new System.Collections.Generic.List<AttackSample>();if(cancelled)return fired;while(next<samples.Count&&samples[next].SourceSeconds<=age)fired.Add(samples[next++]);return fired;}
    public void Cancel(){cancelled=true;}
}
