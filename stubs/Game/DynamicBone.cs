// A stand-in for the host, not the host: the dynamic-bone sway components of the game's third-party assembly. Parameters are kept; nothing sways. Only the members the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBoneColliderBase : MonoBehaviour
{
    public enum Direction { X, Y, Z }
    public Direction m_Direction; public Vector3 m_Center;
}

public class DynamicBoneCollider : DynamicBoneColliderBase { public float m_Radius; public float m_Height; }

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root; public float m_UpdateRate;
    public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius, m_EndLength;
    public Vector3 m_Gravity;
    public List<DynamicBoneCollider> m_Colliders;
}
