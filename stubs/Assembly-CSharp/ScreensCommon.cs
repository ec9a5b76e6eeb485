// Stand-in for the game's UI screen types (Assembly-CSharp); not the game's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Screen objects built on ManualBehaviour run a manual life cycle: each public underscore method
/// calls its protected _On hook, and the update and late-update steps call it only while the
/// GameObject is active. Opening UIStarmap reads GameMain.galaxy (no galaxy gives no labels) and
/// puts a text label under starmapScreenUI for each star and planet, so that field must be set
/// before opening. Each star label clones a hidden template into its map object. Late update passes
/// on to the labels, and freeing destroys them and empties both arrays. Hover and label hiding use
/// physics raycasts from screenCamera, while the focus fields pick the fast-travel target.
/// UIDialogGroup.Instance is set in Awake, and UIMessageBox.Show returns null until it exists;
/// activeCount goes up on Show and down on PressButton.
/// </summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool active => gameObject.activeSelf;
    public bool created;
    public object data;
    /// <summary>Stand-in: the game's screen life cycle; each step calls its _On hook.</summary>
    public void _Create() { created = true; _OnCreate(); }
    public void _Init(object data) { this.data = data; _OnInit(); }
    public void _Open() { gameObject.SetActive(true); _OnOpen(); }
    public void _Close() { _OnClose(); gameObject.SetActive(false); }
    public void _Update() { if (active) _OnUpdate(); }
    public void _LateUpdate() { if (active) _OnLateUpdate(); }
    public void _Destroy() { _OnDestroy(); Destroy(gameObject); }
    public void _Free() => _OnFree();
    protected virtual void _OnCreate() { }
    protected virtual void _OnInit() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
    protected virtual void _OnUpdate() { }
    protected virtual void _OnLateUpdate() { }
    protected virtual void _OnDestroy() { }
    protected virtual void _OnFree() { }
}

