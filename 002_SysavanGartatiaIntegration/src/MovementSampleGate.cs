using System;

namespace Sysavan.Gartatia.Integration
{
    // Diagnostic policy for repeated body samples. Text allocation remains the caller's
    // responsibility so rate limiting cannot become a new hot-path cost.
    internal sealed class MovementSampleGate
    {
        internal const float MinimumLogInterval = 5f;
        internal const float HeartbeatInterval = 30f;
        private bool initialized;
        private float lastLog;
        private float lastSpeed;
        private float overrunSince = -1f;
        private bool lastSprint;

        /// <summary>
        /// Returns a reason to log, or null. After the first sample there is at most one reason per
        /// MinimumLogInterval.
        /// </summary>
        internal string Observe(float now, float moveSpeed, float horizontalSpeed, bool sprinting,
            bool grounded, bool traversal)
        {
            var invalid = Bad(moveSpeed) || Bad(horizontalSpeed);
            // Dash and Frictionless Ground change the basis briskly but not permanently; only
            // ordinary ground movement remaining several times above its owned maximum captures
            // the measured Running Shoes/Acrid moving-platform sample.
            if (!invalid && grounded && !traversal &&
                horizontalSpeed > Math.Max(18f, moveSpeed * 2.5f)) {
                // Keeps the start of the overrun while it lasts. moveSpeed 10 gives a threshold of
                // 25, and any moveSpeed below 7.2 leaves the threshold at 18.
                if (overrunSince < 0f) overrunSince = now;
            }
            else overrunSince = -1f;
            if (initialized && now - lastLog < MinimumLogInterval) return null;
            var reason = !initialized ? "initial"
                : invalid ? "non-finite"
                : overrunSince >= 0f && now - overrunSince >= 2f ? "sustained-ground-speed"
                : sprinting == lastSprint && Math.Abs(moveSpeed - lastSpeed) >= Math.Max(.35f, Math.Abs(lastSpeed) * .05f) ? "stat-change"
                : now - lastLog >= HeartbeatInterval ? "periodic" : null;
            if (reason != null) {
                // The baseline moves only when a line is actually logged.
                initialized = true; lastLog = now; lastSpeed = moveSpeed; lastSprint = sprinting;
            }
            return reason;
        }
        private static bool Bad(float v) { return float.IsNaN(v) || float.IsInfinity(v); }
    }
}
