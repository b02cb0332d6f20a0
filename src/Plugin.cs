/*
 * Loads the mod as a BepInEx plugin and holds the state every other part of it reads. Awake binds
 * all settings as static config entries, then cleans and migrates the config file, picks the
 * starting view and installs the Harmony patches of the camera, aiming, crosshair and related
 * parts. One SettingChanged listener marks the viewmodel and the crosshair for a redraw whenever
 * any entry changes. Update runs the per-frame ticks first and only then reads the view, camera
 * mode, toggle and shoulder keys, and only while the game takes input. Small helpers for key
 * checks, HUD messages, comma lists and guarded patching serve the rest of the mod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VelraVia
{
    /// <summary>
    /// Standalone replacement for DranezaThirdPersonShooter: the third person camera, aiming with the
    /// block button, the shooter feel, and a first person view with a crossbow that is drawn in
    /// front of the camera. The old plugin should not run next to this dll, as two camera mods
    /// fight over the camera.
    /// Optional: DranezaCombatFeel for the hit feel, Camera Tweaks for the field of view and the
    /// zoom distance, treextr.pathofvalheiman and pathofbumin.fixes for their extra crossbows.
    /// </summary>
    [BepInPlugin(Guid, "VelraVia", Version)]
    [BepInDependency(CombatFeelGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CameraTweaksGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ValheimanGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DranezaFixesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(HunterLegacyGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id created in Awake, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string Guid = "draneza.camera";
        public const string Version = "1.4.1";
        /// <summary>
        /// Revision of the default values this build writes into "Settings version".
        /// MoveOldDefaults runs one step for each revision above the stored one and then stores
        /// this number, so a new step plus a higher number migrates an existing file once.
        /// </summary>
        private const int SettingsRevision = 3;

        /// <summary>
        /// Only used to warn at startup when that plugin is loaded as well. The file name
        /// CopyOldSettings reads is the same text followed by ".cfg".
        /// </summary>
        internal const string OldTpsGuid = "draneza.thirdpersonshooter";
        /// <summary>
        /// Every GUID below is a soft dependency in the attributes above, so BepInEx loads those
        /// plugins first when they are present and loads this one without them.
        /// </summary>
        internal const string DranezaFixesGuid = "pathofbumin.fixes";
        internal const string ValheimanGuid = "treextr.pathofvalheiman";
        internal const string CameraTweaksGuid = "Searica.Valheim.CameraTweaks";
        internal const string HunterLegacyGuid = "Dreanegade.Hunter_Legacy";
        internal const string CombatFeelGuid = "draneza.combatfeel";

        /// <summary>
        /// Set first in Awake, so the other static parts of the mod can log through it from then
        /// on.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> StartFirstPerson;
        /// <summary>
        /// Cycle camera mode key writes this entry at runtime, which also raises the config's
        /// SettingChanged event.
        /// </summary>
        internal static ConfigEntry<CameraMode> Mode;
        internal static ConfigEntry<RangedCameraMode> RangedMode;
        internal static ConfigEntry<float> RangedZoom;
        internal static ConfigEntry<bool> CenterWhileBuilding;
        /// <summary>
        /// Stored revision of the default values. Read by MoveOldDefaults and set to
        /// SettingsRevision after a migration or on a new file.
        /// </summary>
        internal static ConfigEntry<int> SettingsVersion;

        // Keys
        internal static ConfigEntry<KeyboardShortcut> FirstPersonKey;
        internal static ConfigEntry<bool> ScrollSwitchesView;
        internal static ConfigEntry<KeyboardShortcut> PointAimKey;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<KeyboardShortcut> CycleKey;
        internal static ConfigEntry<KeyboardShortcut> ShoulderKey;
        internal static ConfigEntry<KeyboardShortcut> LeanLeftKey;
        internal static ConfigEntry<KeyboardShortcut> LeanRightKey;

        // Third-person shoulder camera
        internal static ConfigEntry<ShoulderSide> Shoulder;
        internal static ConfigEntry<float> SideOffset, HeightOffset, DynamicNear, DynamicFar;
        internal static ConfigEntry<bool> AutoSwap;
        internal static ConfigEntry<float> BlendTime, ZoomSmoothing;

        // Aim
        internal static ConfigEntry<bool> RightClickAims;
        internal static ConfigEntry<AimButtonMode> AimButton;
        internal static ConfigEntry<bool> AimWithStaffs;
        internal static ConfigEntry<float> AimDistance, AimSide, AimHeight, AimZoom;
        internal static ConfigEntry<float> AimInTime, AimOutTime, AimSensitivity, AimMoveSpeed;
        internal static ConfigEntry<SprintRule> SprintWhileAiming;
        internal static ConfigEntry<bool> JumpDodges, FaceCrosshair, AimPose;
        internal static ConfigEntry<float> DrawZoom;
        internal static ConfigEntry<bool> AimBodyPitch;
        internal static ConfigEntry<float> AimPitchLimit, AimPitchStrength;
        internal static ConfigEntry<bool> BowStringPull;
        internal static ConfigEntry<bool> DropCompensation;
        internal static ConfigEntry<float> AimedSpread, CrossbowAimedSpread;
        internal static ConfigEntry<bool> CrossbowStrafing, CrossbowStrafeSteps;

        // Feel
        internal static ConfigEntry<float> SprintFov, ShotKick;
        internal static ConfigEntry<bool> CrossbowPushback, CrossbowShotKick, ShotsToCrosshair;
        internal static ConfigEntry<float> CollisionRadius, WallRecoverTime;

        // Mount
        internal static ConfigEntry<bool> MountCamera;
        internal static ConfigEntry<float> MountZoom, MountHeight, MountBounceSmoothing, MountFollowTime;
        internal static ConfigEntry<float> MountSpeedDistance, MountFov;

        // First person
        internal static ConfigEntry<float> FpFov, FpAimZoom, FpAimInTime, FpAimOutTime, FpAimSensitivity;
        internal static ConfigEntry<float> FpEyeHeight, FpEyeForward, FpNearClip, FpHeadSmoothing;
        internal static ConfigEntry<float> FpCameraBob, FpLandingDip, FpShake;
        internal static ConfigEntry<bool> FpOwnShadow, FpEmoteThird, FpBuildThird, FpNoDepthOfField;
        internal static ConfigEntry<bool> LeanEnabled, LeanOnlyAiming;
        internal static ConfigEntry<float> LeanDistance, LeanAngle, LeanTime;

        // First person weapon
        internal static ConfigEntry<bool> VmEnabled, VmArms;
        internal static ConfigEntry<float> VmFov;
        /// <summary>
        /// Text settings of the form "right, up, forward"; Vector turns that form into a Vector3,
        /// with missing or unreadable parts as 0.
        /// </summary>
        internal static ConfigEntry<string> VmOffset, VmArmsOffset;
        internal static ConfigEntry<float> VmSmoothness, VmSway, VmSwaySmoothing, VmBob, VmAimBob;
        internal static ConfigEntry<bool> VmFootSync;
        internal static ConfigEntry<float> VmShotFeel, VmReloadMotion, VmSprintPose;
        internal static ConfigEntry<float> VmJump, VmRecoil, VmIdle;
        internal static ConfigEntry<bool> VmWallPull;
        internal static ConfigEntry<float> VmPointCant;
        internal static ConfigEntry<bool> VmReceiveShadows, VmParticles;
        /// <summary>
        /// A change to this entry, to VmParticles or to VmReceiveShadows makes OnSettingChanged ask
        /// for the full viewmodel rebuild, not only a redraw.
        /// </summary>
        internal static ConfigEntry<string> VmItemRotations;

        // First person crossbow pose
        internal static ConfigEntry<float> XbSize, XbAimHeight, XbAimDistance, XbAimSide, XbAimTilt, XbAimSize, XbFingerCurl;
        /// <summary>
        /// Comma lists read as text; Numbers reads lists of this form and leaves any place that
        /// does not parse at 0.
        /// </summary>
        internal static ConfigEntry<string> XbHipPose, XbSprintPose, XbRightHand, XbLeftHand;

        // Crosshair and hit marker
        internal static ConfigEntry<CrosshairUse> XhUse;
        internal static ConfigEntry<CrosshairStyle> XhStyle, XhAimStyle;
        internal static ConfigEntry<Color> XhColor;
        internal static ConfigEntry<float> XhOpacity, XhSize, XhThickness, XhGap, XhDot, XhCircle;
        internal static ConfigEntry<bool> XhOutline;
        internal static ConfigEntry<Color> XhOutlineColor;
        internal static ConfigEntry<float> XhOutlineThickness;
        internal static ConfigEntry<bool> XhDynamic;
        internal static ConfigEntry<float> XhSpread;
        internal static ConfigEntry<bool> XhHideSprint, XhHitMarker;
        internal static ConfigEntry<Color> XhHitColor, XhKillColor;
        internal static ConfigEntry<float> XhHitSize;
        internal static ConfigEntry<bool> XhScale;

        // Camera zoom and field of view
        internal static ConfigEntry<float> TpsFov, MaxDistance, ZoomSpeed;
        internal static ConfigEntry<float> ShipZoom, ShipMaxDistance;
        internal static ConfigEntry<bool> ShipZoomOnDeck;

        /// <summary>Toggle key was pressed this session: the TPS camera is off, but aiming works.</summary>
        internal static bool UserOff;

        /// <summary>
        /// Null until Awake reaches the patching step, which is why OnDestroy checks it before
        /// unpatching.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Display order handed to each setting as it is bound. It drops by one per Bind, so the
        /// first setting bound gets 2000 and every later one a lower number.
        /// </summary>
        private int _order = 2000;

        /// <summary>
        /// Start-up order matters here: bind, drop orphaned entries, then either import the old
        /// plugin's settings into a new file or migrate defaults in an existing one, and only after
        /// that listen for changes and patch the game.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            // Checked before BindAll, since binding the entries can write the config file, and
            // after that a new file could no longer be told apart from an existing one.
            bool fresh = !File.Exists(Config.ConfigFilePath);

            BindAll();
            // Runs after BindAll, so only file entries that no bound setting took up are still
            // orphaned when it looks at them.
            DropOldEntries();
            if (fresh)
            {
                // A new file only: values from the old plugin's file replace the defaults just
                // bound.
                CopyOldSettings();
                // Set after the copy, so a "Settings version" value brought over from the old file
                // is overwritten. Also keeps MoveOldDefaults from touching these values on the
                // next start.
                SettingsVersion.Value = SettingsRevision;
            }
            else
            {
                // An existing file: only values still at a default of an older revision move to
                // the new default.
                MoveOldDefaults();
            }

            // The starting view comes from the setting; the first person key and the mouse wheel
            // change it while playing.
            FpsCamera.Wanted = StartFirstPerson.Value;

            // Subscribed after the copy and the migration, so the values written there do not
            // trigger viewmodel or crosshair redraws during start-up.
            Config.SettingChanged += OnSettingChanged;

            _harmony = new Harmony(Guid);
            // Each part installs its own patches on the one Harmony instance, so all of them share
            // the same id and are removed together.
            TpsCamera.Apply(_harmony);
            FpsCamera.Apply(_harmony);
            Aiming.Apply(_harmony);
            HitMarker.Apply(_harmony);
            Recoil.Apply(_harmony);
            AimPitch.Apply(_harmony);
            Crosshair.Apply(_harmony);
            StrafeLegs.Apply(_harmony);

            // Only a warning: both plugins still run, and the camera conflict described in the
            // message stays.
            if (Loaded(OldTpsGuid))
                Log.LogWarning("DranezaThirdPersonShooter is still installed. Remove it: VelraVia " +
                               "replaces it, and two camera mods fight over the camera.");
            Log.LogInfo($"VelraVia {Version} is ready. View {(FpsCamera.Wanted ? "first person" : "third person")}, " +
                        $"camera mode {Mode.Value}, first person key {FirstPersonKey.Value}.");
        }

        /// <summary>
        /// One .cfg listener: the viewmodel is marked for a rebuild (with its item setup when the
        /// item rotations, particles or shadows changed), and the crosshair redraws.
        /// </summary>
        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // A null event or a null ChangedSetting counts as "unknown" and takes the full rebuild
            // path below.
            var changed = (e == null) ? null : e.ChangedSetting;
            bool rebuild = changed == null || changed == VmItemRotations || changed == VmParticles
                         || changed == VmReceiveShadows;
            Viewmodel.MarkDirty(rebuild);
            Crosshair.MarkDirty();
        }

        // ---------------------------------------------------------------------
        // Updated defaults and old settings
        // ---------------------------------------------------------------------

        /// <summary>
        /// Settings changed defaults between versions. A value still at its old default moves to
        /// the new default; anything changed by hand is kept. <see cref="Same"/> compares numbers,
        /// so the value written by an older dll compares equal too.
        /// </summary>
        private void MoveOldDefaults()
        {
            // Already at or above this build's revision: nothing to move, and the file is not
            // saved again.
            if (SettingsVersion.Value >= SettingsRevision)
                return;

            // Counts the entries actually reset, for the log line below.
            int moved = 0;
            // Defaults changed in revision 2: the camera bob and the head smoothing.
            if (SettingsVersion.Value < 2)
            {
                moved += Move(FpCameraBob, "0.5");
                moved += Move(FpHeadSmoothing, "0.12");
            }
            // Revision 3: both movements are filtered out while walking; the view made tiny steps
            // and the crossbow swung much too much with every step.
            if (SettingsVersion.Value < 3)
            {
                moved += Move(FpCameraBob, "0.15");
                moved += Move(VmBob, "0.8");
            }
            // Stored even when no value moved, so the steps above run once per file.
            SettingsVersion.Value = SettingsRevision;
            Config.Save();

            Log.LogInfo($"Settings moved to version {SettingsRevision}: {moved} values that still " +
                        "had the old defaults now use the new ones.");
        }

        /// <summary>
        /// Returns 1 and resets the entry to its current default when its serialized value equals
        /// oldDefault as Same reads it, otherwise returns 0 and changes nothing.
        /// </summary>
        private static int Move(ConfigEntryBase entry, string oldDefault)
        {
            if (entry == null || !Same(entry.GetSerializedValue(), oldDefault))
                return 0;
            // Writing BoxedValue goes through the entry's own setter, so the default is applied as
            // if set by hand.
            entry.BoxedValue = entry.DefaultValue;
            return 1;
        }

        /// <summary>Equal as numbers where both list entries parse, as text otherwise.</summary>
        private static bool Same(string a, string b)
        {
            if (a == null || b == null)
                return false;

            // Pose lists such as "0.11, -0.14, 0.34" compare place by place; a single number is a
            // list of one.
            string[] left = a.Split(','), right = b.Split(',');
            if (left.Length != right.Length)
                return false;

            for (int i = 0; i < left.Length; i++)
            {
                // Invariant culture reads the dot as the decimal sign whatever the system locale
                // is, matching how the entries are written.
                float la, lb;
                bool numberL = float.TryParse(left[i].Trim(), NumberStyles.Float,
                                              CultureInfo.InvariantCulture, out la);
                bool numberR = float.TryParse(right[i].Trim(), NumberStyles.Float,
                                              CultureInfo.InvariantCulture, out lb);
                if (numberL && numberR)
                {
                    // The tolerance absorbs the rounding between how different builds write the
                    // same float, so a stored 0.12 still matches "0.12".
                    if (Mathf.Abs(la - lb) > 0.0005f)
                        return false;
                }
                else if (left[i].Trim() != right[i].Trim())
                {
                    // One place that differs as text, or one side that is a number while the other
                    // is not, makes the whole value differ.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Settings that are gone or moved to DranezaCombatFeel stay in the .cfg as unknown entries
        /// and keep being carried in the file. They are removed from the file once.
        /// Other mods' sections are kept.
        /// </summary>
        private void DropOldEntries()
        {
            try
            {
                // Looked up by name with public and non-public flags, so it is found whatever its
                // access level is.
                var info = typeof(ConfigFile).GetProperty("OrphanedEntries",
                                                          BindingFlags.Public | BindingFlags.NonPublic
                                                          | BindingFlags.Instance);
                var orphaned = (info == null) ? null
                    : info.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
                // An empty dictionary also returns early, so files without leftovers are not saved
                // again.
                if (orphaned == null || orphaned.Count == 0)
                    return;

                var old = new List<ConfigDefinition>();
                // Only the sections and keys named below are taken; orphaned entries of any other
                // section stay in the file.
                foreach (var definition in orphaned.Keys)
                {
                    string section = definition.Section, key = definition.Key;
                    // The impact section is only dropped while the combat feel plugin reports
                    // itself ready, so its values stay in the file when that plugin is not
                    // running.
                    if (section == "12 - Hit Effects"                                  // whole section moved
                        || section == "10 - Viewmodel Poses"                           // whole section moved
                        || (section == "06 - Impact" && CombatFeelReady())             // moved when Combat Feel is here
                        || (section == "08 - First Person" && key == "Bow aim field of view")
                        || (section == "09 - Viewmodel"
                            && (key == "Viewmodel size" || key == "Show off-hand item"
                                || key == "Crossbow iron sights"
                                || key == "Melee follows attack animations"
                                || key == "Attack view height" || key == "Attack view distance"
                                || key == "Second hand on two-handed weapons"
                                || key == "Crossbow sights below center"
                                || key == "Crossbow sights right of center")))
                        old.Add(definition);
                }
                if (old.Count == 0)
                    return;

                // Collected first and removed in a second loop, because removing keys while the
                // foreach walks the dictionary would break the enumeration.
                foreach (var definition in old)
                    orphaned.Remove(definition);
                // Saving writes the file from the entries still known, so the removed definitions
                // disappear from the .cfg.
                Config.Save();
                Log.LogInfo($"Removed {old.Count} settings of features that are gone or moved to " +
                            "DranezaCombatFeel from the config file.");
            }
            catch (Exception ex)
            {
                // Any failure, such as a changed property type, only logs a warning; start-up
                // continues with the leftovers still in the file.
                Log.LogWarning("Could not remove old settings from the config file: " + ex.Message);
            }
        }

        private static bool Loaded(string guid)
        {
            // Chainloader.PluginInfos is keyed by GUID and lists the plugins BepInEx has loaded.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid);
        }

        /// <summary>
        /// True only when the combat feel plugin is loaded and its static Ready field holds true. A
        /// missing type, a missing field or a value that is not a bool gives false.
        /// </summary>
        private static bool CombatFeelReady()
        {
            if (!Loaded(CombatFeelGuid))
                return false;
            var plugin = AccessTools.TypeByName("DranezaCombatFeel.Plugin");
            var ready = (plugin == null) ? null : AccessTools.Field(plugin, "Ready");
            // GetValue with a null instance reads the static field.
            object value = (ready == null) ? null : ready.GetValue(null);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Clears the static state of the hit marker, the first person camera and the strafe legs,
        /// then removes every patch made under this plugin's Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            HitMarker.Clear();
            FpsCamera.Shutdown();
            StrafeLegs.Shutdown();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Wraps Config.Bind with a description that carries the given range and a display order;
        /// range may be null for settings with no limits.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
                                       AcceptableValueBase range)
        {
            ConfigurationManagerAttributes attributes;
            // Post-decrement: this entry gets the current number, the next one a number lower by
            // one, so the settings list keeps the order in which BindAll binds them.
            attributes = new ConfigurationManagerAttributes { Order = _order-- };
            return Config.Bind(section, key, value, new ConfigDescription(description, range, attributes));
        }

        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
        {
            return Bind(section, key, value, description, null);
        }

        /// <summary>
        /// Inclusive float limits handed to BepInEx, which keeps bound values of the entry inside
        /// them.
        /// </summary>
        private static AcceptableValueRange<float> Range(float min, float max)
        {
            return new AcceptableValueRange<float>(min, max);
        }

        /// <summary>
        /// Binds every setting in display order; the sections are numbered so they sort in that
        /// order. Only the three zoom entries get a listener of their own at the end; all other
        /// changes reach OnSettingChanged through the config file's event.
        /// </summary>
        private void BindAll()
        {
            Enabled = Bind("01 - General", "Enabled", true,
                           "Turns the whole mod on or off. Off: Valheim's own camera, and the block " +
                           "button blocks with bows again.");
            StartFirstPerson = Bind("01 - General", "Start in first person", false,
                                    "The view the game starts in. The first person key (and the mouse wheel) " +
                                    "switch between first and third person while you play.");
            Mode = Bind("01 - General", "Camera mode", CameraMode.Dynamic,
                        "Third person. Dynamic: zoomed out, the character stands in the middle of the " +
                        "screen; zoomed in, the camera moves over the shoulder. Shoulder: always over the " +
                        "shoulder. Centered: the character always stands in the middle, only aiming moves " +
                        "over the shoulder. Vanilla: Valheim's own camera, only aiming moves over the shoulder.");
            RangedMode = Bind("01 - General", "Camera mode with bow or crossbow", RangedCameraMode.Shoulder,
                              "Third person. The camera switches to this mode by itself while a bow or " +
                              "crossbow is in hand, and back when you put it away. SameAsCameraMode: no switch.");
            // 0 is inside the range on purpose: it means keep your own zoom, as the description
            // says.
            RangedZoom = Bind("01 - General", "Bow and crossbow zoom", 3.2f,
                              "Third person. Camera distance in meters when a bow or crossbow comes into " +
                              "hand. Your own zoom comes back when you put it away. If you zoom while it is " +
                              "in hand, that distance is kept for the rest of the session. 0: keep your zoom.",
                              Range(0f, 10f));
            CenterWhileBuilding = Bind("01 - General", "Centered while building", true,
                                       "Third person. With the hammer, hoe or cultivator in build mode, the " +
                                       "character stands in the middle, as in Valheim.");
            // Default 1 also covers an existing file from a build without this key: it counts as
            // revision 1, so MoveOldDefaults runs every step for it.
            SettingsVersion = Bind("01 - General", "Settings version", 1,
                                   "Set by the mod when it updates default values. Leave it as it is.");

            FirstPersonKey = Bind("02 - Keys", "First person key", new KeyboardShortcut(KeyCode.V),
                                  "Switches between first and third person. First person is for crossbows " +
                                  "only: with anything else in hand the view stays in third person and comes " +
                                  "back to first person when you take a crossbow out. Ignored while riding, " +
                                  "because the mount camera is third person.");
            ScrollSwitchesView = Bind("02 - Keys", "Mouse wheel switches view", true,
                                      "With a crossbow in hand, third person zoomed all the way in, one more " +
                                      "turn of the wheel goes to first person; in first person, turning the " +
                                      "wheel out goes back.");
            PointAimKey = Bind("02 - Keys", "Point aim key", new KeyboardShortcut(KeyCode.Mouse2),
                               "First person, while aiming: switches between aiming straight and point aim " +
                               "(the crossbow tilted to the side, a wider view).");
            LeanLeftKey = Bind("02 - Keys", "Lean left key", new KeyboardShortcut(KeyCode.Q),
                               "First person: hold to lean left around a corner. Only works with Lean turned " +
                               "on in 08 - First Person.");
            LeanRightKey = Bind("02 - Keys", "Lean right key", new KeyboardShortcut(KeyCode.E),
                                "First person: hold to lean right around a corner. E is also Valheim's use " +
                                "key; pick another key if that gets in the way.");
            ToggleKey = Bind("02 - Keys", "Toggle key", new KeyboardShortcut(KeyCode.Alpha0),
                             "Third person: turns the shoulder camera off and on for this session. Off: " +
                             "Valheim's camera; aiming still works.");
            // Shares its main key with the Toggle key below and only adds Left Shift; Update
            // checks this shortcut first, because Pressed would also accept Shift+0 as the Toggle
            // key.
            CycleKey = Bind("02 - Keys", "Cycle camera mode key",
                            new KeyboardShortcut(KeyCode.Alpha0, KeyCode.LeftShift),
                            "Third person: moves to the next camera mode: Dynamic, Shoulder, Centered, Vanilla.");
            ShoulderKey = Bind("02 - Keys", "Switch shoulder key", new KeyboardShortcut(KeyCode.Alpha9),
                               "Third person: moves the camera to the other shoulder.");

            Shoulder = Bind("03 - Shoulder", "Shoulder", ShoulderSide.Right,
                            "The shoulder the camera looks over.");
            SideOffset = Bind("03 - Shoulder", "Side offset", 0.45f,
                              "Meters the camera moves to the side over the shoulder (Shoulder mode, and " +
                              "Dynamic mode zoomed in).", Range(0f, 1.5f));
            HeightOffset = Bind("03 - Shoulder", "Height offset", 0.1f,
                                "Meters the camera moves up over the shoulder. Negative moves it down.",
                                Range(-0.5f, 1f));
            DynamicNear = Bind("03 - Shoulder", "Dynamic full shoulder distance", 3f,
                               "Dynamic mode: up to this camera distance in meters the camera is fully over the shoulder.",
                               Range(1f, 15f));
            DynamicFar = Bind("03 - Shoulder", "Dynamic centered distance", 7f,
                              "Dynamic mode: from this camera distance in meters the character stands in " +
                              "the middle. Between the two the camera slides over.", Range(1.5f, 20f));
            AutoSwap = Bind("03 - Shoulder", "Switch shoulder near walls", true,
                            "When a wall leaves no room on the chosen side, the camera moves to the other " +
                            "shoulder and comes back once there is room.");
            BlendTime = Bind("03 - Shoulder", "Blend time", 0.25f,
                             "Seconds the camera takes to slide between places, for example when you switch shoulders or change mode.",
                             Range(0.02f, 1.5f));
            ZoomSmoothing = Bind("03 - Shoulder", "Zoom smoothing", 0.12f,
                                 "Seconds the camera takes to follow the mouse wheel zoom. 0: instant, as in Valheim.",
                                 Range(0f, 1f));

            RightClickAims = Bind("04 - Aim", "Right click aims", true,
                                  "With a bow or crossbow in hand, the block button (right click) aims " +
                                  "instead of blocking: the view zooms, the character turns to the " +
                                  "crosshair and walks slower; in first person the crossbow comes up to " +
                                  "the aim pose. Left click still draws and shoots. Off: the block button " +
                                  "blocks, as in Valheim.");
            AimButton = Bind("04 - Aim", "Aim button", AimButtonMode.Hold,
                             "Hold: aim while the button is held. Toggle: one press starts aiming, the next ends it.");
            AimWithStaffs = Bind("04 - Aim", "Aim with magic staffs", false,
                                 "Elemental magic staffs that shoot projectiles aim with the block button too.");
            AimDistance = Bind("04 - Aim", "Aim distance", 1.6f,
                               "Third person. Camera distance in meters behind the shoulder while aiming.",
                               Range(0.6f, 5f));
            AimSide = Bind("04 - Aim", "Aim side offset", 0.6f,
                           "Third person. Meters the camera moves to the side while aiming.", Range(0f, 1.5f));
            AimHeight = Bind("04 - Aim", "Aim height offset", 0.15f,
                             "Third person. Meters the camera moves up while aiming. Negative moves it down.",
                             Range(-0.5f, 1f));
            AimZoom = Bind("04 - Aim", "Aim field of view", 0.8f,
                           "Third person. Field of view while aiming, as a share of the normal one. Lower " +
                           "zooms in more. 1: no zoom.", Range(0.4f, 1f));
            AimInTime = Bind("04 - Aim", "Aim in time", 0.16f,
                             "Third person. Seconds the camera takes to move into the aim view.", Range(0.02f, 1f));
            AimOutTime = Bind("04 - Aim", "Aim out time", 0.22f,
                              "Third person. Seconds the camera takes to move back out of the aim view.",
                              Range(0.02f, 1f));
            AimSensitivity = Bind("04 - Aim", "Aim mouse sensitivity", 0.65f,
                                  "Third person. Mouse and stick sensitivity while aiming, as a share of the normal one.",
                                  Range(0.1f, 1f));
            AimMoveSpeed = Bind("04 - Aim", "Aim movement speed", 0.55f,
                                "Movement speed while aiming, as a share of your normal jog speed. Equipment, " +
                                "status effects, food, skills and other speed modifiers still apply on top of it.",
                                Range(0.2f, 1f));
            SprintWhileAiming = Bind("04 - Aim", "Sprint while aiming", SprintRule.EndsAim,
                                     "EndsAim: sprinting ends aiming, and with Hold it comes back when you stop " +
                                     "sprinting. Blocked: no sprinting while aiming.");
            JumpDodges = Bind("04 - Aim", "Jump while aiming dodges", true,
                              "Jump while aiming dodges, as jump while blocking does in Valheim. Off: it jumps.");
            FaceCrosshair = Bind("04 - Aim", "Face the crosshair while aiming", true,
                                 "The character turns to the crosshair while aiming and strafes instead of " +
                                 "turning toward the way it walks.");
            AimPose = Bind("04 - Aim", "Aim pose", true,
                           "While aiming with a bow, the character raises it into its draw pose before " +
                           "you pull the string. Crossbows have no such pose. Turn this off if the pose " +
                           "looks wrong with a modded bow.");
            DrawZoom = Bind("04 - Aim", "Draw zoom", 0.5f,
                            "How far the view moves into the aim view while you draw a bow without the " +
                            "aim button. 0: not at all. 1: all the way.", Range(0f, 1f));
            AimBodyPitch = Bind("04 - Aim", "Aim body pitch", true,
                                "While aiming or drawing a bow or crossbow, the upper body bends up and " +
                                "down with the crosshair, so the weapon points where you look. Other " +
                                "players with this mod see it too.");
            AimPitchLimit = Bind("04 - Aim", "Aim body pitch limit", 70f,
                                 "Degrees the upper body bends up or down at most.", Range(30f, 85f));
            AimPitchStrength = Bind("04 - Aim", "Aim body pitch strength", 1f,
                                    "How much of the look angle the upper body follows. 1: the weapon " +
                                    "points at the crosshair. Lower bends less.", Range(0f, 1.2f));
            BowStringPull = Bind("04 - Aim", "Bow string pull", true,
                                 "While a bow is drawn, its string is pulled back to the drawing hand and " +
                                 "snaps back when the arrow flies. Crossbows are not changed. It needs a " +
                                 "bow model the game lets mods read; the log says once per bow whether its " +
                                 "string was found.");
            DropCompensation = Bind("04 - Aim", "Bolt and arrow drop compensation", true,
                                    "Arrows, bolts and spells are launched a little higher, so they fall " +
                                    "onto the point under the crosshair instead of below it. It uses the " +
                                    "projectile's own speed and gravity and only works when something is " +
                                    "under the crosshair. Moving targets still need a lead.");
            AimedSpread = Bind("04 - Aim", "Spread while aiming", 0.5f,
                               "Random spread of arrows and bolts while you aim with the aim button, as a " +
                               "share of the game's spread. 1: as in Valheim. Hip shots keep the game's " +
                               "spread.", Range(0f, 1f));
            CrossbowAimedSpread = Bind("04 - Aim", "Crossbow spread while aiming", 0f,
                                       "Random spread of crossbow bolts while you aim with the aim button, " +
                                       "as a share of the game's spread. 0: the bolt flies exactly to the " +
                                       "crosshair. 1: as in Valheim. Hip shots keep the game's spread.",
                                       Range(0f, 1f));
            CrossbowStrafing = Bind("04 - Aim", "Crossbow strafing", true,
                                    "Experimental. With a crossbow in hand the character always faces where " +
                                    "the crosshair looks, in third person too: S walks backward and A and D " +
                                    "step sideways, instead of the body turning around. Off: as in Valheim.");
            CrossbowStrafeSteps = Bind("04 - Aim", "Crossbow strafe steps", true,
                                       "While the character faces the crosshair with a crossbow (strafing, " +
                                       "aiming) and walks back or sideways, the hips and legs take the steps " +
                                       "Valheim uses while blocking with a crossbow: real back, side and " +
                                       "diagonal steps, walking and jogging, as with a shield held up. The upper " +
                                       "body keeps the crossbow pose; straight forward keeps the crossbow run. " +
                                       "Only on your screen. Off: as in Valheim.");

            SprintFov = Bind("05 - Feel", "Sprint field of view boost", 4f,
                             "Degrees the field of view widens while sprinting. 0: off.", Range(0f, 15f));
            ShotKick = Bind("05 - Feel", "Shot kick", 0.8f,
                            "Degrees the view kicks up when a bow shoots, and more with a crossbow. Only " +
                            "the camera moves, the aim does not. 0: off.", Range(0f, 5f));
            CrossbowPushback = Bind("05 - Feel", "Crossbow recoil pushback", true,
                                    "Firing a crossbow pushes you back a little, as in Valheim. This covers " +
                                    "Valheim's crossbows, Valheim Armory crossbows and Path of Valheiman's " +
                                    "extra bolts. Off: you stay where you stand.");
            CrossbowShotKick = Bind("05 - Feel", "Crossbow recoil camera kick", true,
                                    "The view kicks up when a crossbow shoots (the shot kick above, a bit " +
                                    "stronger for crossbows). Off: no kick for crossbows; bows keep theirs. " +
                                    "The weapon's own recoil in first person is set in 09 - Viewmodel.");
            ShotsToCrosshair = Bind("05 - Feel", "Shots go to the crosshair", true,
                                    "Arrows, bolts and spells fly toward the point under the crosshair. With " +
                                    "the camera to one side they would land beside it otherwise.");
            CollisionRadius = Bind("05 - Feel", "Camera collision radius", 0.2f,
                                   "Meters the camera keeps from walls, trees and the ground.", Range(0.05f, 0.5f));
            WallRecoverTime = Bind("05 - Feel", "Wall recover time", 0.3f,
                                   "Seconds the camera takes to move back out after a wall pushed it in. It moves in at once.",
                                   Range(0f, 2f));

            MountCamera = Bind("07 - Mount", "Mount camera", true,
                               "While riding, the camera follows the mount, not the rider: the bounce of " +
                               "each step is filtered out, the view never tilts, and it eases back and widens " +
                               "a little as the mount speeds up. Riding always uses third person. Off: " +
                               "Valheim's own riding camera.");
            MountZoom = Bind("07 - Mount", "Mount zoom", 5.5f,
                             "Camera distance in meters when you get on a mount. Your own zoom comes back " +
                             "when you get off. If you zoom while riding, that distance is kept for the rest " +
                             "of the session. 0: keep your zoom.", Range(0f, 10f));
            MountHeight = Bind("07 - Mount", "Mount camera height", 0.35f,
                               "Meters the camera looks from above the rider's eyes.", Range(-0.5f, 1.5f));
            MountBounceSmoothing = Bind("07 - Mount", "Bounce smoothing", 0.45f,
                                        "Seconds the camera takes to follow the rider's height and sway on the " +
                                        "mount. Higher is calmer; 0 bounces with every step as in Valheim.",
                                        Range(0f, 1.5f));
            MountFollowTime = Bind("07 - Mount", "Follow lag", 0.1f,
                                   "Seconds the camera trails behind the mount. A little lag makes speed and " +
                                   "turns feel soft. 0: no lag.", Range(0f, 0.5f));
            MountSpeedDistance = Bind("07 - Mount", "Speed distance", 1.5f,
                                      "Meters the camera moves back at the mount's full run speed.",
                                      Range(0f, 5f));
            MountFov = Bind("07 - Mount", "Speed field of view", 5f,
                            "Degrees the field of view widens at the mount's full run speed. 0: off.",
                            Range(0f, 15f));

            FpFov = Bind("08 - First Person", "First person field of view", 0f,
                         "Vertical field of view in degrees in first person. 0: the game's field of view " +
                         "(Camera Tweaks sets it too).", Range(0f, 110f));
            FpAimZoom = Bind("08 - First Person", "Crossbow aim field of view", 0.78f,
                             "Field of view while aiming with a crossbow, as a share of the normal one. Lower zooms in more.",
                             Range(0.4f, 1f));
            FpAimInTime = Bind("08 - First Person", "Aim in time", 0.26f,
                               "Seconds the crossbow takes to come up to the aim pose and the view to zoom in.",
                               Range(0.05f, 1f));
            FpAimOutTime = Bind("08 - First Person", "Aim out time", 0.22f,
                                "Seconds the crossbow takes to go back down to the hip.", Range(0.05f, 1f));
            FpAimSensitivity = Bind("08 - First Person", "Aim mouse sensitivity", 0.75f,
                                    "Mouse and stick sensitivity while aiming in first person, as a share of the normal one.",
                                    Range(0.1f, 1f));
            FpEyeHeight = Bind("08 - First Person", "Eye height offset", 0f,
                               "Meters the first person camera sits above the character's eyes. Negative moves it down.",
                               Range(-0.3f, 0.3f));
            FpEyeForward = Bind("08 - First Person", "Eye forward offset", 0.06f,
                                "Meters the first person camera sits in front of the character's eyes.",
                                Range(-0.2f, 0.3f));
            FpNearClip = Bind("08 - First Person", "Near clip", 0.04f,
                              "Meters in front of the camera where drawing starts. Lower lets you come closer " +
                              "to walls; very low values can make far objects flicker.", Range(0.01f, 0.2f));
            FpHeadSmoothing = Bind("08 - First Person", "Head smoothing", 0.2f,
                                   "Seconds the camera takes to follow the head while standing. While walking it " +
                                   "follows slower still and drops the head's side sway, so the steps of the " +
                                   "third person animations do not shake the view; jumps never move the head.",
                                   Range(0f, 0.5f));
            FpCameraBob = Bind("08 - First Person", "Camera bob", 0f,
                               "How much the view itself bobs with your steps and leans when you strafe. 0: the " +
                               "camera stays steady and only the crossbow moves, as in Rust.", Range(0f, 2f));
            FpLandingDip = Bind("08 - First Person", "Landing dip", 1f,
                                "How much the view dips when you land after a jump or a fall. 0: off.",
                                Range(0f, 2f));
            FpShake = Bind("08 - First Person", "Impact shake in first person", 0.6f,
                           "Share of the shot kick and the crossbow shot shake used in first person, where " +
                           "the same shake feels stronger. Hit shake and hit stop are set in DranezaCombatFeel.",
                           Range(0f, 1.5f));
            FpOwnShadow = Bind("08 - First Person", "Show own shadow", true,
                               "Your character still casts its shadow in first person. Off: the character is " +
                               "hidden completely, as in Valheim's own close view.");
            FpEmoteThird = Bind("08 - First Person", "Third person while emoting", true,
                                "Emotes and sitting on the ground switch to third person until they end.");
            FpBuildThird = Bind("08 - First Person", "Third person while building", false,
                                "Build mode (hammer, hoe, cultivator) switches to third person until you put " +
                                "the tool away.");
            FpNoDepthOfField = Bind("08 - First Person", "Turn off depth of field", true,
                                    "Turns the game's depth of field off in first person, because it would blur " +
                                    "the weapon in your hands. It comes back in third person.");
            LeanEnabled = Bind("08 - First Person", "Lean", false,
                               "First person: hold the lean keys (02 - Keys, Q and E) to lean around a corner, " +
                               "as in Battlefield or Call of Duty. The view moves to the side and tilts a little; " +
                               "it eases in and out slowly and stops short of walls.");
            LeanOnlyAiming = Bind("08 - First Person", "Lean only while aiming", true,
                                  "Leaning works only while you aim. Off: the lean keys work any time in first person.");
            LeanDistance = Bind("08 - First Person", "Lean distance", 0.3f,
                                "Meters the view moves to the side at full lean.", Range(0.05f, 0.6f));
            LeanAngle = Bind("08 - First Person", "Lean angle", 12f,
                             "Degrees the view tilts at full lean.", Range(0f, 25f));
            LeanTime = Bind("08 - First Person", "Lean time", 0.35f,
                            "Seconds the lean takes to ease in and out. Higher is slower and softer.",
                            Range(0.1f, 1f));

            VmEnabled = Bind("09 - Viewmodel", "Show weapon", true,
                             "First person: the crossbow is drawn in front of the camera as in shooter games, " +
                             "steady while you turn, with its own sway, bob and sprint pose.");
            VmArms = Bind("09 - Viewmodel", "Show arms", true,
                          "Your character's own arms and sleeves hold the crossbow like a rifle. They are " +
                          "copied from your character, so armor and skin match.");
            VmFov = Bind("09 - Viewmodel", "Viewmodel field of view", 55f,
                         "Vertical field of view the crossbow is drawn with, separate from the world. Lower " +
                         "draws it bigger. It stays the same when the view zooms.", Range(35f, 90f));
            // Read as text of three comma-separated numbers; parts that do not parse become 0.
            VmOffset = Bind("09 - Viewmodel", "Viewmodel offset", "0, 0, 0",
                            "Meters added to every crossbow pose: right, up, forward. Example: \"0.02, -0.01, 0\".");
            VmArmsOffset = Bind("09 - Viewmodel", "Arms offset", "0, 0, 0",
                                "Meters the shoulders move: right, up, forward. Move them back (negative forward) " +
                                "if too much upper arm shows.");
            VmSmoothness = Bind("09 - Viewmodel", "Motion smoothness", 1f,
                                "Scales how long the crossbow takes to move between poses (aiming, sprinting, " +
                                "reloading). Higher is slower and softer.", Range(0.5f, 2.5f));
            VmSway = Bind("09 - Viewmodel", "Sway", 1f,
                          "How much the crossbow lags behind when you turn the camera and leans when you " +
                          "strafe. 0: off.", Range(0f, 2f));
            VmSwaySmoothing = Bind("09 - Viewmodel", "Sway smoothing", 0.14f,
                                   "Seconds the crossbow takes to settle after a turn. Higher is heavier and softer.",
                                   Range(0.04f, 0.5f));
            VmBob = Bind("09 - Viewmodel", "Movement bob", 1f,
                         "How much the crossbow swings and rolls with your steps while you walk, run and " +
                         "sprint, as in Rust. 0: off.", Range(0f, 2f));
            VmAimBob = Bind("09 - Viewmodel", "Aim bob", 0.35f,
                            "Share of the movement bob kept while aiming. 0: the crossbow stays still while " +
                            "you aim and walk.", Range(0f, 1f));
            VmFootSync = Bind("09 - Viewmodel", "Bob follows steps", true,
                              "The bob swings with your character's feet: one swing per step, at the pace the " +
                              "legs actually walk, run and sprint. Off: the bob follows the distance you move.");
            VmShotFeel = Bind("09 - Viewmodel", "Shot feel", 1f,
                              "How hard a crossbow shot hits in first person: the weapon jumps and shakes and " +
                              "the view punches in. 0: only the recoil.", Range(0f, 2f));
            VmReloadMotion = Bind("09 - Viewmodel", "Reload motion", 1f,
                                  "How much the crossbow moves while reloading: it tips down, the left hand " +
                                  "pulls the string twice and seats the bolt, then it clicks back up. 0: a " +
                                  "still reload pose.", Range(0f, 2f));
            VmSprintPose = Bind("09 - Viewmodel", "Sprint pose", 1f,
                                "While sprinting the crossbow is lowered and turned aside and sways in a wide " +
                                "loop, as in modern shooters. 0: off.", Range(0f, 1.5f));
            VmJump = Bind("09 - Viewmodel", "Jump and landing motion", 1f,
                          "How much the crossbow floats while in the air and dips when you land. 0: off.",
                          Range(0f, 2f));
            VmRecoil = Bind("09 - Viewmodel", "Weapon recoil", 1f,
                            "How much the crossbow kicks back when it fires. 0: off.", Range(0f, 2f));
            VmIdle = Bind("09 - Viewmodel", "Idle breathing", 1f,
                          "A slow, light movement while you stand still. 0: off.", Range(0f, 2f));
            VmWallPull = Bind("09 - Viewmodel", "Pull back near walls", true,
                              "The crossbow is pulled in and tilted away when you stand close to a wall, " +
                              "instead of reaching into it.");
            VmPointCant = Bind("09 - Viewmodel", "Point aim tilt", 35f,
                               "Degrees the crossbow tilts in point aim.", Range(10f, 60f));
            VmReceiveShadows = Bind("09 - Viewmodel", "Weapon receives shadows", true,
                                    "Shadows of trees, rocks and buildings fall on the crossbow and arms. " +
                                    "Your own body's shadow does not: it still falls on the ground but never " +
                                    "on the crossbow in front of the camera. Turn off if the shade looks too dark.");
            VmParticles = Bind("09 - Viewmodel", "Weapon particles", true,
                               "Flames and glows of crossbows are shown on the crossbow in your hands.");
            // Empty by default: with no entries no crossbow gets an extra turn.
            VmItemRotations = Bind("09 - Viewmodel", "Rotation per item", "",
                                   "Extra turn in degrees for a crossbow that still sits turned, as " +
                                   "\"prefab = pitch, yaw, roll\" separated by ;. Example: " +
                                   "\"VACrossbowModerNew = 0, 0, 90\". The mod knows the shape of every " +
                                   "crossbow of Valheim, Valheim Armory and Hunter Legacy; the log names " +
                                   "each crossbow once and says whether it was known.");

            XbSize = Bind("10 - Crossbow Pose", "Crossbow size", 0.7f,
                          "Size of the crossbow in first person. Lower keeps more of the screen free.",
                          Range(0.4f, 1.2f));
            XbAimHeight = Bind("10 - Crossbow Pose", "Aim height", 8.5f,
                               "Centimeters the crossbow sits below the crosshair while aiming, so you can see in front of you. Its middle line always stays on the crosshair's vertical line. 0: the top of the stock touches the crosshair.",
                               Range(0f, 25f));
            XbAimDistance = Bind("10 - Crossbow Pose", "Aim distance", 30f,
                                 "Centimeters in front of the eye the crossbow is held while aiming. Lower brings it closer.",
                                 Range(15f, 60f));
            XbAimSide = Bind("10 - Crossbow Pose", "Aim side offset", 0f,
                             "Centimeters the crossbow moves right of the crosshair while aiming. 0: in the middle.",
                             Range(-15f, 15f));
            XbAimTilt = Bind("10 - Crossbow Pose", "Aim tilt", 0f,
                             "Degrees the front of the crossbow tips up while aiming.", Range(-10f, 10f));
            XbAimSize = Bind("10 - Crossbow Pose", "Aim size", 1f,
                             "Size of the crossbow while aiming, as a share of the crossbow size.", Range(0.5f, 1.5f));
            // Six numbers: three positions in meters, then three angles in degrees, in the order
            // named in the description.
            XbHipPose = Bind("10 - Crossbow Pose", "Hip pose", "0.11, -0.14, 0.34, 2, -4, 4",
                             "Where the crossbow is held when you do not aim. As " +
                             "\"right, up, forward, pitch, yaw, roll\": meters from the eye and degrees. " +
                             "Pitch tips the front down, yaw turns it right, roll tips the top left.");
            XbSprintPose = Bind("10 - Crossbow Pose", "Sprint pose", "0.12, -0.24, 0.3, 18, -38, 22",
                                "Where the crossbow is held while sprinting. As " +
                                "\"right, up, forward, pitch, yaw, roll\": meters from the eye and degrees. " +
                                "Pitch tips the front down, yaw turns it right, roll tips the top left.");
            XbRightHand = Bind("10 - Crossbow Pose", "Right hand offset", "0, 0, 0",
                               "Centimeters the right hand moves on the grip: right, up, forward.");
            XbLeftHand = Bind("10 - Crossbow Pose", "Left hand offset", "0, 0, 0",
                              "Centimeters the left hand moves under the front of the crossbow: right, up, forward.");
            XbFingerCurl = Bind("10 - Crossbow Pose", "Finger curl", 1f,
                                "How far the fingers close around the crossbow. 0: as in the game's animation.",
                                Range(0f, 2f));

            XhUse = Bind("11 - Crosshair", "Custom crosshair", CrosshairUse.FirstPerson,
                         "Draws the crosshair below instead of the game's. FirstPerson: only in first person. " +
                         "Everywhere: in third person too. Off: the game's crosshair.");
            XhStyle = Bind("11 - Crosshair", "Style", CrosshairStyle.CrossDot,
                           "Crosshair shape: Dot, Cross, CrossDot, Circle, CircleDot, Chevron, TShape, " +
                           "Brackets or None.");
            XhAimStyle = Bind("11 - Crosshair", "Aim style", CrosshairStyle.Dot,
                              "Crosshair shape while aiming. None hides it.");
            XhColor = Bind("11 - Crosshair", "Color", new Color(1f, 1f, 1f, 1f), "Crosshair color.");
            XhOpacity = Bind("11 - Crosshair", "Opacity", 0.9f, "0: invisible. 1: solid.", Range(0.1f, 1f));
            XhSize = Bind("11 - Crosshair", "Line length", 7f, "Length of the crosshair lines in pixels (at 1080p).",
                          Range(2f, 30f));
            XhThickness = Bind("11 - Crosshair", "Thickness", 2f, "Thickness of the lines in pixels.", Range(1f, 8f));
            XhGap = Bind("11 - Crosshair", "Gap", 5f, "Pixels between the middle and the lines.", Range(0f, 30f));
            XhDot = Bind("11 - Crosshair", "Dot size", 3f, "Size of the middle dot in pixels.", Range(1f, 12f));
            XhCircle = Bind("11 - Crosshair", "Circle radius", 11f, "Radius of the circle styles in pixels.",
                            Range(4f, 40f));
            XhOutline = Bind("11 - Crosshair", "Outline", true,
                             "A dark edge around the crosshair, so it stays visible on bright ground and snow.");
            XhOutlineColor = Bind("11 - Crosshair", "Outline color", new Color(0f, 0f, 0f, 0.8f), "Color of the edge.");
            XhOutlineThickness = Bind("11 - Crosshair", "Outline thickness", 1f, "Pixels of the edge.", Range(0.5f, 4f));
            XhDynamic = Bind("11 - Crosshair", "Dynamic spread", true,
                             "The lines move apart while you move, jump or sprint, and come together while you " +
                             "aim or as a bow reaches full draw.");
            XhSpread = Bind("11 - Crosshair", "Spread amount", 1f, "How far the lines move apart.", Range(0f, 3f));
            XhHideSprint = Bind("11 - Crosshair", "Hide while sprinting", true,
                                "The crosshair fades out while you sprint.");
            XhHitMarker = Bind("11 - Crosshair", "Hit marker", true,
                               "A short cross flashes around the crosshair when your hit lands, red on a kill.");
            XhHitColor = Bind("11 - Crosshair", "Hit marker color", new Color(1f, 1f, 1f, 1f),
                              "Color of the hit marker.");
            XhKillColor = Bind("11 - Crosshair", "Kill marker color", new Color(1f, 0.25f, 0.2f, 1f),
                               "Color of the hit marker on a kill.");
            XhHitSize = Bind("11 - Crosshair", "Hit marker size", 8f, "Length of the hit marker lines in pixels.",
                             Range(3f, 24f));
            XhScale = Bind("11 - Crosshair", "Scale with resolution", true,
                           "Pixel sizes above are for 1080p and grow on bigger screens.");

            // 0 sits at the bottom of the range as the value that means use the game's field of
            // view.
            TpsFov = Bind("12 - Zoom and Field of View", "Third person field of view", 0f,
                          "Vertical field of view in degrees in third person. Aiming and sprinting still " +
                          "zoom from it. 0: the game's field of view (Camera Tweaks sets it too). First " +
                          "person has its own in 08 - First Person.", Range(0f, 120f));
            // 0 again stands for the game's limit and is not a zero distance.
            MaxDistance = Bind("12 - Zoom and Field of View", "Max zoom distance", 0f,
                               "Farthest the camera zooms out on foot, in meters. 0: the game's limit (6 m, " +
                               "or what Camera Tweaks sets).", Range(0f, 30f));
            ZoomSpeed = Bind("12 - Zoom and Field of View", "Zoom speed", 1f,
                             "How far one turn of the mouse wheel zooms, as a share of the game's step. 1: as in Valheim.",
                             Range(0.2f, 3f));
            ShipZoom = Bind("12 - Zoom and Field of View", "Ship zoom", 10f,
                            "Camera distance in meters when you take a ship's helm (and when you step on " +
                            "deck, with Ship zoom on deck). Your own zoom comes back when you leave the " +
                            "ship. If you zoom while on the ship, that distance is kept for the rest of the " +
                            "session. It never goes past the ship max zoom distance. 0: keep your zoom.",
                            Range(0f, 40f));
            ShipMaxDistance = Bind("12 - Zoom and Field of View", "Ship max zoom distance", 0f,
                                   "Farthest the camera zooms out on a ship, in meters. 0: the game's limit " +
                                   "(6 m, or what Camera Tweaks sets).", Range(0f, 60f));
            ShipZoomOnDeck = Bind("12 - Zoom and Field of View", "Ship zoom on deck", true,
                                  "Standing on a ship's deck counts as being on the ship: the ship zoom and " +
                                  "the ship max zoom distance apply there too, not only at the helm.");

            // Changing the zoom distance takes effect at once, not when the next thing happens.
            RangedZoom.SettingChanged += (sender, args) => TpsCamera.ForgetRangedZoom();
            MountZoom.SettingChanged += (sender, args) => TpsCamera.ForgetMountZoom();
            ShipZoom.SettingChanged += (sender, args) => Zoom.ForgetShipZoom();
        }

        /// <summary>
        /// Values that were set in DranezaThirdPersonShooter's .cfg and belong to a setting this mod
        /// still has move to this one. Sections 08 to 11 stay at their defaults.
        /// Unknown keys and bad values are skipped, so a config from an old build is never a problem.
        /// </summary>
        private void CopyOldSettings()
        {
            // BepInEx keeps every plugin's .cfg in its config folder, so the old file is looked up
            // there by name.
            string path = Path.Combine(Paths.ConfigPath, "draneza.thirdpersonshooter.cfg");
            // Key to raw value text; when the same key occurs in two sections of the old file, the
            // later line wins.
            var old = new Dictionary<string, string>();
            try
            {
                // No old file: returns before the save and the log line, so a new install shows no
                // copy message.
                if (!File.Exists(path))
                    return;

                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Empty lines, comments and section headers carry no values.
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("["))
                        continue;

                    int split = line.IndexOf('=');
                    // A line without "=" or starting with "=" is skipped; the value keeps any
                    // further "=" signs.
                    if (split > 0)
                        old[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not read the old DranezaThirdPersonShooter settings from " + path
                               + ": " + ex.Message);
                // A file that cannot be read leaves every setting at its default.
                return;
            }

            int copied = 0;
            // Copied into a list first, so setting values while iterating does not walk the live
            // collection.
            foreach (ConfigEntryBase entry in new List<ConfigEntryBase>(Config.Values))
            {
                string section = entry.Definition.Section;
                // Sections 08 to 11 keep their defaults; everything else carries over by key.
                if (section.StartsWith("08") || section.StartsWith("09")
                    || section.StartsWith("10") || section.StartsWith("11"))
                    continue;
                // Keys must match exactly; settings renamed since the old plugin simply keep their
                // defaults.
                string raw;
                if (!old.TryGetValue(entry.Definition.Key, out raw))
                    continue;

                try
                {
                    // The text is parsed by the entry's own converter, so an enum name or a number
                    // in the old file's text form carries over as it was written.
                    entry.SetSerializedValue(raw);
                    copied++;
                }
                catch (Exception)
                {
                    // Value from an older build that no longer parses: keep this mod's default.
                }
            }

            // Saved even when nothing was copied, so the file holds the bound defaults either way.
            Config.Save();
            Log.LogInfo($"Copied {copied} settings from DranezaThirdPersonShooter ({path}).");
        }

        /// <summary>
        /// The per-frame ticks run first and every frame, even when the mod is off, no player
        /// exists or a menu is open; they get the player as it is, which may be null. Key handling
        /// below returns after the first key it acts on, so one press changes one thing per frame.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            Aiming.UpdatePose(player);
            StrafeLegs.Tick(player);
            HitMarker.Update(Time.deltaTime);
            // The crosshair ticks on unscaled time, so its animation keeps running when the game's
            // time scale changes; the hit marker uses scaled time.
            Crosshair.Tick(Time.unscaledDeltaTime);

            // TakesInput already returns false without a local player, so the player is set for
            // everything below.
            if (!Enabled.Value || !TakesInput())
                return;

            // The first person key outranks every other key this frame, because each branch below
            // returns.
            if (Pressed(FirstPersonKey.Value))
            {
                if (player.IsRiding())
                    return; // the mount camera is third person
                // First person is only offered with a crossbow in hand; any other item only shows
                // a message and leaves the view as it is.
                if (!Viewmodel.HoldsCrossbow(player))
                {
                    Show("Birinci şahıs yalnızca arbaletle");
                    return;
                }
                // Only the wanted view flips here; Active, checked below, may differ from Wanted.
                FpsCamera.Wanted = !FpsCamera.Wanted;
                Show(FpsCamera.Wanted ? "Birinci şahıs" : "Üçüncü şahıs");
                return;
            }

            // Only reacts while first person is in use, so the same key can do something else in
            // third person.
            if (FpsCamera.Active && Pressed(PointAimKey.Value))
            {
                Viewmodel.TogglePointAim();
                return;
            }

            // Checked before the Toggle key: the two share Alpha0, and Shift+0 would pass the
            // Toggle key's check too.
            if (Pressed(CycleKey.Value))
            {
                // Steps through the enum as numbers and wraps after four values: 0 to 1, and 3
                // back to 0. Writing the entry saves it and raises SettingChanged.
                Mode.Value = (CameraMode)(((int)Mode.Value + 1) % 4);
                // Choosing a mode also turns the camera back on when the Toggle key had switched
                // it off.
                UserOff = false;
                Show("TPS kamera: " + ModeName(Mode.Value));
            }
            else if (Pressed(ToggleKey.Value))
            {
                // Session-only state: not saved, and reset by the Cycle key; CurrentMode reads it
                // first.
                UserOff = !UserOff;
                Show(UserOff ? "TPS kamera: kapalı (oyunun kamerası)"
                             : "TPS kamera: " + ModeName(Mode.Value));
            }
            else if (Pressed(ShoulderKey.Value))
            {
                Shoulder.Value = Shoulder.Value == ShoulderSide.Left ? ShoulderSide.Right : ShoulderSide.Left;
                // Picking a side by hand clears any shoulder swap made near a wall, so the camera
                // uses the chosen side.
                TpsCamera.ClearAutoSwap();
                Show(Shoulder.Value == ShoulderSide.Left ? "Omuz: sol" : "Omuz: sağ");
            }
        }

        /// <summary>
        /// Unity calls OnGUI for its GUI events, so the crosshair is drawn there and not in Update.
        /// </summary>
        private void OnGUI()
        {
            Crosshair.Draw();
        }

        /// <summary>
        /// Names for the HUD message; Vanilla and any value outside the first three take the
        /// default text.
        /// </summary>
        internal static string ModeName(CameraMode mode)
        {
            switch (mode)
            {
                case CameraMode.Dynamic: return "Dinamik (uzakta ortada, yakında omuz)";
                case CameraMode.Shoulder: return "Omuz";
                case CameraMode.Centered: return "Ortada";
                default: return "Oyunun kamerası (nişan yine omuzdan)";
            }
        }

        /// <summary>
        /// Resolves the camera mode in force: the Toggle key's off state wins, then with a bow or
        /// crossbow the ranged setting, then the general mode. The ranged setting's value that has
        /// no case below falls through to the general mode.
        /// </summary>
        internal static CameraMode CurrentMode(bool ranged)
        {
            if (UserOff)
                return CameraMode.Vanilla;
            if (ranged)
            {
                switch (RangedMode.Value)
                {
                    case RangedCameraMode.Shoulder: return CameraMode.Shoulder;
                    case RangedCameraMode.Dynamic: return CameraMode.Dynamic;
                    case RangedCameraMode.Centered: return CameraMode.Centered;
                }
            }
            return Mode.Value;
        }

        /// <summary>The shortcut's key went down this frame (and any modifiers are down too).</summary>
        internal static bool Pressed(KeyboardShortcut shortcut)
        {
            // A shortcut with no main key never fires. Only the listed modifiers are checked, so
            // extra keys held down do not stop a match.
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
                return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                    return false;
            }
            return true;
        }

        /// <summary>The shortcut's key is down this frame (and any modifiers are down too).</summary>
        internal static bool Holding(KeyboardShortcut shortcut)
        {
            // Same check as Pressed but true on every frame the key stays down, for keys that act
            // while held, such as leaning.
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey))
                return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// False without a local player, in free-fly camera, or while chat, the console, a text
        /// field, a menu, the map's text input or the inventory has the keyboard.
        /// </summary>
        internal static bool TakesInput()
        {
            if (Player.m_localPlayer == null || GameCamera.InFreeFly())
                return false;
            if ((Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || Minimap.InTextInput() || InventoryGui.IsVisible())
                return false;
            return true;
        }

        /// <summary>
        /// Shown at the top left of the screen; with no local player the message is dropped.
        /// </summary>
        internal static void Show(string text)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>Numbers from a "a, b, c" setting, missing ones stay 0.</summary>
        internal static float[] Numbers(string text, int count)
        {
            var values = new float[count];
            if (string.IsNullOrEmpty(text))
                return values;

            string[] parts = text.Split(',');
            for (int i = 0; i < count && i < parts.Length; i++)
            {
                float value;
                // Invariant culture, so "0.5" reads as one half under any system locale; a comma
                // cannot be a decimal sign here, since it splits the parts.
                if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    values[i] = value;
            }
            return values;
        }

        /// <summary>
        /// Reads the first three numbers of the text; fewer parts, or parts that do not parse,
        /// leave those axes at 0.
        /// </summary>
        internal static Vector3 Vector(string text)
        {
            float[] v = Numbers(text, 3);
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>Patch a game method by name with a prefix and/or postfix of the owner type.</summary>
        internal static void PatchMethod(Harmony harmony, Type type, string methodName, Type owner,
                                         string prefix, string postfix, int priority)
        {
            try
            {
                // Null parameter types pick the method by name alone.
                MethodInfo target = AccessTools.Method(type, methodName, null, null);
                if (target == null)
                {
                    Log.LogError(type.Name + "." + methodName + " not found. Valheim may have changed; " +
                                 "that part of the mod is off.");
                    return;
                }

                HarmonyMethod pre = null, post = null;
                if (prefix != null)
                {
                    // Patch methods are looked up on the owner type as static, non-public methods.
                    pre = new HarmonyMethod(owner.GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic));
                    // The priority is set on each patch method, which decides its place among
                    // other mods' patches on the same game method.
                    pre.priority = priority;
                }
                if (postfix != null)
                {
                    post = new HarmonyMethod(owner.GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic));
                    post.priority = priority;
                }
                harmony.Patch(target, pre, post);
            }
            catch (Exception ex)
            {
                // The whole exception is logged, including its stack, not only the message.
                Log.LogError("Could not patch " + type.Name + "." + methodName + ": " + ex);
            }
        }
    }
}
