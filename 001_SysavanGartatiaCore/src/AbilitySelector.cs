/*
 * Tracks one press of a selector button and tells a quick tap from a hold. Begin records the press
 * time. Update opens the menu once the press has lasted HoldSeconds, and Scroll opens it when the
 * wheel moves. Release returns the selection only for a tap that did neither.
 */
namespace Sysavan.Gartatia.Core;
using System;

public sealed class AbilitySelector {
    public const double HoldSeconds = 0.25;
    private double pressedAt;
    private bool scrolled;
    public int Selected { get; private set; }
    public bool Held { get; private set; }
    public bool Open { get; private set; }
    public bool Begin(double now) { ValidTime(now); if (Held) return false; Held = true; Open = false; scrolled = false; pressedAt = now; return true; }
    public void Update(double now) { ValidTime(now); if (Held && now - pressedAt >= HoldSeconds) Open = true; }
    /// <summary>
    /// Moves one place in either direction and wraps around: with Selected 0, a negative direction
    /// and count 3, ((0 - 1) % 3 + 3) % 3 = 2.
    /// </summary>
    public void Scroll(int direction, int count) { if (!Held || direction == 0 || count <= 0) return; Open = true; scrolled = true; Selected = ((Selected + Math.Sign(direction)) % count + count) % count; }
    /// <summary>
    /// Update runs first, so a release 0.25 s or more after the press counts as a hold. All press
    /// state is cleared whether or not a tap is returned.
    /// </summary>
    public int? Release(double now, int count) { Update(now); bool tap = Held && !Open && !scrolled && now >= pressedAt && now - pressedAt < HoldSeconds; Held = Open = scrolled = false; if (!tap || count <= 0) return null; return Selected % count; }
    public void Reset() { Cancel(); Selected = 0; }
    public void Select(int index, int count) { if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index)); Selected = index; }
    public void Cancel() { Held = Open = scrolled = false; }
    public void Clamp(int count) { if (count <= 0) Selected = 0; else Selected = Math.Min(Selected, count - 1); }
    private static void ValidTime(double time) => ProgressionRules.RequireFiniteNonNegative(time, nameof(time));
}
