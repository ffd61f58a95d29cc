/*
 * Computes a downward plunge direction and an elbow position for a two-bone arm. CanStart allows a
 * plunge only while airborne, unused and inactive, with an aim at least as steep as
 * DownwardThreshold. Direction turns any aim into such a unit vector, and Elbow places the joint
 * between shoulder and target for fixed bone lengths.
 */
using System;
using System.Numerics;

namespace Sysavan.Gartatia.Core;

public static class DoomPlunge
{
    public const float Windup=0.18f, MaximumDescent=0.95f, Recovery=0.30f, Speed=32f, DownwardThreshold=-0.57357645f;
    public static bool CanStart(bool grounded,bool used,bool active,float aimY)=>!grounded&&!used&&!active&&!float.IsNaN(aimY)&&aimY<=DownwardThreshold;
    public static Vector3 Direction(Vector3 aim)
    {
        if(!Finite(aim)||aim.LengthSquared()<0.0001f)return -Vector3.UnitY;
        aim=Vector3.Normalize(aim);
        // Aims that are too shallow keep their horizontal heading but get Y equal to the
        // threshold. Lateral squared plus the threshold squared is 1, so the result is already
        // unit length.
        if(aim.Y>DownwardThreshold)
        {
            var flat=new Vector3(aim.X,0,aim.Z);
            if(flat.LengthSquared()<0.0001f)return -Vector3.UnitY;
            const float lateral=0.819152044288991842f;
            aim=Vector3.Normalize(flat)*lateral+Vector3.UnitY*DownwardThreshold;
        }
        return Vector3.Normalize(aim);
    }
    public static bool Finite(Vector3 v)=>!float.IsNaN(v.X)&&!float.IsInfinity(v.X)&&!float.IsNaN(v.Y)&&!float.IsInfinity(v.Y)&&!float.IsNaN(v.Z)&&!float.IsInfinity(v.Z);

    public static Vector3 Elbow(Vector3 shoulder,Vector3 target,Vector3 originalElbow,Vector3 fallbackPole,float upperLength,float foreLength)
    {
        var direction=target-shoulder;
        float distance=Math.Max(0.001f,direction.Length()); direction/=distance;
        // Clamps the distance into the reachable band so that the radius below never comes from a
        // negative square root.
        distance=Math.Min(distance,upperLength+foreLength-0.0001f);
        distance=Math.Max(distance,Math.Abs(upperLength-foreLength)+0.0001f);

        var pole=originalElbow-shoulder; pole-=direction*Vector3.Dot(pole,direction);
        if(pole.LengthSquared()<1.0e-5f) pole=fallbackPole-direction*Vector3.Dot(fallbackPole,direction);
        if(pole.LengthSquared()<1.0e-5f)
            pole=Vector3.Cross(direction,Math.Abs(direction.Y)<0.9f?Vector3.UnitY:Vector3.UnitX);
        pole=Vector3.Normalize(pole);

        // Along is how far the elbow lies along the shoulder-target line. With bones 1 and 1 at
        // distance 1, along is 0.5 and radius is 0.866.
        float along=(upperLength*upperLength-foreLength*foreLength+distance*distance)/(2f*distance);
        float radius=(float)Math.Sqrt(Math.Max(0,upperLength*upperLength-along*along));
        return shoulder+direction*along+pole*radius;
    }
}
