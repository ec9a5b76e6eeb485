// Stand-in for the game's UI screen types (Assembly-CSharp); not the game's code.
using UnityEngine;
using UnityEngine.UI;

public class ManualBehaviour : MonoBehaviour
{
    public bool active => gameObject.activeSelf;
    public bool created;
    public object data;
    public void _Create() => created = true;
    public void _Init(object data) => this.data = data;
    public void _Open() => gameObject.SetActive(true);
}

public class UIStarmap : ManualBehaviour
{
    public VectorLF3 viewTargetUPos;
    public static bool isChangingToMilkyWay;
    public bool isFullOpened;
    public UIStarmapStar focusStar;
    public UIStarmapPlanet focusPlanet;
    public UIStarmapStar mouseHoverStar;
    public UIStarmapPlanet mouseHoverPlanet;
    public EnemyDFHiveSystem focusHive;
    public EnemyDFHiveSystem mouseHoverHive;
    public int focusEnemyId;
    public int mouseHoverEnemyId;
    public StarData viewStar;
    public StarData viewStarSystem;
    public UIStarmapStar starUIPrefab;
    public UIStarmapStar[] starUIs = new UIStarmapStar[0];
    public Text playerNameText;
    public RouteSelectMode routeSelectMode;
    public Camera screenCamera;
    public StarmapCamera screenCameraController;
    public Canvas screenCanvas;
    public GameObject starmapScreenUI;
    public void OnStarClick(UIStarmapStar star) { focusStar = star; }
    public void SetViewStar(StarData star, bool immediate) { viewStar = star; }
    public enum RouteSelectMode { None }
}

