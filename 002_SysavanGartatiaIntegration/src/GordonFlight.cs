/*
 * Moves a Gordon body as a follower of its owner, on the server only. GordonFlight sits on
 * Gordon's master, and on each physics tick it steers the Wisp-derived RigidbodyMotor toward a
 * point above and to the right of the owner's body. GordonFacing chooses the aim heading: a recent
 * shot target recorded through FaceShot comes first, then horizontal travel, then the previous
 * aim. Clients return early, and the motor is zeroed when the owner is missing or dead or the
 * component is disabled.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration {
    // Headings normally track movement. Shots briefly override that so a
    // stationary Gordon faces its latest target.
    internal struct GordonFacing {
        /// <summary>
        /// A shot point stays in force for 0.85 s after FaceShot, so a shot at time 10 holds the
        /// heading until 10.85.
        /// </summary>
        Vector3 lastShot; float faceShotUntil;
        internal void FaceShot(Vector3 point, float time) {
            lastShot = point; faceShotUntil = time + 0.85f;
        }
        internal Vector3 Heading(Vector3 center, Vector3 travel, Vector3 previous, float time) {
            if (time < faceShotUntil && TryHorizontal(lastShot - center, 0.01f, out Vector3 shot))
                return shot;
            // The 0.35 threshold ignores slow drift. Travel is the offset times 1.8, so a
            // horizontal offset under about 0.19 units leaves the previous aim in place.
            if (TryHorizontal(travel, 0.35f, out Vector3 move)) return move;
            return TryHorizontal(previous, 0.01f, out Vector3 held) ? held : Vector3.forward;
        }
        internal static float Turn(float yaw, Vector3 heading, float deltaTime) {
            if (!TryHorizontal(heading, 0.01f, out Vector3 direction)) return yaw;
            float target = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            // At 300 degrees per second, a 0.02 s step turns at most 6 degrees; a negative
            // deltaTime turns nothing.
            return Mathf.MoveTowardsAngle(yaw, target, 300f * Mathf.Max(0f, deltaTime));
        }
        static bool TryHorizontal(Vector3 value, float minimum, out Vector3 direction) {
            value.y = 0f; float square = value.sqrMagnitude;
            // Rejects lengths that are near zero or infinite, and NaN too, because a NaN square
            // fails the comparison.
            if (square > minimum * minimum && !float.IsInfinity(square)) {
                direction = value.normalized;
                return true;
            }
            direction = Vector3.zero; return false;
        }
    }

    public sealed class GordonFlight : MonoBehaviour {
        CharacterMaster owner;
        CharacterBody body;
        RigidbodyMotor motor;
        GordonFacing facing;
        internal static void FaceShot(CharacterBody host, Vector3 target) {
            // The component is looked up on the host's master, so this only affects bodies whose
            // master carries a GordonFlight.
            if (!NetworkServer.active || !host || !host.master) return;
            GordonFlight flight = host.master.GetComponent<GordonFlight>();
            if (flight) flight.facing.FaceShot(target, Time.time);
        }

        internal static void Attach(CharacterMaster actor, CharacterMaster owner, int slot) {
            // Reuse an existing flight component rather than adding a second one.
            (actor.GetComponent<GordonFlight>() ?? actor.gameObject.AddComponent<GordonFlight>()).owner = owner;
        }
        void FixedUpdate() {
            if (!NetworkServer.active) return;
            CharacterMaster actor = GetComponent<CharacterMaster>();
            // Body and motor are looked up again every tick because the master's body can change
            // between ticks.
            body = actor ? actor.GetBody() : null;
            if (!body) return;
            motor = body.GetComponent<RigidbodyMotor>();
            CharacterBody target = owner ? owner.GetBody() : null;
            if (!motor || !target || !target.healthComponent || !target.healthComponent.alive) {
                if (motor) motor.moveVector = Vector3.zero; return;
            }
            // Hover above and to the right of the owner.
            Vector3 goal = target.corePosition + Vector3.up * 3f + target.transform.right * 2.2f;
            Vector3 towards = goal - body.corePosition;
            // If world geometry blocks a 0.8-radius sphere within 2 units toward the goal, Gordon
            // rises straight up instead.
            if (Physics.SphereCast(body.corePosition, .8f, towards.normalized, out _,
                    Mathf.Min(towards.magnitude, 2f), LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) towards = Vector3.up;
            // Speed is 1.8 times the distance, capped at 8. At 2 units away it is 3.6; at 5 units
            // away it would be 9, so it is clamped to 8.
            motor.moveVector = Vector3.ClampMagnitude(towards * 1.8f, 8f);
            if (body.inputBank) {
                body.inputBank.moveVector = motor.moveVector.normalized;
                // The previous aim is passed back in so the heading holds when Gordon is still and
                // no shot is recent.
                body.inputBank.aimDirection = facing.Heading(
                    body.corePosition, motor.moveVector, body.inputBank.aimDirection, Time.time);
            }
        }
        void OnDisable() {
            if (motor && NetworkServer.active) motor.moveVector = Vector3.zero;
        }
    }
}
