/*
 * Immutable point with Euclidean distance; ContractSignal stores event positions in it.
 */
using System;
namespace Sysavan.Gartatia.Core;
public readonly struct ContractPoint{public readonly float X,Y,Z;public ContractPoint(float x,float y,float z){X=x;Y=y;Z=z;}
public float Distance(ContractPoint p){float dx=X-p.X,dy=Y-p.Y,dz=Z-p.Z;return MathF.Sqrt(dx*dx+dy*dy+dz*dz);}}
