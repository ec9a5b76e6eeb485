// Stand-in for the game's UI screen types (Assembly-CSharp); not the game's code.
using UnityEngine;

public class ManualBehaviour : MonoBehaviour
{
}

public class UIStarmap : ManualBehaviour
{
    public enum RouteSelectMode { None }
    public enum ERouteSelect { None }
}

public class UIGalaxySelect : ManualBehaviour { }
public class UIVirtualStarmap : ManualBehaviour
{
    public class StarNode { }
}
public class UIStarmapStar : ManualBehaviour { }
public class UIStarmapStarObject : ManualBehaviour { }
public class UIStarmapPlanet : ManualBehaviour { }
public class UIPlanetDetail : ManualBehaviour { }
public class UIStarDetail : ManualBehaviour { }
public class UISpaceGuide : ManualBehaviour { }
public class UISpaceGuideEntry : ManualBehaviour { }
public class UIDysonEditor : ManualBehaviour { }
public class UIDETopFunction : ManualBehaviour { }
public class UIGoalSetting : ManualBehaviour { }
public class UIBuildingGrid : MonoBehaviour { }
public class UIGame : ManualBehaviour { }
public class UIButtonTip : ManualBehaviour { }
public class UIPlanetGlobe : ManualBehaviour { }
public class UIEnemyBriefInfo : ManualBehaviour { }
public class UIDispenserWindow : ManualBehaviour { }
public class UIControlPanelDispenserInspector : ManualBehaviour { }
public class UICombatSettingsDF : ManualBehaviour { }
public class UIMessageBox : ManualBehaviour { }
public class UIRoot : MonoBehaviour { }
public class UIRealtimeTip : ManualBehaviour { }
public class UIDialogGroup : MonoBehaviour { }
public class UISailIndicator : ManualBehaviour { }
public class UIStationWindow : ManualBehaviour { }
public class UIBlockZone : MonoBehaviour { }
public class UIScrollZone : MonoBehaviour { }
public class StarmapCamera : MonoBehaviour { }
public class Localizer : MonoBehaviour { }
public static class VFInput { }
public class GameCamera : MonoBehaviour { }
public class GuideMissionStandardMode { }
public class GPUInstancingManager { }
public class ConnGizmoRenderer { }