public class UIStarmap : ManualBehaviour
{
    public bool hoverOnMarkerIcon;
    public VectorLF3 fastTravelRightTarget;
    public PlanetData fastTravelRightTargetPlanet;
    public StarData fastTravelRightTargetStar;
    public UIStarmapPlanet[] planetUIs = new UIStarmapPlanet[0];
    /// <summary>Stand-in: opening the map makes a named label for each star and planet of the galaxy under the map screen.</summary>
    protected override void _OnOpen()
    {
        GalaxyData galaxy = GameMain.galaxy;
        // Each star label makes its map object from this template.
        var objects = new GameObject("Star objects");
        objects.transform.SetParent(transform, false);
        UIStarmapStarObject template = new GameObject("Star object").AddComponent<UIStarmapStarObject>();
        template.transform.SetParent(objects.transform, false);
        template.starmap = this;
        template.gameObject.SetActive(false);
        var stars = new List<UIStarmapStar>();
        var planets = new List<UIStarmapPlanet>();
        for (int i = 0; galaxy != null && i < galaxy.starCount; i++)
        {
            StarData star = galaxy.stars[i];
            UIStarmapStar starUI = Label<UIStarmapStar>(star.displayName);
            starUI.starmap = this; starUI.star = star; starUI.objPrefab = template; starUI.nameText = starUI.GetComponentInChildren<Text>();
            starUI._Init(star);
            stars.Add(starUI);
            foreach (PlanetData planet in star.planets)
            {
                UIStarmapPlanet planetUI = Label<UIStarmapPlanet>(planet.displayName);
                planetUI.starmap = this; planetUI.planet = planet; planetUI.nameText = planetUI.GetComponentInChildren<Text>();
                planetUI._Init(planet);
                planets.Add(planetUI);
            }
        }
        starUIs = stars.ToArray();
        planetUIs = planets.ToArray();
        isFullOpened = true;
    }
    private T Label<T>(string name) where T : ManualBehaviour
    {
        T label = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
        label.transform.SetParent(starmapScreenUI.transform, false);
        var text = new GameObject("name", typeof(RectTransform)).AddComponent<Text>();
        text.transform.SetParent(label.transform, false);
        text.text = name;
        return label;
    }
    /// <summary>Stand-in: each frame the map checks the hover, refreshes the cursor panel and lets its camera move.</summary>
    protected override void _OnUpdate()
    {
        MouseHoverCheck();
        UpdateCursorView();
        if (screenCameraController != null) screenCameraController.CameraControl();
    }
    protected override void _OnLateUpdate()
    {
        foreach (UIStarmapStar star in starUIs) star._LateUpdate();
        foreach (UIStarmapPlanet planet in planetUIs) planet._LateUpdate();
    }
    protected override void _OnClose() { isFullOpened = false; }
    /// <summary>Stand-in: freeing the map frees and removes its labels.</summary>
    protected override void _OnFree()
    {
        foreach (UIStarmapStar star in starUIs) { star._Free(); if (star.starObject != null) Destroy(star.starObject.gameObject); Destroy(star.gameObject); }
        foreach (UIStarmapPlanet planet in planetUIs) { planet._Free(); Destroy(planet.gameObject); }
        starUIs = new UIStarmapStar[0];
        planetUIs = new UIStarmapPlanet[0];
    }
    protected override void _OnDestroy() { }
    public void FadeOut() { isFullOpened = false; }
    public void ChangingToMilkyWay() { isChangingToMilkyWay = true; }
    public Text cursorViewText;
    /// <summary>Stand-in: the cursor panel names the hovered star, the focused star and the local star, with the hovered star's type.</summary>
    public void UpdateCursorView()
    {
        StarData hover = mouseHoverStar?.star;
        StarData focus = focusStar?.star;
        StarData local = GameMain.localStar;
        if (cursorViewText == null) return;
        cursorViewText.text = (hover != null ? hover.displayName + " · " + hover.typeString : "")
            + (focus != null ? "\n" + focus.displayName : "") + (local != null ? "\n" + local.displayName : "");
    }
    /// <summary>Stand-in: in sandbox a right click moves the player to the focused star at once.</summary>
    public void SandboxRightClickFastTravelLogic()
    {
        StarData target = focusStar?.star;
        if (target == null || GameMain.mainPlayer == null) return;
        GameMain.mainPlayer.uPosition = target.uPosition;
        UIRealtimeTip.Popup(target.displayName);
    }
    /// <summary>Stand-in: the star whose map object the mouse ray hits becomes the hovered star.</summary>
    public void MouseHoverCheck()
    {
        mouseHoverStar = null;
        if (screenCamera == null || !Physics.Raycast(new Ray(screenCamera.transform.position, screenCamera.transform.forward), out RaycastHit hit, 10000f, -1, QueryTriggerInteraction.Collide)) return;
        GameObject target = hit.collider.gameObject;
        foreach (UIStarmapStar star in starUIs)
            if (star != null && star.starObject != null && star.starObject.gameObject == target) mouseHoverStar = star;
    }
    /// <summary>Stand-in: a right click on the map targets the focused star or planet for fast travel.</summary>
    public bool CalcRightClickFastTravelTarget(Vector3 screenPos)
    {
        fastTravelRightTargetPlanet = focusPlanet?.planet;
        fastTravelRightTargetStar = fastTravelRightTargetPlanet == null ? focusStar?.star : null;
        if (fastTravelRightTargetPlanet == null && fastTravelRightTargetStar == null) return false;
        fastTravelRightTarget = fastTravelRightTargetPlanet != null ? fastTravelRightTargetPlanet.uPosition : fastTravelRightTargetStar.uPosition;
        return true;
    }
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
    private GameDesc gameDesc;
    public GalaxyData galaxyData;
    /// <summary>Stand-in: the screen's own preview galaxy, generated from its descriptor.</summary>
    public void SetStarmapGalaxy() { galaxyData = UniverseGen.CreateGalaxy(gameDesc); }
    /// <summary>Stand-in: the screen's descriptor is shared with goal selection and previewed on the screen's map.</summary>
    protected override void _OnOpen() { if (gameDesc == null) gameDesc = new GameDesc { galaxySeed = 1, starCount = 64, galaxyAlgo = UniverseGen.algoVersion }; if (GoalSetting != null) GoalSetting.gameDesc = gameDesc; SetStarmapGalaxy(); }
    protected override void _OnUpdate() { }
    protected override void _OnLateUpdate() { }
    protected override void _OnClose() { }
    protected override void _OnDestroy() { }
    /// <summary>Stand-in: starting hands the descriptor to goal selection.</summary>
    public void ApplySetting() { GoalSetting.gameDesc = gameDesc; GoalSetting._Open(); }
    public void OnDarkFogToggleValueChanged(bool isOn) { gameDesc.isPeaceMode = !isOn; SetStarmapGalaxy(); }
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
    private List<StarNode> starPool = new List<StarNode>();
    public GalaxyData galaxyData;
    /// <summary>Stand-in: one node per star of the preview galaxy, named after it.</summary>
    public void OnGalaxyDataReset()
    {
        starPool = new List<StarNode>();
        if (galaxyData?.stars == null) return;
        foreach (StarData star in galaxyData.stars)
            starPool.Add(new StarNode { active = true, starData = star, textContent = star.displayName });
    }
    protected override void _OnLateUpdate() { }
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
    /// <summary>Stand-in: the label makes its star's map object from the map's template.</summary>
    protected override void _OnInit()
    {
        if (objPrefab == null) return;
        starObject = Instantiate(objPrefab, objPrefab.transform.parent);
        starObject._Init(star);
        starObject.gameObject.SetActive(true);
    }
    /// <summary>Stand-in: the label shows unless a collider other than the star's own lies between it and the camera.</summary>
    protected override void _OnLateUpdate()
    {
        bool occluded = false;
        if (starmap != null && starmap.screenCamera != null && starObject != null
            && Physics.Raycast(new Ray(starmap.screenCamera.transform.position, starObject.transform.position - starmap.screenCamera.transform.position), out RaycastHit hit, 10000f, -1, QueryTriggerInteraction.Collide))
            occluded = hit.collider.gameObject != starObject.gameObject;
        if (nameText != null) nameText.gameObject.SetActive(!occluded);
    }
    protected override void _OnClose() { }
    protected override void _OnFree() { }
}
public class UIStarmapStarObject : ManualBehaviour
{
    public StarData star;
    public UIStarmap starmap;
    protected override void _OnInit() { star = data as StarData; }
    /// <summary>Stand-in: the map object sits at the star's position scaled to map space around the view target.</summary>
    protected override void _OnLateUpdate()
    {
        VectorLF3 center = starmap != null ? starmap.viewTargetUPos : VectorLF3.zero;
        transform.localPosition = (Vector3)((star.uPosition - center) * 0.00025);
    }
    public Renderer spotObj;
    public Renderer massObj;
    public Renderer blackObj;
}
public class UIStarmapPlanet : ManualBehaviour
{
    public UIStarmap starmap;
    public PlanetData planet;
    public Text nameText;
    public Button bubbleBtn;
    protected override void _OnInit() { }
    protected override void _OnLateUpdate() { }
    protected override void _OnFree() { }
}
public class UIPlanetDetail : ManualBehaviour
{
    public PlanetData planet;
    public void OnPlanetDataSet() { if (planet != null && nameInput != null) nameInput.text = planet.displayName; }
    public void OnAstroNameChange(int astroId) { if (planet != null && planet.id == astroId) OnPlanetDataSet(); }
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
    protected override void _OnUpdate() { }
    protected override void _OnClose() { }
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
    public void OnStarDataSet() { if (star != null && nameInput != null) nameInput.text = star.displayName; RefreshDynamicProperties(); }
    public void RefreshDynamicProperties() { if (star != null && luminoValueText != null) luminoValueText.text = star.luminosity.ToString("0.000"); }
}
public class UISpaceGuide : ManualBehaviour
{
    public GalaxyData galaxy;
    public int visibleEntries;
    /// <summary>Stand-in: a guide entry is shown for the local star's astros (the next ten).</summary>
    public bool CheckVisible(int astroId)
    {
        int starAstro = GameMain.localStar != null ? GameMain.localStar.astroId : 0;
        for (int j = starAstro; j < starAstro + 10; j++) if (j == astroId) return true;
        return false;
    }
    /// <summary>Stand-in: counts the guide entries of the local star's astros (up to ten) and of the moons among them.</summary>
    protected override void _OnLateUpdate()
    {
        int starAstro = GameMain.localStar != null ? GameMain.localStar.astroId : 0;
        visibleEntries = 0;
        for (int j = starAstro + 1; j <= starAstro + 10; j++) if (galaxy?.PlanetById(j) != null) visibleEntries++;
        for (int j = starAstro + 1; j <= starAstro + 10; j++) if (galaxy?.PlanetById(j)?.orbitAroundPlanet != null) visibleEntries++;
    }
}
public class UISpaceGuideEntry : ManualBehaviour
{
    public void OnObjectChange() { StarData star = parent?.galaxy?.StarById(objId); if (star != null && nameText != null) nameText.text = star.displayName; }
    protected override void _OnLateUpdate() { }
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
    public StarData viewStar;
    protected override void _OnOpen() { selection?.SetViewStar(GameMain.data.galaxy.stars[0]); }
    protected override void _OnLateUpdate() { }
    protected override void _OnClose() { }
    protected override void _OnDestroy() { }
    public void OnViewStarChange() { viewStar = selection?.viewStar; }
}
public class UIDETopFunction : ManualBehaviour
{
    public DysonSphere sphere;
    public StarData viewStar;
    public string comboText = "";
    /// <summary>Stand-in: the star combo box starts on the first star and its sphere.</summary>
    public void ResetDysonComboBox()
    {
        GameData data = GameMain.data;
        sphere = data.dysonSpheres[0] ?? data.CreateDysonSphere(0);
        viewStar = data.galaxy.stars[0];
    }
    public void RefreshDysonComboBox()
    {
        GameData data = GameMain.data;
        DysonSphere first = data.dysonSpheres[0] ?? data.CreateDysonSphere(0);
        comboText = data.galaxy.stars[0].displayName + (first == sphere ? " *" : "");
    }
    public void UpdateViewStar()
    {
        GameData data = GameMain.data;
        if (viewStar == null) viewStar = data.galaxy.stars[0];
        if (sphere == null) sphere = data.dysonSpheres[0];
    }
}
public class UIGoalSetting : ManualBehaviour
{
    public UIGalaxySelect galaxySelect;
    public GameDesc gameDesc;
    protected override void _OnClose() { }
    /// <summary>Stand-in: a goal button hands the descriptor on to a new game.</summary>
    public void OnGoalButtonClick(int index) { GameMain.data = new GameData(); GameMain.data.NewGame(gameDesc); }
}
public class UIBuildingGrid : MonoBehaviour
{
    public Renderer gridRnd;
    private Material material;
    /// <summary>Stand-in: the build grid shows in build mode and draws within a depth window around the surface.</summary>
    public void Update()
    {
        if (material == null) material = gridRnd != null ? gridRnd.sharedMaterial : null;
        bool building = GameMain.mainPlayer?.controller?.cmd.type == ECommand.Build;
        if (gridRnd != null) gridRnd.enabled = building;
        if (material == null) return;
        float radius = GameMain.localPlanet?.realRadius ?? 200f;
        material.SetFloat("_ZMin", -radius * 0.05f);
        material.SetFloat("_ZMax", radius * 0.05f);
    }
}
public class UIGame : ManualBehaviour
{
    /// <summary>Stand-in: the star detail shows while the player is inside the local star's physics radius.</summary>
    protected override void _OnUpdate()
    {
        StarData star = gameData?.localStar;
        Player player = GameMain.mainPlayer;
        if (star == null || player == null || starDetail == null) return;
        bool inside = (player.uPosition - star.uPosition).magnitude < star.physicsRadius;
        if (inside != starDetail.active) { if (inside) starDetail._Open(); else starDetail._Close(); }
    }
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
    public PlanetData planet;
    public void OnAstroNameChange() { if (planet != null && nameInput != null) nameInput.text = planet.displayName; }
    protected override void _OnUpdate() { }
}
public class UIEnemyBriefInfo : ManualBehaviour
{
    public SpaceSector sector;
    public EnemyData enemyInfo;
    public Vector3 markerPos;
    /// <summary>Stand-in: the brief info marks a ground base at its drilling pit, 201 from the planet's centre.</summary>
    protected override void _OnUpdate()
    {
        Vector3 up = (Vector3)enemyInfo.pos;
        markerPos = up.normalized * 201f;
    }
}
public class UIDispenserWindow : ManualBehaviour
{
    /// <summary>Stand-in: the charge slider shows the dispenser's charge power in steps of 5000.</summary>
    public void OnDispenserIdChange() => ShowChargePower(transport, factory, dispenserId, maxChargePowerSlider);
    internal static void ShowChargePower(PlanetTransport transport, PlanetFactory factory, int dispenserId, Slider slider)
    {
        DispenserComponent dispenser = transport?.dispenserPool[dispenserId];
        if (dispenser == null || slider == null) return;
        slider.maxValue = 100f;
        slider.value = factory.powerSystem.consumerPool[dispenser.pcId].workEnergyPerTick / 5000f;
    }
    public int dispenserId;
    public PlanetFactory factory;
    public PlanetTransport transport;
    public Slider maxChargePowerSlider;
}
public class UIControlPanelDispenserInspector : ManualBehaviour
{
    /// <summary>Stand-in: the charge slider shows the dispenser's charge power, as the dispenser window does.</summary>
    public void OnDispenserIdChange() => UIDispenserWindow.ShowChargePower(transport, factory, dispenserId, maxChargePowerSlider);
    public int dispenserId;
    public PlanetFactory factory;
    public PlanetTransport transport;
    public PowerSystem powerSystem;
    public Slider maxChargePowerSlider;
}
public class UICombatSettingsDF : ManualBehaviour
{
    public CombatSettings combatSettings;
    public GameDesc gameDesc;
    public void ApplySettings() { if (gameDesc != null) gameDesc.combatSettings = combatSettings; }
}
public class UIMessageBox : ManualBehaviour
{
    public static int activeCount;
    public string title;
    public string message;
    /// <summary>Stand-in: a message box opens in the dialog group until its button is pressed; without the group none can open.</summary>
    public static UIMessageBox Show(string title, string message, string button, int type)
    {
        if (UIDialogGroup.Instance == null) return null;
        var box = new GameObject("Message box").AddComponent<UIMessageBox>();
        box.transform.SetParent(UIDialogGroup.Instance.transform, false);
        box.title = title;
        box.message = message;
        activeCount++;
        UIDialogGroup.Instance.shown.Add(box);
        return box;
    }
    public void PressButton()
    {
        activeCount--;
        Destroy(gameObject);
    }
}
public class UIRoot : MonoBehaviour
{
    public UIGame uiGame;
    public static UIRoot instance;
    private void Awake() { instance = this; }
}
public class UIRealtimeTip : ManualBehaviour
{
    public static void Popup(string text) { }
}
public class UIDialogGroup : MonoBehaviour
{
    public static UIDialogGroup Instance;
    public List<UIMessageBox> shown = new List<UIMessageBox>();
    private void Awake() { Instance = this; }
}
public class UISailIndicator : ManualBehaviour
{
    public Text targetText;
    public bool visible;
    /// <summary>Stand-in: the indicator shows while sailing, labelled with the local star.</summary>
    public void DetermineVisible()
    {
        Player player = GameMain.mainPlayer;
        StarData star = GameMain.localStar;
        visible = player != null && player.sailing && star != null;
        if (visible && targetText != null) targetText.text = star.displayName;
    }
}
public class UIStationWindow : ManualBehaviour
{
    public StationComponent station;
    protected override void _OnOpen() { }
}
public class UIBlockZone : MonoBehaviour { }
public class UIScrollZone : MonoBehaviour { }
public class StarmapCamera : MonoBehaviour
{
    public UIStarmap uiStarmap;
    public PlanetData viewPlanet;
    public StarData viewStar;
    public double minDist;
    public double maxDist;
    public Vector2 orbitAngles;
    /// <summary>Stand-in: while the rotate button is held the camera turns by the mouse's move this frame.</summary>
    public void CameraControl() { if (VFInput._cameraRTSRotateButton.pressing) orbitAngles += VFInput.mouseMoveAxis; }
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
    public bool blueprintMode;
    public void Logic() { }
    public void ResetBlueprintPoser() { blueprintMode = false; }
    public void SyncBlueprintModeByPlanetMode() { blueprintMode = GameMain.localPlanet != null; }
}
public class GuideMissionStandardMode : CustomMission
{
    public Vector3 closeupLPos;
    public float flybyRadius;
    /// <summary>Stand-in: the opening flyby passes the birth star just outside its physics radius.</summary>
    public void CalculateCurve()
    {
        StarData star = localPlanet?.star;
        if (star != null) flybyRadius = star.physicsRadius * 1.25f;
    }
    public Vector3 capsuleLPos;
    public CameraPose cameraPose = new CameraPose();
    /// <summary>Stand-in: the landing capsule stands 0.2 above the ground at the birth point.</summary>
    public void CreateSpaceCapsuleVegetable()
    {
        if (localPlanet == null) return;
        capsuleLPos = localPlanet.birthPoint.normalized * (localPlanet.realRadius + 0.2f);
    }
    /// <summary>
    /// Stand-in: the opening guide's camera blends from the flyby orbit to a close-up above the
    /// landing site (0.2 over the ground), each view taken 0.62 of the way between the site's zenith
    /// and the pole. The spare locals hold the slots the game's method keeps its blend (28), camera
    /// radius (37) and close-up camera (42) in, which the plug-in's transpiler checks.
    /// </summary>
    public void GameTick(long time)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        float blend = Mathf.Clamp01(time / 600f);
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        float cameraRadius = localPlanet.realRadius + 0.2f + flybyRadius * (1f - blend);
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        Vector3 closeupCamera;
        Vector3 site = localPlanet.birthPoint.normalized;
        Vector3 pole = Vector3.up;
        closeupLPos = site * (localPlanet.realRadius + 0.2f);
        closeupCamera = Vector3.Slerp(site, pole, 0.62f) * cameraRadius;
        Vector3 farCamera = Vector3.Slerp(pole, site, 0.62f) * cameraRadius;
        Vector3 landing = site * (localPlanet.realRadius + 0.2f);
        cameraPose.position = Vector3.Slerp(farCamera, closeupCamera, blend);
        Vector3 look = closeupLPos - cameraPose.position;
        cameraPose.rotation = Quaternion.LookRotation(look, landing);
    }
}
public class GPUInstancingManager
{
    public void AlterModel(int modelIndex, int modelId, int objId, Vector3 pos, bool setBuffer) { }
    public void SyncAllGPUBuffer() { }
}
public class ConnGizmoRenderer
{
    public PlanetFactory factory;
    public Mesh dotMesh;
    public Material mat_0;
    public Material mat_1;
    public ComputeBuffer argsBuffer_0;
    public ComputeBuffer argsBuffer_1;
    public int drawn;
    /// <summary>Stand-in: draws the belt preview's major and minor connection dots.</summary>
    public void Draw()
    {
        var bounds = new Bounds();
        if (mat_0 != null) { Graphics.DrawMeshInstancedIndirect(dotMesh, 0, mat_0, bounds, argsBuffer_0, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, null, UnityEngine.Rendering.LightProbeUsage.Off); drawn++; }
        if (mat_1 != null) { Graphics.DrawMeshInstancedIndirect(dotMesh, 0, mat_1, bounds, argsBuffer_1, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, null, UnityEngine.Rendering.LightProbeUsage.Off); drawn++; }
    }
}
public class UIInputField : MonoBehaviour { public Text overText; }
public class StarMaterials { public Material GetInstMaterial(StarData star) { return null; } }
public struct VFInputButton { public bool pressing; public bool onDown; }
