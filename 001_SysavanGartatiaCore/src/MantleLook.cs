/*
 * Holds five appearance values and blends two looks field by field with linear interpolation.
 */
namespace Sysavan.Gartatia.Core
{
    public readonly struct MantleLook
    {
        public float Surface { get; }
        public float Stars { get; }
        public float Depth { get; }
        public float Drift { get; }
        public float Billow { get; }

        internal MantleLook(float surface, float stars, float depth, float drift, float billow)
        {
            Surface = surface;
            Stars = stars;
            Depth = depth;
            Drift = drift;
            Billow = billow;
        }
        internal static MantleLook Blend(MantleLook a, MantleLook b, float t)
        {
            // The weight t is not clamped, so values outside 0..1 extrapolate. For example, t =
            // 0.25 between 2 and 6 gives 3.
            static float L(float x, float y, float k) => x + (y - x) * k;
            return new MantleLook(
                L(a.Surface, b.Surface, t),
                L(a.Stars,   b.Stars,   t),
                L(a.Depth,   b.Depth,   t),
                L(a.Drift,   b.Drift,   t),
                L(a.Billow,  b.Billow,  t));
        }
    }
}
