// The host's part and no more: BepInEx creates the plug-in, the game raises its load event, and a
// few frames run. The plug-in's own log shows what happened.
using BepInEx;
using RoR2;
using Sysavan.Gartatia.Integration;
using UnityEngine;

StandInChainloader.Load<GartatiaPlugin>();
RoR2Application.StandInLoad();
StandInHost.RunFrames(30);
