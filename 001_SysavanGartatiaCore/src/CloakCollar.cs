/*
 * Builds each frame an 88 by 4 collar mesh that bridges the head and the simulated cloak. Row 0
 * follows the head joint. The last row follows the cloth for the first 65 seam columns and the
 * shoulder midpoint for the rest, and the rows between are blended linearly.
 */
namespace Sysavan.Gartatia.Core;
using System.Numerics;
public sealed class CloakCollar {
    public const int Columns = 88, Rows = 4, SeamColumns = 65;
    public Vector3[] Vertices { get; } = new Vector3[Columns*Rows];
    private readonly Vector3[] rest; private readonly Vector3 headRest, shoulderRest;
    /// <summary>
    /// Index 264 = 3 × 88 starts the collar's last row, whose first 65 rest points must lie within
    /// 1e-5 of the cape's first 65.
    /// </summary>
    public CloakCollar(Vector3[] collarRest,Vector3[] capeRest,Vector3[] bindPose){if(collarRest.Length!=352||capeRest.Length!=2470||bindPose.Length!=CloakMotion.JointCount)throw new System.ArgumentException("Collar seam layout mismatch.");for(int i=0;i<SeamColumns;i++)if(Vector3.Distance(collarRest[264+i],capeRest[i])>1e-5f)throw new System.ArgumentException("Collar and cloak do not share their attachment boundary.");rest=(Vector3[])collarRest.Clone();headRest=bindPose[4];shoulderRest=(bindPose[5]+bindPose[8])*.5f;}
    /// <summary>
    /// The rows sit at blend factors 0, 1/3, 2/3 and 1 between the head-driven position and the
    /// lower position.
    /// </summary>
    public void Step(Vector3[] cloth,Vector3[] pose,Quaternion headRotation,Quaternion shoulderRotation){Vector3 shoulders=(pose[5]+pose[8])*.5f;for(int c=0;c<Columns;c++){Vector3 upper=pose[4]+Vector3.Transform(rest[c]-headRest,headRotation);Vector3 lower=c<SeamColumns?cloth[c]:shoulders+Vector3.Transform(rest[264+c]-shoulderRest,shoulderRotation);for(int r=0;r<Rows;r++)Vertices[r*Columns+c]=Vector3.Lerp(upper,lower,r/(float)(Rows-1));}}
}
