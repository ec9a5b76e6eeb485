// Stand-in for the game's factory, logistics, combat and simulation types (Assembly-CSharp); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct EntityData { }
public struct PrebuildData { }
public struct CraftData { }
public struct ShipData { }
public struct EnemyData { }
public struct DroneData { }
public struct ColliderData { }
public struct PowerGeneratorComponent { }
public struct EnemyUnitComponent { }
public class DFRelayComponent { }
public class DispenserComponent { }
public class StationComponent { }
public class PlanetFactory { }
public class PlanetTransport { }
public class PlanetPhysics { }
public class PlanetGrid { }
public class PlatformSystem { }
public class PowerSystem { }
public class CargoTraffic { }
public class GalacticTransport { }
public class EnemyDFHiveSystem { }
public class SkillSystem { }
public class DysonSphere { }
public class UniverseSimulator : MonoBehaviour { }
public class StarSimulator : MonoBehaviour { }
public class PlanetSimulator : MonoBehaviour { }
public class Player { }
public class PlayerController { }
public class PlayerMove_Sail { }
public class PlayerMove_Fly { }
public class RaycastLogic { }
public class NearColliderLogic { }
public class GraticulePoser { }
public class BuildPreview { }
public class BuildTool { }
public class BuildTool_Click : BuildTool { }
public class BuildTool_Path : BuildTool { }
public class BuildTool_Addon : BuildTool { }
public class BuildTool_BlueprintPaste : BuildTool { }
public enum EBlueprintPasteResult { Success }
public class BlueprintData { }
public class Bomb_EMCapsule { }
public class StarGraphNode { }
