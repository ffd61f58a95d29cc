/*
 * Picks the animation role for each melee swing by cycling four ground roles or two air roles in
 * order. Any switch between grounded and airborne, seen by ObserveGrounding or BeginAttack,
 * restarts the cycle at step 0.
 */
namespace Sysavan.Gartatia.Core;

public sealed class MeleeAnimationPlan
{
    public MeleeSource Source { get; }
    public int ComboIndex { get; }
    public string AnimationRole { get; }
    internal MeleeAnimationPlan(MeleeSource source, int comboIndex, string animationRole)
    { Source = source; ComboIndex = comboIndex; AnimationRole = animationRole; }
}

public sealed class MeleeSequencer
{
    static readonly string[] groundRoles = { "Primary_01", "Primary_02", "Primary_03", "Primary_04" };
    static readonly string[] airRoles = { "AirSlash1", "AirSlash2" };
    /// <summary>
    /// This is null until the first observation, so after Reset the next grounding value always
    /// counts as a change.
    /// </summary>
    bool? previousGrounded;
    int nextStep;

    public void ObserveGrounding(bool grounded)
    {
        if (previousGrounded != grounded)
            nextStep = 0;
        previousGrounded = grounded;
    }

    public MeleeAnimationPlan BeginAttack(bool grounded)
    {
        ObserveGrounding(grounded);
        string[] candidates = grounded ? groundRoles : airRoles;
        int step = nextStep;
        // Three ground swings use steps 0, 1 and 2; an air swing then restarts at AirSlash1.
        nextStep = (nextStep + 1) % candidates.Length;
        return new MeleeAnimationPlan(grounded ? MeleeSource.Ground : MeleeSource.Air, step, candidates[step]);
    }

    public void Reset()
    {
        previousGrounded = null;
        nextStep = 0;
    }
}
