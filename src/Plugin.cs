/*
 * Sets up a boat-rowing plug-in and keeps its shared state. Awake binds the global settings, finds
 * the asset folder, and loads one shared oar model, trying oar.obj first and the 'heaveho' bundle
 * second. It then applies the Harmony patches and gives every existing Ship a RowingShip
 * component. Per-ship oar meshes, oarlock meshes, seat filters and placement settings are loaded
 * or bound on first request. They are cached in static dictionaries keyed by the ship string, so
 * later calls reuse them. OnDestroy unpatches, frees the meshes and textures it loaded, and clears
 * those caches, so a reload binds everything anew. The two patches at the end attach RowingShip to
 * ships that wake later and turn the local rower's forward/back input into rowing gears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Nick.Shared;
using UnityEngine;
using Object = UnityEngine.Object;
using Component = UnityEngine.Component;

namespace HeaveHo;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// The same id names the plug-in, the Harmony instance and the ServerSettings channel.
  /// </summary>
  public const string ModGuid = "author.valheim.heaveho";
  public const string ModName = "Heave Ho";
  public const string ModVersion = "1.0.0";

  /// <summary>
  /// Log and Instance are assigned at the start of Awake. The null! initialisers mean they must not
  /// be read before then.
  /// </summary>
  internal static BepInEx.Logging.ManualLogSource Log = null!;
  internal static Plugin Instance = null!;

  /// <summary>
  /// The global entries are assigned in BindSettings and read statically by the rest of the
  /// plug-in.
  /// </summary>
  internal static ConfigEntry<float> RowerStrength = null!;
  internal static ConfigEntry<float> EasyMultiplier = null!;
  internal static ConfigEntry<float> BackMultiplier = null!;
  internal static ConfigEntry<float> TurnStrength = null!;
  internal static ConfigEntry<float> MaxRowingSpeed = null!;
  internal static ConfigEntry<string> RowerBonuses = null!;
  internal static ConfigEntry<float> StaminaPerSecond = null!;
  internal static ConfigEntry<float> EasyStaminaMultiplier = null!;
  internal static ConfigEntry<float> RecoverStamina = null!;
  internal static ConfigEntry<bool> ShowOars = null!;
  internal static ConfigEntry<bool> ShipUnderSail = null!;
  internal static ConfigEntry<float> OarModelScale = null!;
  internal static ConfigEntry<float> StrokesPerSecond = null!;
  internal static ConfigEntry<bool> Splashes = null!;
  internal static ConfigEntry<string> EntryEffects = null!;
  internal static ConfigEntry<string> ExitEffects = null!;
  internal static ConfigEntry<float> HudOutboard = null!;
  internal static ConfigEntry<float> HudHeight = null!;
  internal static ConfigEntry<string> RowingSeatAnimations = null!;

  internal const float PlaceholderOarLength = 3.2f;
  /// <summary>
  /// Default Fixed-placement pivot offsets. They are used when a ship has no profile and its hull
  /// was not measured, which always holds for the Karve.
  /// </summary>
  internal const float DefaultOutboard = 1.1f;

  internal const float DefaultHeight = 0.5f;

  /// <summary>One ship model: the oar or the oarlock. <see cref="HullTexture"/> means the model has no
  /// texture of its own and is drawn with the hull's texture.</summary>
  internal class OarModel
  {
    public Mesh? Mesh;
    public Texture2D? Texture;
    public bool HullTexture;
  }

  /// <summary>
  /// OarPrefab is only ever set by LoadOarBundle.
  /// </summary>
  internal static GameObject? OarPrefab;
  /// <summary>
  /// The bundle is held so that OnDestroy can unload it together with the assets taken from it.
  /// </summary>
  private static AssetBundle? oarBundle;

  /// <summary>
  /// The shared model from oar.obj is the fallback oar for every ship that lacks its own oar_ file.
  /// </summary>
  internal static Mesh? OarMesh;
  internal static Texture2D? OarTexture;
  /// <summary>
  /// Null results are cached too, so a missing or broken file is looked up only once per ship.
  /// </summary>
  private static readonly Dictionary<string, OarModel?> shipOars = new Dictionary<string, OarModel?>();
  private static string assetDir = "";

  private static readonly Dictionary<string, OarModel?> shipFittings = new Dictionary<string, OarModel?>();

  /// <summary>
  /// Resolution order: the cached entry, then oar_&lt;ship&gt;.obj, then a wrapper around the
  /// shared OarMesh/OarTexture, then null. For "VikingShip" the file tried is oar_longship.obj.
  /// Wrappers share the shared mesh, which OnDestroy relies on when it skips them.
  /// </summary>
  internal static OarModel? OarFor(string ship) =>
    shipOars.TryGetValue(ship, out OarModel? cached)
      ? cached
      : shipOars[ship] = LoadShipModel("oar_", ship) ?? (OarMesh
          ? new OarModel { Mesh = OarMesh, Texture = OarTexture }
          : null);
  /// <summary>
  /// Oarlocks have no shared fallback: without an oarlock_ file the cached result is null.
  /// </summary>
  internal static OarModel? FittingFor(string ship) =>
    shipFittings.TryGetValue(ship, out OarModel? cached) ? cached : shipFittings[ship] = LoadShipModel("oarlock_", ship);

  /// <summary>
  /// The file name comes from the display name, lower-cased, with spaces turned into underscores.
  /// For example, ("oarlock_", "VikingShip_Ashlands") gives oarlock_drakkar.obj. The method returns
  /// null when the file is absent or when loading throws. HullTexture is set whenever no texture
  /// was found.
  /// </summary>
  private static OarModel? LoadShipModel(string prefix, string ship)
  {
    string path = Path.Combine(assetDir, prefix + DisplayName(ship).ToLowerInvariant().Replace(' ', '_') + ".obj");
    if (!File.Exists(path)) return null;
    try
    {
      Mesh mesh = ObjLoader.Load(path);
      mesh.name = "HeaveHo_" + prefix + ship;
      Texture2D? tex = ObjLoader.LoadTexture(path);
      Log.LogInfo($"[{ship}] Loaded {Path.GetFileName(path)} ({mesh.vertexCount} verts, x {mesh.bounds.min.x:F2} to "
        + $"{mesh.bounds.max.x:F2}), " + (tex ? "texture " + tex.name : "drawn with the hull's texture"));
      return new OarModel { Mesh = mesh, Texture = tex, HullTexture = !tex };
    }
    catch (Exception e)
    {
      Log.LogWarning($"[{ship}] Couldn't load " + Path.GetFileName(path) + ": " + e.Message);
      return null;
    }
  }

  private HarmonyLib.Harmony? harmony;
  /// <summary>
  /// The ServerSettings instance is pumped every frame by Update and disposed in OnDestroy.
  /// </summary>
  internal static HeaveHo.Shared.ServerSettings? Synced;

  private void Awake()
  {
    // The logger is set first because the loaders called below write to Log.
    Log = Logger;
    Instance = this;
    Translations.Load(this);
    Synced = new HeaveHo.Shared.ServerSettings(ModGuid, Config, Logger);
    // Cfg receives the config file and the synced settings before BindSettings binds through it.
    Cfg.Init(Config, Synced);
    BindSettings();

    assetDir = AssetDir();
    // The bundle is tried only when oar.obj is missing or fails to load.
    if (!LoadOarObj()) LoadOarBundle();

    // assetDir must be set before this call and before any per-ship model load, because they build
    // their paths from it.
    RowerHud.LoadIcon(assetDir);

    harmony = new HarmonyLib.Harmony(ModGuid);
    // PatchAll applies every HarmonyPatch class in the assembly, including the two below.
    harmony.PatchAll();
    RowerHud.Install(harmony);

    // Ships that were already loaded (e.g. plugin reload in dev)
    foreach (Ship ship in FindObjectsByType<Ship>(FindObjectsSortMode.None))
    {
      // The component check keeps each ship to one RowingShip. ShipAwakePatch covers ships created
      // after this point.
      if (!ship.GetComponent<RowingShip>()) ship.gameObject.AddComponent<RowingShip>();
    }
  }

  /// <summary>
  /// Binds every global entry through Cfg. The string argument after the order slot uses the same
  /// section/key format that ShipFrom builds, with several joined by ';'.
  /// </summary>
  private static void BindSettings()
  {
    RowerStrength = Cfg.Bind("1. Rowing", "Rower strength", 2f,
      "How hard rowers push. Acceleration (m/s²) at Pull hard when the "
        + "crew's combined bonus is 1.0.", new AcceptableValueRange<float>(0f, 10f),
      false, null, "1. Rowing/Rower strength", false);
    EasyMultiplier = Cfg.Bind("1. Rowing", "Easy stroke thrust", 0.5f,
      "Thrust of Easy stroke relative to Pull hard.",
        new AcceptableValueRange<float>(0f, 1f),
      false, null, "1. Rowing/Easy stroke thrust", false);
    BackMultiplier = Cfg.Bind("1. Rowing", "Back water thrust", 0.6f,
      "Reverse thrust of Back water relative to Pull hard.",
        new AcceptableValueRange<float>(0f, 1f),
      false, null, "1. Rowing/Back water thrust", false);
    TurnStrength = Cfg.Bind("1. Rowing", "Turning strength", 0.5f,
      "How much rowing on one side turns the ship. 0 = straight line only, "
        + "1 = full physics (a lone rower pulls the ship in circles).",
        new AcceptableValueRange<float>(0f, 2f),
      false, null, "1. Rowing/Turning strength", false);
    MaxRowingSpeed = Cfg.Bind("1. Rowing", "Max rowing speed", 12f,
      "Rowers stop adding thrust above this speed (m/s). Safety cap.",
        new AcceptableValueRange<float>(1f, 30f),
      true, null, "1. Rowing/Max rowing speed", false);
    // RowerBonus parses this text lazily. Parts that do not parse are dropped.
    RowerBonuses = Cfg.Bind("1. Rowing", "Rower bonuses", "0.25,0.15,0.10,0.08,0.06,0.05",
      "Share of thrust each extra rower adds (diminishing returns). The last "
        + "value repeats for larger crews.", null,
      true, null, "1. Rowing/Rower bonuses", false);

    StaminaPerSecond = Cfg.Bind("2. Stamina", "Stamina per second", 3f,
      "Stamina spent per second at Pull hard.",
        new AcceptableValueRange<float>(0f, 20f),
      false, null, "2. Stamina/Stamina per second", false);
    EasyStaminaMultiplier = Cfg.Bind("2. Stamina", "Easy / back water stamina", 0.4f,
      "Stamina cost of Easy stroke and Back water relative to Pull hard.",
        new AcceptableValueRange<float>(0f, 1f),
      false, null, "2. Stamina/Easy / back water stamina", false);
    RecoverStamina = Cfg.Bind("2. Stamina", "Resume rowing at", 30f,
      "After running out, a rower rests until stamina recovers to this value.",
        new AcceptableValueRange<float>(1f, 100f),
      false, null, "2. Stamina/Resume rowing at", false);

    ShowOars = Cfg.Bind("3. Oars and splashes", "Show oars", true,
      "Master switch for oar visuals on every ship (each ship also has its "
        + "own switch).", null,
      false, null, "3. Oars (all ships)/Show oars;3. Oars/Show oars", true);
    OarModelScale = Cfg.Bind("3. Oars and splashes", "Oar size", 1f,
      "Size multiplier for the oar model on every ship (each ship also has "
        + "its own size).", new AcceptableValueRange<float>(0.1f, 3f),
      false, null, "3. Oars (all ships)/Oar size;3. Oars/Oar model scale", true);
    StrokesPerSecond = Cfg.Bind("3. Oars and splashes", "Stroke rate", 0.55f,
      "Strokes per second at Easy stroke. Pull hard strokes faster.",
        new AcceptableValueRange<float>(0.1f, 2f),
      false, null, "3. Oars (all ships)/Stroke rate;3. Oars/Strokes per second", true);
    ShipUnderSail = Cfg.Bind("3. Oars and splashes", "Ship the oars under sail", false,
      "While the sail is up and the ship is moving, oars nobody is pulling slide in "
        + "out of sight; they come back out the moment someone rows or the ship slows. Off: they stay "
        + "where each ship's \"Oars at rest\" puts them. Live.", null,
      false, null, null, true);
    Splashes = Cfg.Bind("3. Oars and splashes", "Oar splashes", true,
      "Splash where each blade enters the water, and a smaller one as it lifts out.", null,
      false, null, "4. Splashes/Oar splashes;5. Splashes/Oar splashes", true);
    EntryEffects = Cfg.Bind("3. Oars and splashes", "Splash effects: blade enters", "vfx_water_surface_fish",
      "Comma-separated Valheim effects (visuals or sfx_ sounds) spawned where the "
        + "blade bites. Water-related names are listed in LogOutput.log under [Splash]. Live.", null,
      false, null, "4. Splashes/Effects on blade entry;5. Splashes/Extra effects on blade entry", true);
    ExitEffects = Cfg.Bind("3. Oars and splashes", "Splash effects: blade lifts out", "vfx_watersplash_bathtub",
      "Same, for when the blade lifts out. Live.", null,
      false, null, "4. Splashes/Effects on blade exit;5. Splashes/Extra effects on blade exit", true);

    HudOutboard = Cfg.Bind("4. Rower HUD", "Arrows: distance outboard", 0.2f,
      "How far past your oarlock (m) the rowing arrows float.",
        new AcceptableValueRange<float>(-3f, 3f),
      false, null, null, true);
    HudHeight = Cfg.Bind("4. Rower HUD", "Arrows: height", 0.2f,
      "Height (m) of the rowing arrows above your oarlock.",
        new AcceptableValueRange<float>(-2f, 4f),
      false, null, null, true);

    RowingSeatAnimations = Cfg.Bind("9. Advanced", "Rowing seat animations", "attach_sitship",
      "Seat animations that count as rowing seats (helm and mast holds use "
        + "others). Seats are listed in LogOutput.log per ship. Applies to newly loaded ships; all "
        + "players should match.", null,
      true, null, "0. Seats/Rowing seat animations", false);

    // Runs only after every global entry is bound.
    Cfg.PurgeOldSections();
  }

  /// <summary>
  /// Candidates are checked in order: the dll folder, BepInEx/scripts, then plugins/HeaveHo. The
  /// first folder holding any one of the three marker files wins. If only
  /// plugins/HeaveHo/oarIcon.png exists, that folder is returned. With no match the result is the
  /// dll folder, which can be "".
  /// </summary>
  private string AssetDir()
  {
    string dllDir = string.IsNullOrEmpty(Info.Location) ? "" : Path.GetDirectoryName(Info.Location) ?? "";
    // The assets may sit next to the dll, with the scripts/ tools, or in plugins/HeaveHo.
    List<string> candidates = new List<string>();
    if (dllDir != "") candidates.Add(dllDir);
    candidates.Add(Path.Combine(Paths.BepInExRootPath, "scripts"));
    candidates.Add(Path.Combine(Paths.PluginPath, "HeaveHo"));
    foreach (string dir in candidates)
    {
      foreach (string file in new[] { "oar.obj", "oarIcon.png", "heaveho" })
      {
        if (File.Exists(Path.Combine(dir, file)))
          return dir;
      }
    }

    return dllDir;
  }

  /// <summary>Preferred model: oar.obj in the asset folder, with its texture.
  /// Takes precedence over the bundle.</summary>
  private bool LoadOarObj()
  {
    // Recomputes the folder with AssetDir, which gives the same answer as the assetDir field.
    string path = Path.Combine(AssetDir(), "oar.obj");
    if (!File.Exists(path)) return false;
    try
    {
      OarMesh = ObjLoader.Load(path);
      OarMesh.name = "HeaveHo_Oar";
      OarTexture = ObjLoader.LoadTexture(path);
      Log.LogInfo($"Loaded custom oar from oar.obj ({OarMesh.vertexCount} verts, " +
        $"bounds {OarMesh.bounds.min} to {OarMesh.bounds.max}), " +
        "texture: " + (OarTexture ? OarTexture.name : "none found"));
      return true;
    }
    catch (Exception e)
    {
      Log.LogWarning("Couldn't load oar.obj: " + e.Message);
      // Resetting OarMesh keeps OarFor from wrapping a mesh that failed partway through loading.
      OarMesh = null;
      return false;
    }
  }

  /// <summary>
  /// Each of the three early returns leaves OarPrefab null, and placeholder oars are used instead.
  /// </summary>
  private void LoadOarBundle()
  {
    string path = Path.Combine(AssetDir(), "heaveho");
    if (!File.Exists(path))
    {
      Log.LogInfo("No 'heaveho' asset bundle next to the dll; using placeholder oars.");
      return;
    }

    AssetBundle bundle = AssetBundle.LoadFromFile(path);
    if (!bundle)
    {
      Log.LogWarning("Couldn't load 'heaveho' asset bundle (built with a different Unity version?). "
        + "Using placeholder oars.");
      return;
    }

    // The bundle is stored before the prefab lookup, so it is unloaded later even when the prefab
    // is missing.
    oarBundle = bundle;
    OarPrefab = bundle.LoadAsset<GameObject>("HeaveHo_Oar");
    if (!OarPrefab)
    {
      Log.LogWarning("Bundle has no prefab named 'HeaveHo_Oar'. Assets in bundle: " +
        string.Join(", ", bundle.GetAllAssetNames()) + ". Using placeholder oars.");
      return;
    }

    Log.LogInfo("Loaded custom oar model from 'heaveho'.");
  }

  /// <summary>The Drakkar rows from its sit_box seats by default.</summary>
  private static bool IsDrakkar(string ship) => ship == "VikingShip_Ashlands";

  /// <summary>
  /// Ship keys not listed here pass through unchanged. The result names config sections and model
  /// files, so changing a mapping moves both.
  /// </summary>
  internal static string DisplayName(string ship) => ship switch
  {
    "Karve" => "Karve",
    "VikingShip" => "Longship",
    "VikingShip_Ashlands" => "Drakkar",
    "Raft" => "Raft",
    _ => ship,
  };

  /// <summary>Per-ship section, named by the English ship so it reads the same in every language.</summary>
  private static string ShipSection(string ship) => "5. Ship: " + DisplayName(ship);

  /// <summary>Setting moved from one section into a ship's own section.</summary>
  private static string ShipFrom(string ship, string key, string? oldestKey = null) =>
    "6. Ship: " + DisplayName(ship) + "/" + key
      + (oldestKey != null ? ";3. Oars - " + ship + "/" + oldestKey : "");

  private static readonly Dictionary<string, ConfigEntry<string>> seatFilters = new Dictionary<string, ConfigEntry<string>>();

  /// <summary>
  /// The entry is bound on the first request for a ship and cached. Cfg.Save writes it to disk
  /// straight away.
  /// </summary>
  internal static ConfigEntry<string> GetSeatNameFilter(string ship)
  {
    if (!seatFilters.TryGetValue(ship, out ConfigEntry<string>? entry))
    {
      entry = Cfg.Bind(ShipSection(ship), "Rowing seat names", IsDrakkar(ship) ? "sit_box" : "",
        "Seat name prefixes that row on the " + DisplayName(ship) + " (e.g. sit_box). "
          + "Empty = all seats with a rowing animation. Applies to newly loaded ships; all players "
          + "should match.", null,
        true, 10, ShipFrom(ship, "Rowing seat names", "Rowing seat names"), false);
      seatFilters[ship] = entry;
      Cfg.Save(); // bound on demand, after the initial save
    }

    return entry;
  }

  /// <summary>Placement override: Fixed (one distance/height) or Per seat (measured from the
  /// rail beside each seat, for hulls whose benches span the beam). Per-ship like everything else.</summary>
  internal const string PlacementFixed = "Fixed";
  internal const string PlacementPerSeat = "Per seat";

  /// <summary>Measures a ship's oarlock distance and height, used when the hull profile has no
  /// fixed offsets.</summary>
  internal delegate bool OarlockMeasure(out float distance, out float height);

  /// <summary>
  /// For profiled ships only Visuals, Physics, Scale, ShowAtRest, PerSeatOutboard and PerSeatHeight
  /// are set. Placement, Outboard, Height and Spacing stay null. In that case PerSeatOutboard and
  /// PerSeatHeight are offsets from the profile's own placement.
  /// </summary>
  internal class ShipOarSettings
  {
    public ConfigEntry<float> Outboard;
    public ConfigEntry<float> Height;
    public ConfigEntry<string> Placement;
    public ConfigEntry<float> PerSeatHeight;
    public ConfigEntry<float> PerSeatOutboard;
    public ConfigEntry<float> Spacing;
    public ConfigEntry<float> Scale;
    public ConfigEntry<bool> Visuals, Physics, ShowAtRest;
  }

  private static readonly Dictionary<string, ShipOarSettings> shipSettings = new Dictionary<string, ShipOarSettings>();

  /// <summary>
  /// Returns the cached settings when present. Otherwise the method binds them, caches them, purges
  /// the two sections in ShipFrom's formats, saves, and logs the result.
  /// </summary>
  internal static ShipOarSettings GetShipSettings(string ship, OarlockMeasure measure)
  {
    if (shipSettings.TryGetValue(ship, out ShipOarSettings? settings)) return settings;
    ShipProfile? prof = ShipProfile.For(ship);
    bool preset = prof != null; // placement comes from the profile
    float defaultOutboard = DefaultOutboard, defaultHeight = DefaultHeight;
    string origin = "hand-tuned defaults";
    // The measure delegate is invoked only when its result can become the default. A Karve without
    // a profile keeps 1.1 m out and 0.5 m up.
    if (!preset && ship != "Karve" && measure(out float m, out float h))
    {
      defaultOutboard = m;
      defaultHeight = h;
      origin = "measured from the hull";
    }

    string section = ShipSection(ship), name = DisplayName(ship);
    settings = new ShipOarSettings
    {
      Visuals = Cfg.Bind(section, "Oar visuals", true,
        "Show oars and splashes on the " + name + ". Live.", null,
        false, 100, ShipFrom(ship, "Oar visuals", "Oar visuals"), true),
      Physics = Cfg.Bind(section, "Oar physics", true,
        "Seated rowers push and turn the " + name + " and spend stamina. Off = cosmetic "
          + "rowing. Both off = ordinary seats. Live.", null,
        false, 99, ShipFrom(ship, "Oar physics", "Oar physics"), false),
      Scale = Cfg.Bind(section, "Oar size", 1f,
        "Oar size on the " + name + ", on top of the all-ships size. Live.",
          new AcceptableValueRange<float>(0.5f, 3f),
        false, 98, ShipFrom(ship, "Oar size", "Oar size"), true),
      ShowAtRest = Cfg.Bind(section, "Oars at rest", true,
        prof != null && prof.StowAlongHull
            ? "Leave the " + name + "'s oars out, stowed along the hull, when nobody is rowing them. "
              + "Off: an oar slides out when its rower starts and back in when they stop. Live."
            : "Leave the " + name + "'s oars out, level through their ports, when nobody is rowing them. "
              + "Off: an oar slides out of its port when its rower starts and back in when they stop, so "
              + "the ship keeps its own shape. Live.", null,
        false, 97, null, true)
    };
    // Profiled hulls still get the position tuning, but relative to their built-in offsets
    // rather than as replacements.
    if (preset)
    {
      settings.PerSeatOutboard = Cfg.Bind(section, "Oar position: out", 0f,
        "Move every oar outward (+) or inward (-) from where the hull puts it (m). Live.",
          new AcceptableValueRange<float>(-1f, 1f),
        false, 80, ShipFrom(ship, "Oar position: out"), false);
      settings.PerSeatHeight = Cfg.Bind(section, "Oar position: up", 0f,
        "Move every oar up (+) or down (-) from where the hull puts it (m). Live.",
          new AcceptableValueRange<float>(-1f, 1f),
        false, 79, ShipFrom(ship, "Oar position: up"), false);
      // Caching happens before the purge and save, so a second call returns this same object.
      shipSettings[ship] = settings;
      Cfg.PurgeSection("6. Ship: " + name);
      Cfg.PurgeSection("3. Oars - " + ship);
      Cfg.Save();
      // prof is non-null here, because preset was computed from it.
      Log.LogInfo($"[{ship}] '{section}': visuals " + (settings.Visuals.Value ? "on" : "off")
        + ", physics " + (settings.Physics.Value ? "on" : "off")
        + ", " + (prof!.Fitting ? "oars in oarlocks on the gunwale" : "oars through the hull's oar ports")
        + $", size {settings.Scale.Value:F2}");
      return settings;
    }

    settings.Placement = Cfg.Bind(section, "Oarlock placement", PlacementFixed,
      "Fixed: one distance and height for every bench. Per seat: the rail is measured "
        + "beside each seat (for hulls whose benches span the beam). Applies to newly loaded ships.",
        new AcceptableValueList<string>(PlacementFixed, PlacementPerSeat),
      false, 90, ShipFrom(ship, "Oarlock placement", "Oarlock placement"), false);
    // Measured defaults are rounded to two decimals, so 1.2346 is stored as 1.23.
    settings.Outboard = Cfg.Bind(section, "Fixed: distance from centerline", (float)Math.Round(defaultOutboard, 2),
      "Fixed placement: oar pivot distance (m) from the centerline. Default " + origin
        + ". Live.", new AcceptableValueRange<float>(0f, 10f),
      false, 89, ShipFrom(ship, "Fixed: distance from centerline", "Oarlock distance from centerline"), false);
    settings.Height = Cfg.Bind(section, "Fixed: height above seat", (float)Math.Round(defaultHeight, 2),
      "Fixed placement: oar pivot height (m) above the benches. Default " + origin
        + ". Live.", new AcceptableValueRange<float>(-2f, 4f),
      false, 88, ShipFrom(ship, "Fixed: height above seat", "Oarlock height above seat"), false);
    settings.PerSeatOutboard = Cfg.Bind(section, "Per seat: distance from rail", 0f,
      "Per seat placement: move every oarlock outward (+) or inward (-) from the "
        + "measured rail (m). Live.", new AcceptableValueRange<float>(-3f, 3f),
      false, 80, ShipFrom(ship, "Per seat: distance from rail", "Per seat: distance from rail"), false);
    settings.PerSeatHeight = Cfg.Bind(section, "Per seat: height above rail", 0.05f,
      "Per seat placement: height (m) above the measured rail. Live.",
        new AcceptableValueRange<float>(-2f, 2f),
      false, 79, ShipFrom(ship, "Per seat: height above rail", "Per seat: height above rail"), false);
    settings.Spacing = Cfg.Bind(section, "Per seat: oar spacing", 1f,
      "Per seat placement: fore-aft gap (m) between oars of rowers sharing one "
        + "bench. Live.", new AcceptableValueRange<float>(0f, 3f),
      false, 78, ShipFrom(ship, "Per seat: oar spacing", "Per seat: oar spacing"), false);

    shipSettings[ship] = settings;
    Cfg.PurgeSection("6. Ship: " + name);
    Cfg.PurgeSection("3. Oars - " + ship);
    Cfg.Save();
    Log.LogInfo($"[{ship}] '{section}': visuals " + (settings.Visuals.Value ? "on" : "off")
      + ", physics " + (settings.Physics.Value ? "on" : "off")
      + $", placement {settings.Placement.Value}, {settings.Outboard.Value:F2} m out, "
      + $"{settings.Height.Value:F2} m up, size {settings.Scale.Value:F2}"
      + $" (fixed default {origin}: {defaultOutboard:F2} / {defaultHeight:F2})");
    return settings;
  }

  /// <summary>
  /// Advances the synced settings once per frame.
  /// </summary>
  private void Update() => Synced?.Update();

  private void OnDestroy()
  {
    // The patches are removed before the ships and models are torn down.
    harmony?.UnpatchSelf();
    Synced?.Dispose();
    Translations.Unload();
    RowerHud.Unload();
    RowingShip.DestroyAll();
    foreach (OarModel? model in shipOars.Values)
    {
      // Wrappers around the shared OarMesh/OarTexture are skipped here, so the shared mesh and
      // texture are destroyed only once, below.
      if (model is null || model.Mesh == OarMesh) continue;
      Destroy(model.Mesh);
      if (model.Texture) Destroy(model.Texture);
    }

    shipOars.Clear();
    foreach (OarModel? model in shipFittings.Values)
    {
      if (model is null) continue;
      Destroy(model.Mesh);
      if (model.Texture) Destroy(model.Texture);
    }

    shipFittings.Clear();
    // The per-ship entries belong to this plug-in's config file; a reload binds them anew.
    seatFilters.Clear();
    shipSettings.Clear();
    if (OarMesh) Destroy(OarMesh);
    if (OarTexture) Destroy(OarTexture);
    OarMesh = null;
    OarTexture = null;
    OarPrefab = null;
    // Unload(true) also destroys objects loaded from the bundle, such as OarPrefab.
    if (oarBundle) oarBundle.Unload(true);
    oarBundle = null;
  }

  /// <summary>
  /// The parsed array is cached against the raw text and rebuilt only when the setting changes.
  /// </summary>
  private static string? cachedBonusText;
  private static float[] cachedBonuses = [];

  /// <summary>
  /// Unparsable parts are dropped and negative values are clamped to 0. An index past the end
  /// returns the last value, and an empty list gives 0. With the default text, index 0 gives 0.25
  /// and index 9 gives 0.05. The index is expected to be zero or more.
  /// </summary>
  internal static float RowerBonus(int index)
  {
    string text = RowerBonuses.Value;
    if (text != cachedBonusText)
    {
      List<float> values = [];
      foreach (string part in text.Split(','))
      {
        if (float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out float v))
          values.Add(Mathf.Max(0f, v));
      }

      cachedBonuses = values.ToArray();
      cachedBonusText = text;
    }

    if (cachedBonuses.Length == 0) return 0f;
    return cachedBonuses[Mathf.Min(index, cachedBonuses.Length - 1)];
  }
}

[HarmonyLib.HarmonyPatch(typeof(Ship), "Awake")]
static class ShipAwakePatch
{
  /// <summary>
  /// Runs after every Ship.Awake. The check avoids a second component on ships that Plugin.Awake
  /// already fitted.
  /// </summary>
  static void Postfix(Ship __instance)
  {
    if (!__instance.GetComponent<RowingShip>()) __instance.gameObject.AddComponent<RowingShip>();
  }
}

/// <summary>For the local player at a rowing seat, forward/back input becomes a rowing gear
/// instead of moving the player.</summary>
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
static class PlayerSetControlsPatch
{
  /// <summary>
  /// __0 is the movement vector passed to SetControls. Only z is read as the gear input. Zeroing
  /// the whole vector also stops sideways movement for the local player while LocalRowingShip is
  /// set.
  /// </summary>
  static void Prefix(Player __instance, ref Vector3 __0)
  {
    if (__instance != Player.m_localPlayer) return;
    RowingShip? shipState = RowingShip.LocalRowingShip;
    if (shipState == null) return;
    shipState.HandleGearInput(__0.z);
    __0 = Vector3.zero;
  }
}
