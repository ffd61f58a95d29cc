/*
 * Places a capsule, or a sphere via Hand, in local space. World points are moved to its center,
 * rotated so its axis lies on local Y, and divided by scale, which puts the surface at distance
 * 0.5 from a clamped segment. Clearance turns that into a signed distance, MayTouch is a cheap box
 * pre-check, and PushOut moves a point along a direction until it clears by a gap.
 */
using System;
using System.Numerics;

namespace Sysavan.Gartatia.Core;

/// <summary>Dependency-free capsule clearance.</summary>
public readonly struct ClothCapsule
{
    readonly Vector3 center;
    readonly Vector3 scale;
    readonly Quaternion inverse;
    readonly float cylinder;
    readonly float minScale;
    public readonly Vector3 BoundsMin;
    public readonly Vector3 BoundsMax;

    public ClothCapsule(Vector3 a, Vector3 b, float width, float depth)
    {
        center=(a+b)*0.5f;
        var axis=Vector3.Normalize(b-a);
        var d=Vector3.Dot(Vector3.UnitY,axis);
        // This is the half-way quaternion that turns UnitY onto the axis. When the axis nearly
        // opposes UnitY, the cross product vanishes, so a half turn about X is used instead.
        var rotation=d<-0.9999f?
            Quaternion.CreateFromAxisAngle(Vector3.UnitX,MathF.PI):
            Quaternion.Normalize(new Quaternion(Vector3.Cross(Vector3.UnitY,axis),1+d));
        inverse=Quaternion.Conjugate(rotation);
        scale=new Vector3(width,Vector3.Distance(a,b)*0.5f+width*0.1f,depth);
        cylinder=0.5f;minScale=MathF.Min(scale.X,MathF.Min(scale.Y,scale.Z));
        var e=MathF.Max(scale.X,MathF.Max(scale.Y,scale.Z))*0.5f;
        var ext=axis*scale.Y*0.5f;
        BoundsMin=Vector3.Min(center-ext,center+ext)-new Vector3(e);
        BoundsMax=Vector3.Max(center-ext,center+ext)+new Vector3(e);
    }
    ClothCapsule(Vector3 p)
    {
        center=p;scale=new Vector3(0.115f);inverse=Quaternion.Identity;
        cylinder=0;minScale=0.115f;
        BoundsMin=p-new Vector3(0.0575f);BoundsMax=p+new Vector3(0.0575f);
    }
    public static ClothCapsule Hand(Vector3 p)=>new(p);
    Vector3 Local(Vector3 p)=>Vector3.Transform(p-center,inverse)/scale;
    Vector3 Delta(Vector3 local)=>local-new Vector3(0,Math.Max(-cylinder,Math.Min(cylinder,local.Y)),0);
    /// <summary>
    /// Example: a=(0,0,0), b=(0,2,0) and width 0.2 give scale (0.2,1.02,0.2). Then p=(0.3,1,0) maps
    /// to (1.5,0,0), and (1.5-0.5)*0.2 gives 0.2.
    /// </summary>
    public float Clearance(Vector3 p)=>(Delta(Local(p)).Length()-0.5f)*minScale;
    public bool MayTouch(Vector3 p,float gap)=>
        p.X>=BoundsMin.X-gap&&p.X<=BoundsMax.X+gap&&
        p.Y>=BoundsMin.Y-gap&&p.Y<=BoundsMax.Y+gap&&
        p.Z>=BoundsMin.Z-gap&&p.Z<=BoundsMax.Z+gap;
    public Vector3 PushOut(Vector3 p,Vector3 direction,float gap)
    {
        var local=Vector3.Transform(direction,inverse)/scale;
        var desired=0.5f+gap/minScale;var a=local.LengthSquared();
        for(int i=0;i<4;i++)
        {
            var q=Delta(Local(p));var l=q.LengthSquared();
            if(l>=desired*desired)break;
            var b=Vector3.Dot(q,local);
            // Takes the positive root of |q+t·local|=desired. The loop repeats it because the Y
            // clamp can change after a move.
            var move=(-b+MathF.Sqrt(MathF.Max(0,b*b+a*(desired*desired-l))))/a;
            p+=direction*(move+0.0001f);
        }
        return p;
    }
}