public class UIGalaxySelect : ManualBehaviour
{
    public UIGoalSetting GoalSetting;
    public UICombatSettingsDF uiCombat;
    public RectTransform backBtnRect;
    public RectTransform startButtonRect;
    public Text startButtonText;
    public void ApplySetting() { }
}
public class UIVirtualStarmap : ManualBehaviour
{
    public Renderer starPointBirth;
    public Renderer starPointSelection;
    public class StarNode
    {
        public bool active;
        public StarData starData;
        public Text nameText;
        public Renderer pointRenderer;
        public string textContent;
    }
}
public class UIStarmapStar : ManualBehaviour
{
    public UIStarmap starmap;
    public StarData star;
    public Text nameText;
    public Button bubbleBtn;
    public UIStarmapStarObject objPrefab;
    public UIStarmapStarObject starObject;
    public bool projected;
    public Vector2 projectedCoord;
}
public class UIStarmapStarObject : ManualBehaviour
{
    public StarData star;
    public Renderer spotObj;
    public Renderer massObj;
    public Renderer blackObj;
    public void _LateUpdate() { }
    public void _Destroy() { }
}
public class UIStarmapPlanet : ManualBehaviour
{
    public UIStarmap starmap;
    public PlanetData planet;
    public Text nameText;
    public Button bubbleBtn;
}
public class UIPlanetDetail : ManualBehaviour
{
    public PlanetData planet;
    public InputField nameInput;
    public UIInputField nameUIInput;
    public Text typeText;
    public Text orbitRadiusValueText;
    public Text orbitRadiusValueTextEx;
    public Text orbitPeriodValueText;
    public UIButton baseInfoBtn;
    public Button menuButton;
}
public class UIStarDetail : ManualBehaviour
{
    public StarData star;
    public InputField nameInput;
    public Text typeText;
    public Text massValueText;
    public Text spectrValueText;
    public Text radiusValueText;
    public Text luminoValueText;
    public Text temperatureValueText;
    public Text ageValueText;
    public UIButton baseInfoBtn;
    public RectTransform rectTrans;
    public void OnStarDataSet() { }
}
public class UISpaceGuide : ManualBehaviour
{
    public GalaxyData galaxy;
}
public class UISpaceGuideEntry : ManualBehaviour
{
    public UISpaceGuide parent;
    public ESpaceGuideType guideType;
    public int objId;
    public float radius;
    public Text nameText;
    public Image markIcon;
    public Sprite circleSprite;
    public RectTransform pinRectTrans;
    public RectTransform indicatorRectTrans;
}
public class UIDysonEditor : ManualBehaviour
{
    public DESelection selection;
    public StarMaterials starMats;
    public Renderer starRenderer;
}
public class UIDETopFunction : ManualBehaviour
{
    public void UpdateViewStar() { }
}
public class UIGoalSetting : ManualBehaviour
{
    public UIGalaxySelect galaxySelect;
    public GameDesc gameDesc;
    public void _Close() { gameObject.SetActive(false); }
}
public class UIBuildingGrid : MonoBehaviour
{
    public Renderer gridRnd;
}
public class UIGame : ManualBehaviour
{
    public UIStarmap starmap;
    public UIStarDetail starDetail;
    public UIPlanetDetail planetDetail;
    public GameData gameData;
    public void OpenDysonEditor() { }
}
public class UIButton : MonoBehaviour { public bool highlighted; public Button button; }
public class UIButtonTip : ManualBehaviour
{
    public Text titleComp;
    public Text subTextComp;
    public void SetTip(bool show, string title, string text, int corner, Vector2 offset, int delay, Transform parent, string titleKey, string textKey) { gameObject.SetActive(show); if (titleComp != null) titleComp.text = title; if (subTextComp != null) subTextComp.text = text; }
}
public class UIPlanetGlobe : ManualBehaviour
{
    public InputField nameInput;
    public Text nameInputTruncateText;
    public void OnAstroNameChange() { }
}
public class UIEnemyBriefInfo : ManualBehaviour
{
    public SpaceSector sector;
    public EnemyData enemyInfo;
}
public class UIDispenserWindow : ManualBehaviour
{
    public int dispenserId;
    public PlanetFactory factory;
    public PlanetTransport transport;
    public Slider maxChargePowerSlider;
}
public class UIControlPanelDispenserInspector : ManualBehaviour
{
    public int dispenserId;
    public PlanetFactory factory;
    public PlanetTransport transport;
    public PowerSystem powerSystem;
    public Slider maxChargePowerSlider;
}
public class UICombatSettingsDF : ManualBehaviour { }
public class UIMessageBox : ManualBehaviour
{
    public static int activeCount;
    public static UIMessageBox Show(string title, string message, string button, int type) { activeCount++; return null; }
}
public class UIRoot : MonoBehaviour
{
    public UIGame uiGame;
    public static UIRoot instance;
}
public class UIRealtimeTip : ManualBehaviour
{
    public static void Popup(string text) { }
}
public class UIDialogGroup : MonoBehaviour
{
    public static UIDialogGroup Instance;
}
public class UISailIndicator : ManualBehaviour { }
public class UIStationWindow : ManualBehaviour { }
public class UIBlockZone : MonoBehaviour { }
public class UIScrollZone : MonoBehaviour { }
public class StarmapCamera : MonoBehaviour
{
    public UIStarmap uiStarmap;
    public PlanetData viewPlanet;
    public StarData viewStar;
    public double minDist;
    public double maxDist;
    public void SetViewTarget(PlanetData planet, StarData star, EnemyDFHiveSystem hive, Player player, VectorLF3 pos, Quaternion rot, double minDist, double maxDist, bool immediate, bool keepRotation) => SetViewTarget(planet, star, hive, player, pos, minDist, maxDist, immediate, keepRotation);
    public void SetViewTarget(PlanetData planet, StarData star, EnemyDFHiveSystem hive, Player player, VectorLF3 pos, double minDist, double maxDist, bool immediate, bool keepRotation) { viewPlanet = planet; viewStar = star; this.minDist = minDist; this.maxDist = maxDist; }
}
public class Localizer : MonoBehaviour
{
    public string stringKey;
    public string xParamKey;
    public bool posApplyTrans;
}
public static class VFInput
{
    public static bool escape;
    public static bool inputing;
    public static bool readyToBuild;
    public static Vector2 mouseMoveAxis;
    public static VFInputButton _cameraRTSRotateButton;
    public static VFInputButton _cameraRTSRollButton;
    public static VFInputButton rtsConfirm;
    public static void UseEscape() { escape = false; }
    public static void SetMouseMoveAxisDirect(Vector2 axis) { mouseMoveAxis = axis; }
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static Camera main;
    public GraticulePoser blueprintPoser;
}
public class GuideMissionStandardMode : CustomMission
{
    public Vector3 closeupLPos;
    public void CalculateCurve() { }
}
public class GPUInstancingManager
{
    public void AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, bool setBuffer) { }
    public void SyncAllGPUBuffer() { }
}
public class ConnGizmoRenderer
{
    public PlanetFactory factory;
}
public class UIInputField : MonoBehaviour { public Text overText; }
public class StarMaterials { public Material GetInstMaterial(StarData star) { return null; } }
public struct VFInputButton { public bool pressing; public bool onDown; }
