// A stand-in for the host, not the host: the dynamic-bone sway components of the game's third-party assembly. Parameters are kept; nothing sways. Only the members the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBoneColliderBase : MonoBehaviour
{
    public enum Direction { X, Y, Z }
    public Direction m_Direction = Direction.Y; public Vector3 m_Center = Vector3.zero;
}

public class DynamicBoneCollider : DynamicBoneColliderBase { public float m_Radius = .5f; public float m_Height; }

public class DynamicBone : MonoBehaviour
{
    public enum FreezeAxis { None, X, Y, Z }
    public Transform m_Root; public float m_UpdateRate = 60f;
    public float m_Damping = .1f, m_Elasticity = .1f, m_Stiffness = .1f, m_Inert, m_Radius, m_EndLength;
    public Vector3 m_Gravity = Vector3.zero;
    public List<DynamicBoneCollider> m_Colliders = new List<DynamicBoneCollider>();
}
