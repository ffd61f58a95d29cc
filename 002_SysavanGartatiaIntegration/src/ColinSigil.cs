/*
 * Draws a flat red sigil on the ground at the Ritual origin from three looped line renderers under
 * one root, and shows it only in Ritual mode.
 */
using System;
using RoR2;
using UnityEngine;

namespace Sysavan.Gartatia.Integration;

internal sealed class ColinSigil:IDisposable
{
    GameObject? root;Material? ink;
    internal void Update(CharacterBody body,ProgressionPacket packet)
    {
        // Hidden rather than destroyed outside the Ritual, so the strokes are built only once.
        if(packet.ColinMode!=Gartatia.Core.FamiliarMode.Ritual){if(root)root!.SetActive(false);return;}
        // Two 48-point circles at 1.7 and 1.35 m frame a five-point star, because step 2 over 5
        // points joins every second vertex.
        if(!root){root=new GameObject("Colin blood ritual");ink=BeamSurface.Create(root!,"Blood sigil ink");Ring(48,1,1.7F);Ring(5,2,1.5F);Ring(48,1,1.35F);}
        // Raised 0.05 m above the origin and repositioned on every call.
        root!.SetActive(true);root.transform.position=packet.ColinOrigin+Vector3.up*.05F;
    }
    void Ring(int count,int step,float radius)
    {
        var child=new GameObject("Sigil stroke");child.transform.SetParent(root!.transform,false);
        var line=child.AddComponent<LineRenderer>();line.useWorldSpace=false;line.loop=true;line.positionCount=count;line.sharedMaterial=ink;line.startWidth=line.endWidth=.055F;line.startColor=line.endColor=new Color(.8F,.025F,.04F);
        // The angle is n × step × 2π / count, measured from +Z. The points are in local space, so
        // the strokes move with the root.
        for(int n=0;n<count;n++){float angle=n*step*Mathf.PI*2/count;line.SetPosition(n,new Vector3(Mathf.Sin(angle)*radius,0,Mathf.Cos(angle)*radius));}
    }
    /// <summary>
    /// The ink material is destroyed too, since it was created here.
    /// </summary>
    public void Dispose(){if(root)UnityEngine.Object.Destroy(root!);if(ink)UnityEngine.Object.Destroy(ink!);root=null;ink=null;}
}
