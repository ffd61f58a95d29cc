/*
 * Replaces a character body's model renderers with a particle shroud: a flared cloak of jittered
 * points and a swirling gas cloud. LateUpdate builds the shroud once the model exists. After that,
 * every frame it follows the body's core position and turned yaw and disables the model's
 * renderers, while particle positions are recomputed at most 30 times a second. Cloak rest
 * positions are generated per instance, but gas seeds are read once from an embedded resource into
 * a static array shared by all instances. Any exception stops the effect for that instance and
 * destroys what it created.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
namespace Sysavan.Gartatia.Integration;

public sealed class GordonBodyView:MonoBehaviour{
	/// <summary>
	/// CloakCount is 46 rows times 52 columns, or 2392 particles; the gas particles follow them in
	/// the same array.
	/// </summary>
	private const int Rows=46,Columns=52,BrushSize=128,CloakCount=Rows*Columns,EyeCount=4100;private const float EyeCenterY=-.14999998f;private const int FramesPerSecond=30;
	private static GasSeed[] sharedGas;private readonly ParticleSystem.Particle[] particles=new ParticleSystem.Particle[CloakCount+EyeCount];private readonly Vector3[] cloakRest=new Vector3[CloakCount];private readonly float[] cloakPhase=new float[CloakCount];
	private CharacterBody body;private GameObject root;private Material mist;private Texture2D brush;private ParticleSystem shroud;private float visualYaw;private bool failed;
	private struct GasSeed{public float x,y,z,radius,flicker,size,opacity,rotation;public Color color;}private Renderer[] native=Array.Empty<Renderer>();private int lastFrame=-1;
	/// <summary>
	/// Hashes the index and salt, then divides by the largest uint value to map the result into
	/// 0..1; the same inputs always give the same jitter.
	/// </summary>
	private static float Noise(int i,int salt){unchecked{uint hash=(uint)(i*747796405+salt);hash=(hash>>((int)(hash>>28)+4)^hash)*277803737U;return (hash>>22^hash)/4294967295f;}}
	private void LateUpdate(){
		if(failed||Application.isBatchMode) return;body=body?body:GetComponent<CharacterBody>();if(!body)return;
		// The frame index floor(time*30) changes 30 times a second, so following the body and
		// hiding renderers run every frame, but Draw runs only when the index changes.
		try{if(!root&&!Build())return;var t=root!.transform;if(body.inputBank)visualYaw=GordonFacing.Turn(visualYaw,body.inputBank.aimDirection,Time.deltaTime);t.SetPositionAndRotation(body.corePosition,Quaternion.Euler(0,visualYaw,0));foreach(var r in native)if(r)r.enabled=false;var frame=Mathf.FloorToInt(Time.time*FramesPerSecond);if(frame==lastFrame)return;lastFrame=frame;Draw(Time.time);}
		catch(Exception exception){failed=true;GartatiaPlugin.Warning("Gordon particles unavailable: "+exception.Message);Dispose();}
	}
	/// <summary>
	/// Returns false until the model locator has a model transform, so LateUpdate retries each
	/// frame; renderers are gathered including inactive ones.
	/// </summary>
	private bool Build(){var locator=GetComponent<ModelLocator>();if(!locator||!locator.modelTransform)return false;native=locator.modelTransform.GetComponentsInChildren<Renderer>(true);root=new GameObject("GordonParticleShroud");root.transform.SetParent(transform,false);visualYaw=root.transform.eulerAngles.y;
		// The brush holds two 128x128 tiles side by side: the left is a soft dot with alpha
		// (1-r²)², and the right is the DustOpacity pattern.
		brush=new Texture2D(BrushSize*2,BrushSize,TextureFormat.RGBA32,false);brush.wrapMode=TextureWrapMode.Clamp;var pixels=new Color32[BrushSize*BrushSize*2];
		// nx and ny map pixel centres to -1..1; index i lies in the left tile, and i+BrushSize is
		// the same spot in the right tile.
		for(var y=0;y<BrushSize;y++)for(var x=0;x<BrushSize;x++){var i=(y*BrushSize*2)+x;var nx=((2*x+1f)/BrushSize)-1;var ny=((2*y+1f)/BrushSize)-1;var d=Mathf.Clamp01(1-nx*nx-ny*ny);pixels[i]=new Color(1,1,1,d*d);pixels[i+BrushSize]=new Color(1,1,1,DustOpacity(nx,ny));}brush.SetPixels32(pixels);brush.Apply(false,true);
		mist=BeamSurface.Create(root,"Gordon soft particles");mist.mainTexture=brush;SeedCloud();shroud=Cloud("Shadow and nebula",particles.Length);return true;
	}
	/// <summary>
	/// Value noise: lattice corners are hashed as cx+131*cy and blended with smoothstep weights.
	/// </summary>
	private static float DustNoise(float x,float y){var cx=Mathf.FloorToInt(x);var cy=Mathf.FloorToInt(y);var fx=x-cx;var fy=y-cy;fx=fx*fx*(3-2*fx);fy=fy*fy*(3-2*fy);var a=cx+131*cy;var ab=Mathf.Lerp(Noise(a,233),Noise(a+1,233),fx);var cd=Mathf.Lerp(Noise(a+131,233),Noise(a+132,233),fx);return Mathf.Lerp(ab,cd,fy);}
	/// <summary>
	/// Domain-warped noise: three octaves weighted .58, .27 and .15 set a density above a .27
	/// threshold, a cubed ridge term 1-|2n-1| adds filaments, and the squared disc mask fades
	/// everything to zero at radius 1.
	/// </summary>
	private static float DustOpacity(float x,float y){var mask=Mathf.Clamp01(1-x*x-y*y);if(mask==0)return 0;var ux=x*2.6f+1.9f*DustNoise(2*x+9,2.5f*y);var uy=y*3.5f+2.1f*DustNoise(2*x,2.3f*y+7);var warp=.58f*DustNoise(ux,uy)+.27f*DustNoise(2.3f*ux,2.3f*uy)+.15f*DustNoise(5.1f*ux,5.1f*uy);var web=1-Mathf.Abs(2*DustNoise(2.5f*ux+warp,2.5f*uy)-1);var density=Mathf.Clamp01((warp-.27f)*2.15f);return mask*mask*density*(.29f+.71f*web*web*web);}
	/// <summary>
	/// Emission is off and particles are written directly; the 2x1 texture sheet with a linear
	/// frame curve picks a tile from each particle's age, so under half age shows the left tile and
	/// over half the right.
	/// </summary>
	private ParticleSystem Cloud(string name,int count){var g=new GameObject(name);g.transform.SetParent(root!.transform,false);var sys=g.AddComponent<ParticleSystem>();sys.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var main=sys.main;main.simulationSpace=ParticleSystemSimulationSpace.Local;main.maxParticles=count;main.startSpeed=0;var emission=sys.emission;emission.enabled=false;var animation=sys.textureSheetAnimation;animation.enabled=true;animation.numTilesX=2;animation.numTilesY=1;animation.frameOverTime=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,0,1,1));var render=sys.GetComponent<ParticleSystemRenderer>();render.sharedMaterial=mist;render.renderMode=ParticleSystemRenderMode.Billboard;render.sortMode=ParticleSystemSortMode.Distance;render.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;render.receiveShadows=false;sys.Play();return sys;}
	/// <summary>
	/// A lifetime of 400 with 300 remaining gives age .25, which selects the soft-dot tile; Draw
	/// refreshes the remaining lifetime each update so particles never expire.
	/// </summary>
	private static void Set(ref ParticleSystem.Particle p,Vector3 pos,float size,Color color){p.position=pos;p.startColor=color;p.startSize=size;p.startLifetime=400;p.remainingLifetime=300;}
	private void SeedCloud(){
		// Each cloak point sits on a unit circle between .19 and .81 of a turn, leaving a gap, at
		// heights from 1.1 down to -1.4; alpha rises from .3 at the gap edge to full within about
		// .016 of column, so column .01 gives .75.
		for(var particle=0;particle<CloakCount;particle++){var layer=(particle/Columns+Noise(particle,17))/Rows;var column=(particle%Columns+Noise(particle,83))/Columns;var seam=(.19f+.62f*column)*Mathf.PI*2;cloakRest[particle]=new Vector3(Mathf.Sin(seam),1.1f-2.5f*layer,Mathf.Cos(seam));cloakPhase[particle]=seam*4+layer*6;var edge=Mathf.Clamp01(Mathf.Min(column,1-column)*45+.3f);Set(ref particles[particle],cloakRest[particle],.16f+.055f*Noise(particle,29),new Color(14/1000f,8/1000f,24/1000f,edge*.82f));}
		// Eleven floats per seed are read in the order x, y, z, radius, size, red, green, blue,
		// opacity, flicker, rotation, which differs from the field declaration order; the array is
		// filled once for all instances.
		if(sharedGas is null){var seeds=new GasSeed[EyeCount];using var resource=typeof(GordonBodyView).Assembly.GetManifestResourceStream("Sysavan.Gartatia.GordonCloud");using var reader=new BinaryReader(resource!);for(var i=0;i<seeds.Length;i++)seeds[i]=new GasSeed{x=reader.ReadSingle(),y=reader.ReadSingle(),z=reader.ReadSingle(),radius=reader.ReadSingle(),size=reader.ReadSingle(),color=new(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()),opacity=reader.ReadSingle(),flicker=reader.ReadSingle(),rotation=reader.ReadSingle()};
			sharedGas=seeds;
		}
	}
	/// <summary>
	/// Rotates a point around (cx, cy) by amplitude times a smoothstep of 1-d²/r², so the full
	/// angle applies at the centre and none at or beyond the radius.
	/// </summary>
	private static void Swirl(ref float x,ref float y,float cx,float cy,float radius,float amplitude){var dx=x-cx;var dy=y-cy;var u=1-(dx*dx+dy*dy)/(radius*radius);if(u<=0)return;var angle=u*u*(3-2*u)*amplitude;var c=Mathf.Cos(angle);var s=Mathf.Sin(angle);x=cx+dx*c-dy*s;y=cy+dx*s+dy*c;}
	private void Draw(float time){
		// Depth runs from 0 at the top to 1 at the bottom, so the radius scale grows from .58 to
		// 1.23 and flares the cloak, with a breathing term of ±.021.
		for(var i=0;i<CloakCount;i++){var p=cloakRest[i];var depth=(1.1f-p.y)/2.5f;var scale=.58f+depth*.65f+.021f*Mathf.Sin(time+cloakPhase[i]);particles[i].position=new Vector3(p.x*scale,p.y,p.z*scale);particles[i].remainingLifetime=300;}
		// Each of the three swirl amplitudes oscillates at its own frequency; the first ranges
		// from 1.6 to 4.1 radians.
		var ax=2.85f+1.25f*Mathf.Sin(.72f*time);var bx=-2.6f-1.22f*Mathf.Sin(.86f*time+.85f);var cx=1.58f+.72f*Mathf.Sin(.94f*time+1.9f);
		// Gas points are swirled, rotated by a global twist, scaled by .465 and shifted to
		// EyeCenterY. Alpha flickers between .8 and 1 of the seed opacity, and rotation sways ±21
		// degrees. Particles below the index cutoff get 100 remaining lifetime, giving age .75, so
		// they draw the dust tile instead of the soft dot.
		for(var i=0;i<EyeCount;i++){var source=sharedGas[i];var x=source.x;var y=source.y;Swirl(ref x,ref y,-.2f,.16f,.73f,ax);Swirl(ref x,ref y,.26f,-.18f,.65f,bx);Swirl(ref x,ref y,-.26f,-.25f,.49f,cx);var middle=1-source.radius*source.radius;var twist=.19f*time+.52f*middle*Mathf.Sin(.65f*time+2*source.radius);var c=Mathf.Cos(twist);var s=Mathf.Sin(twist);var z=.2f*source.z+.038f*middle*Mathf.Sin(6*x-4*y+.48f*time);var p=new Vector3(.465f*(x*c-y*s),EyeCenterY+.465f*(x*s+y*c),z);var color=source.color;color.a=source.opacity*(.9f+.1f*Mathf.Sin(1.45f*time+source.flicker));ref var particle=ref particles[CloakCount+i];Set(ref particle,p,source.size,color);particle.rotation=source.rotation+21*Mathf.Sin(time*.73f+source.flicker);if(i<4076)particle.remainingLifetime=100;}
		shroud!.SetParticles(particles,particles.Length);
	}
	/// <summary>
	/// Destroys the root object along with the material and brush texture created in Build.
	/// </summary>
	private void Dispose(){if(root)Destroy(root);if(mist)Destroy(mist);if(brush)Destroy(brush);}private void OnDestroy()=>Dispose();
}
