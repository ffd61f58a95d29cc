// A stand-in for the host, not the host: character motors, facing, input bank, model and child locators. Only the members the plug-in calls.
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    /// <summary>The low-level mover under a character motor: placing the body and letting go of the ground.</summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
        public void ForceUnground(float time = 0.1f)
        {
            var motor = GetComponent<CharacterMotor>(); if (motor) motor.isGrounded = false;
        }
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    /// <summary>
    /// Moves the body every fixed step: it steers toward moveDirection at the body's speed, falls
    /// under gravity, adds rootMotion, and lands on world ground (the flat world's plane at y = 0,
    /// or any world collider), raising the server's hit-ground event on landing. A disabled Motor holds it.
    /// </summary>
    public class CharacterMotor : MonoBehaviour
    {
        public struct HitGroundInfo { }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public event HitGroundDelegate onHitGroundServer;

        public Vector3 velocity, moveDirection, rootMotion;
        public bool isGrounded { get; set; }
        public int jumpCount;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        CharacterBody body => GetComponent<CharacterBody>();
        public float walkSpeed => body ? body.moveSpeed : 0f;
        /// <summary>How fast the velocity turns toward the walk velocity, in units per second per second.</summary>
        public float acceleration => 80f;

        void Awake() { if (!GetComponent<KinematicCharacterMotor>()) gameObject.AddComponent<KinematicCharacterMotor>(); }

        void FixedUpdate()
        {
            var kcm = Motor;
            if (kcm && !kcm.enabled) return;
            float dt = Time.fixedDeltaTime;
            Vector3 target = moveDirection * walkSpeed;
            var h = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), acceleration * dt);
            velocity.x = h.x; velocity.z = h.z;
            if (!isGrounded) velocity.y += Physics.gravity.y * dt;
            if (isGrounded && velocity.y < 0f) velocity.y = 0f;
            var start = transform.position;
            var pos = start + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            var b = body;
            float footOffset = b ? start.y - b.footPosition.y : 0f;
            float snap = isGrounded ? 0.3f : 0f;
            var origin = new Vector3(pos.x, Mathf.Max(start.y, pos.y) + 0.05f, pos.z);
            float reach = origin.y - (pos.y - footOffset) + snap;
            if (velocity.y <= 0f && Physics.Raycast(origin, Vector3.down, out var hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                pos.y = hit.point.y + footOffset;
                if (!isGrounded)
                {
                    var info = new HitGroundInfo();
                    velocity.y = 0f; isGrounded = true; jumpCount = 0;
                    transform.position = pos;
                    if (NetworkServer.active) onHitGroundServer?.Invoke(ref info);
                    return;
                }
            }
            else isGrounded = false;
            transform.position = pos;
        }
    }

    /// <summary>Moves a body without a character motor (flyers): the body goes at moveVector, in units per second.</summary>
    public class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;
        public Rigidbody rigid;
        void FixedUpdate()
        {
            var r = rigid ? rigid : GetComponent<Rigidbody>();
            if (r && !r.isKinematic) { r.velocity = moveVector; return; }
            transform.position += moveVector * Time.fixedDeltaTime;
        }
    }

    /// <summary>Which way the body faces: yaw turns toward moveVector at turnSpeed and turns the target transform.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform, overrideAnimatorForwardTransform;
        public Animator modelAnimator;
        public RootMotionAccumulator rootMotionAccumulator;
        public bool driveFromRootRotation;
        public float turnSpeed = 360f;
        float m_Yaw;
        Vector3 m_TargetVector = Vector3.forward;
        public float yaw { get => m_Yaw; set { m_Yaw = value; Apply(); } }
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, m_Yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude < 1e-6f) return; m_TargetVector = value.normalized; yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; }
        }
        void Start() { if (targetTransform) { var f = targetTransform.forward; f.y = 0f; if (f.sqrMagnitude > 1e-6f) { m_Yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; m_TargetVector = f.normalized; } } }
        void Update()
        {
            var m = moveVector; m.y = 0f;
            if (m.sqrMagnitude > 1e-4f) m_TargetVector = m.normalized;
            float targetYaw = Mathf.Atan2(m_TargetVector.x, m_TargetVector.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowardsAngle(m_Yaw, targetYaw, turnSpeed * Time.deltaTime);
        }
        void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, m_Yaw, 0f); }
    }

    /// <summary>Turns the model's root motion into body movement; here it only holds what it was given.</summary>
    public class RootMotionAccumulator : MonoBehaviour
    {
    }

    /// <summary>
    /// What the controller of a body (player or AI) asks of it: aim, movement and the buttons. A
    /// pushed button state counts as just pressed/released until the end of the frame after the push.
    /// </summary>
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            internal int pushedFrame;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; pushedFrame = Time.frameCount; }
            internal void Age() { if (pushedFrame < Time.frameCount && wasDown != down) { wasDown = down; } }
        }

        Vector3 m_AimDirection = Vector3.forward;
        public Vector3 aimDirection { get => m_AimDirection; set => m_AimDirection = value.sqrMagnitude > 0f ? value.normalized : m_AimDirection; }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
        void LateUpdate()
        {
            skill1.Age(); skill2.Age(); skill3.Age(); skill4.Age(); jump.Age(); sprint.Age();
        }
    }

    /// <summary>Where a body's model is.</summary>
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    /// <summary>Named children of a model.</summary>
    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();
        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        /// <summary>Adds or replaces a named child (how a model's author fills the list).</summary>
        public void StandInAdd(string childName, Transform child)
        {
            int i = FindChildIndex(childName);
            if (i >= 0) transformPairs[i].transform = child;
            else transformPairs = transformPairs.Append(new NameTransformPair { name = childName, transform = child }).ToArray();
        }
    }
}
