/*
 * Acts as the program's central hub: it loads shared game data once, builds a playable world from
 * it, and offers static helpers for geometry, animation and hierarchy work. Start reads or creates
 * the settings file, makes the first instance the static reader, then loads sounds, the interp
 * script store, mech textures and motions from the zbd folder. It also fills the classic vault
 * with weapon blueprints and sets up faction relations. LoadWorld must run after Start, because it
 * relies on the reader, the default materials and the loaded textures. It turns world JSON into
 * node GameObjects, bakes meshes with lazily built materials from GetMaterial, loads navigation
 * nets, sets fog and spawns the player and, when offline, paired AI mechs. The static mirrorData
 * switch is read by every loader, so all geometry, motions and triangle windings are flipped
 * consistently.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using SimpleJSON;
using Mech3DotNet;
using UnityEngine;
using UnityEngine.UI;
using Mech3AxInterop;

public class Main : MonoBehaviour
{
    /// <summary>
    /// Filled on first read of network; Unity's overloaded null check also treats a destroyed
    /// component as missing, so the getter fetches it again.
    /// </summary>
    private NetBench _network;
    /// <summary>
    /// Looks up the NetBench on the same GameObject the first time and caches it; if there is none,
    /// every later read repeats the lookup.
    /// </summary>
    public NetBench network {
        get {
            if (_network == null)
            {
                _network = gameObject.GetComponent<NetBench>();
            }
            return _network;
        }
    }
    private NetWrapper _netBenchWrapper;
    /// <summary>
    /// Returns null while not networked; otherwise it finds or adds a NetWrapper, so the first read
    /// while networked can add a component to this GameObject.
    /// </summary>
    public NetWrapper netBenchWrapper {
        get {
            if (networked)
            {
                if (_netBenchWrapper == null)
                {
                    _netBenchWrapper = gameObject.GetComponent<NetWrapper>();
                    if (_netBenchWrapper == null)
                    {
                        _netBenchWrapper = gameObject.AddComponent<NetWrapper>();
                    }
                }
                return _netBenchWrapper;
            }
            return null;
        }
    }
    /// <summary>
    /// True only when a NetBench exists and reports itself running; Update, LoadWorld and
    /// netBenchWrapper all branch on it.
    /// </summary>
    public bool networked {
        get {
            if (network != null) return network.running;
            return false;
        }
    }
    /// <summary>
    /// Static proxy onto the singleton's quickSettings: reads give false and writes are dropped
    /// until reader and its settings exist.
    /// </summary>
    public static bool invertY
    {
        get {
            if (reader != null)
            {
                if (reader.quickSettings != null) return reader.quickSettings.invertY;
                else return false;
            }
            else return false;
        }
        set {
            if (reader != null)
            {
                if (reader.quickSettings != null) reader.quickSettings.invertY = value;
            }
        }
    }
    /// <summary>
    /// Same proxy pattern as invertY, with 1 as the fallback value when there is no reader or no
    /// settings yet.
    /// </summary>
    public static float throttleAcc
    {
        get {
            if (reader != null)
            {
                if (reader.quickSettings != null) return reader.quickSettings.throttleAcc;
                else return 1;
            }
            return 1;
        }
        set {
            if (reader != null)
            {
                if (reader.quickSettings != null) reader.quickSettings.throttleAcc = value;
            }
        }
    }

    /// <summary>
    /// Static, so one list is shared by every Main; it is created on first access rather than at
    /// class load.
    /// </summary>
    private static LinkedList<JsonZmesh> _jsonMeshes;
    public static LinkedList<JsonZmesh> jsonMeshes
    {
        get {
            if (_jsonMeshes == null) _jsonMeshes = new LinkedList<JsonZmesh>();
            return _jsonMeshes;
        }
    }

    /// <summary>
    /// Start fills the three layer masks from layer names; before Start they are zero, which masks
    /// nothing.
    /// </summary>
    public static LayerMask layer_noWalk;
    /// <summary>
    /// ORs the no-walk, mech and damage-collider masks and inverts the result, giving every layer
    /// except those three. For example, masks 0b001, 0b010 and 0b100 combine to 0b111, and the
    /// result has all bits set except the lowest three.
    /// </summary>
    public static LayerMask layer_noWalknoDamage
    {
        get {
            int noWalk = layer_noWalk;
            int damageCollider = layer_damageCollider;
            int mech = layer_mech;
            int combinedMask = noWalk | mech | damageCollider;
            int invert = ~combinedMask;
            return invert;
        }
    }
    public static LayerMask layer_damageCollider;
    /// <summary>
    /// Adds bit 0, which is Unity's Default layer, to the damage-collider mask, so weapon casts hit
    /// both.
    /// </summary>
    public static LayerMask layer_WeaponCollidees
    {
        get {
            return layer_damageCollider | 1;
        }
    }
    public static LayerMask layer_mech;

    /// <summary>
    /// Loaded lazily from the TextAsset resource on first read and kept for the whole run, because
    /// the field is static.
    /// </summary>
    private static EnginesReader _engines;
    public static EnginesReader engines
    {
        get {
            if (_engines == null)
            {
                _engines = new EnginesReader();
                _engines.Load(Resources.Load("EngineWeightGyro") as TextAsset);
            }
            return _engines;
        }
    }

    /// <summary>
    /// Loaded the same way from a resource on first read; Start copies its contents into vault
    /// through AddToVault.
    /// </summary>
    private static CriticalsReader _rawBlueprints;
    public static CriticalsReader rawBlueprints
    {
        get {
            if (_rawBlueprints == null)
            {
                _rawBlueprints = new CriticalsReader();
                _rawBlueprints.Load(Resources.Load("defaultCriticals") as TextAsset);
            }
            return _rawBlueprints;
        }
    }

    /// <summary>
    /// Per instance and created lazily; DeleteWorld walks and clears it, and playerMech searches
    /// it.
    /// </summary>
    private LinkedList<Mech> _mechs;
    public LinkedList<Mech> mechs
    {
        get {
            if (_mechs == null) _mechs = new LinkedList<Mech>();
            return _mechs;
        }
    }

    private Mech _playerMech;

    /// <summary>
    /// Without a cached mech, scans mechs and keeps the first one in Player control mode. A cached
    /// mech that has left Player mode is dropped and the scan runs again.
    /// </summary>
    public Mech playerMech
    {
        get {
            if (_playerMech == null)
            {
                foreach (Mech item in mechs)
                {
                    if (item.controlMode == Mech.ControlMode.Player)
                    {
                        _playerMech = item;
                        break;
                    }
                }
            }
            else if (_playerMech.controlMode != Mech.ControlMode.Player)
            {
                _playerMech = null;
                // This recursion runs once at most: the cache is now null, so the call takes the
                // scanning branch and returns.
                return playerMech;
            }
            return _playerMech;
        }
        // A non-null mech that is not in Player mode is ignored and the previous value stays; null
        // clears the cache.
        set {
            if (value != null)
            {
                if (value.controlMode == Mech.ControlMode.Player)
                {
                    _playerMech = value;
                }
            }
            else
            {
                _playerMech = null;
            }
        }
    }

    private static Main _reader;
    /// <summary>
    /// Static singleton slot; the setter accepts only the first value, so later writes, including
    /// null, are ignored. Start uses this to decide which Main survives.
    /// </summary>
    public static Main reader
    {
        get {
            return _reader;
        }
        set {
            if (_reader == null) _reader = value;
        }
    }

    private static Variant _lastMechlabVariant;
    /// <summary>
    /// Drops the cached variant when its chassis no longer matches the settings, then rebuilds it
    /// from quickSettings. The getter needs reader and its quickSettings set before it runs.
    /// </summary>
    public static Variant lastMechlabVariant
    {
        get {
            if (_lastMechlabVariant != null)
            {
                if (_lastMechlabVariant.chassis != reader.quickSettings.chassis) _lastMechlabVariant = null;
            }
            if (_lastMechlabVariant == null)
            {
                _lastMechlabVariant = reader.quickSettings.LastChassisVariant();
            }
            return _lastMechlabVariant;
        }
        // The assigned value is discarded; any assignment just clears the cache so the next read
        // rebuilds it from the settings.
        set {
            _lastMechlabVariant = null;
        }
    }

    private LinkedList<TransformOperator> _tOperators;
    public LinkedList<TransformOperator> tOperators
    {
        get {
            if (_tOperators == null) _tOperators = new LinkedList<TransformOperator>();
            return _tOperators;
        }
    }

    /// <summary>
    /// Inspector default, replaced in Start by the value from the settings file; the zbd paths are
    /// built from it.
    /// </summary>
    public string mech3GameLocation;
    public string mech3ZbdLocation;

    /// <summary>
    /// cWorld names the world folder and script. LoadWorld reads cMap from its seventh character
    /// on, so a map name shorter than six characters makes Substring throw.
    /// </summary>
    public string cWorld;
    public string cMap;

    /// <summary>
    /// Filled only as a side effect of the first read of rawMainReaderData.
    /// </summary>
    public JSONNode mainReaderSoundDefs;

    public Wrapper.RawDataBlock[] _rawMechModelData;
    /// <summary>
    /// On first read, runs the mechlib loader and copies the shared static Wrapper.dataBlock into
    /// this array before another Wrapper call can reuse that buffer. It also picks out the block
    /// named "materials". If the loader leaves dataBlock null, it returns null and tries again on
    /// the next read.
    /// </summary>
    public Wrapper.RawDataBlock[] rawMechModelData
    {
        get {
            if (_rawMechModelData == null)
            {
                Wrapper.MechlibMain(null, mech3GameLocation + "/zbd/mechlib.zbd");
                if (Wrapper.dataBlock != null)
                {
                    _rawMechModelData = new Wrapper.RawDataBlock[Wrapper.dataBlock.Count];
                    Wrapper.dataBlock.CopyTo(_rawMechModelData, 0);
                    foreach (Wrapper.RawDataBlock rdb in _rawMechModelData)
                    {
                        if (rdb.fileName == "materials")
                        {
                            rawMechMaterialData = rdb;
                            break;
                        }
                    }
                }
            }
            return _rawMechModelData;
        }
    }

    /// <summary>
    /// Set only as a side effect of rawMechModelData, so LoadWorld reads that property first and
    /// this field afterwards.
    /// </summary>
    public Wrapper.RawDataBlock rawMechMaterialData;

    public Wrapper.RawDataBlock[] _rawMainReaderData;
    /// <summary>
    /// Same pattern as rawMechModelData for reader.zbd; it also parses the "sounds" entry into
    /// mainReaderSoundDefs during the same first read.
    /// </summary>
    public Wrapper.RawDataBlock[] rawMainReaderData
    {
        get {
            if (_rawMainReaderData == null)
            {
                Wrapper.ReaderMain(null, mech3GameLocation + "/zbd/reader.zbd");
                if (Wrapper.dataBlock != null)
                {
                    _rawMainReaderData = new Wrapper.RawDataBlock[Wrapper.dataBlock.Count];
                    Wrapper.dataBlock.CopyTo(_rawMainReaderData, 0);
                    mainReaderSoundDefs = JSONNode.Parse(Wrapper.GetBlockEntry(_rawMainReaderData, "sounds").dataAsText);
                }
            }
            return _rawMainReaderData;
        }
    }

	/// <summary>
	/// When false, LoadWorld skips all world construction and only loads mech materials and spawns
	/// mechs.
	/// </summary>
	public bool loadMap = true;

    /// <summary>
    /// Start fills this static vault with blueprints built from weapons.zrd; vault below receives
    /// the default criticals instead.
    /// </summary>
    private static Vault _classicVault;
    public static Vault classicVault
    {
        get {
            if (_classicVault == null)
            {
                _classicVault = new Vault();
            }
            return _classicVault;
        }
    }

    private static Vault _vault;
    public static Vault vault
    {
        get {
            if (_vault == null)
            {
                _vault = new Vault();
            }
            return _vault;
        }
    }

    public LinkedList<object> _fineTuneCallAnimEvents;
    public LinkedList<object> fineTuneCallAnimEvents
    {
        get {
            if (_fineTuneCallAnimEvents == null) _fineTuneCallAnimEvents = new LinkedList<object>();
            return _fineTuneCallAnimEvents;
        }
    }

    /// <summary>
    /// Keyed by sound file name without its extension; filled by LoadSounds in Start.
    /// </summary>
    public Dictionary<string, ZSound> sounds;

    public ZInterp interp;

    /// <summary>
    /// Keyed as in motion.zbd; every frame has already gone through HackRotation and, when
    /// mirroring, a reflected translation.
    /// </summary>
    public Dictionary<string, Mech3DotNet.Json.Motion<Vector3, Quaternion>> motions;

    public ZRoot world;

    /// <summary>
    /// Creates one AudioClip for each wave the library reports: first from the soundsH archive,
    /// then from every loose .wav file in the zbd folder. All of them go through the same callback.
    /// The indexer assignment lets a later sound with the same key replace an earlier one, so a
    /// loose file overrides a same-named archive entry.
    /// </summary>
    static Dictionary<string, ZSound> LoadSounds(string zbdPath)
    {
        Dictionary<string, ZSound> sounds = new Dictionary<string, ZSound>(1000);

        Mech3DotNet.Sounds.ReadWaveCb callback = (string filename, int channels, int frequency, float[] samples) =>
        {
            string key = Path.GetFileNameWithoutExtension(filename);
            // AudioClip.Create takes a length per channel, so a stereo buffer of 2000 floats gives
            // a clip of 1000 samples.
            int lengthSamples = samples.Length / channels;
            AudioClip clip = AudioClip.Create(key, lengthSamples, channels, frequency, false);
            clip.SetData(samples, 0);
            sounds[key] = new ZSound() { name = key, clip = clip, looped = false };
        };

        Mech3DotNet.Sounds.ReadSoundsAsWav(Path.Combine(zbdPath, "soundsH.zbd"), false, callback);

        foreach (string soundPath in Directory.GetFiles(zbdPath))
        {
            // EndsWith here is case-sensitive, so files ending in ".WAV" are not loaded.
            if (soundPath.EndsWith(".wav")) Mech3DotNet.Sounds.ReadSoundAsWav(soundPath, callback);
        }

        return sounds;
    }
    
    /// <summary>
    /// Reads interp.zbd into a dictionary wrapped by ZInterp; LoadWorld later runs the
    /// "&lt;world&gt;.gs" entry through it.
    /// </summary>
    static ZInterp LoadInterp(string zbdPath)
    {
        return new ZInterp(Mech3DotNet.Interp.ReadAsDict(Path.Combine(zbdPath, "interp.zbd")));
    }

    [Space]
    public Dictionary<string, ZTexture> mechTextures;
    /// <summary>
    /// mechTextures comes from rmechtex.zbd in Start; mechMaterials is built from it in LoadWorld
    /// once the mech materials block is loaded.
    /// </summary>
    public ZMaterial[] mechMaterials;

    [TextArea]
    public string output;

    /// <summary>
    /// Decodes every texture in a zbd archive into a Texture2D keyed by name. The path is zbdPath,
    /// then mission if given, then fileName. For example, ("game/zbd", "c1", "rtexture.zbd") gives
    /// "game/zbd/c1/rtexture.zbd", and a null mission reads the file straight from the zbd folder.
    /// </summary>
    public static Dictionary<string, ZTexture> LoadTextures(string zbdPath, string mission, string fileName)
    {
        string localZBD = zbdPath;
        if (mission != null) localZBD = Path.Combine(localZBD, mission);
        localZBD = Path.Combine(localZBD, fileName);

        var textures = Mech3DotNet.Textures.Read(localZBD);

        Dictionary<string, ZTexture> result = new Dictionary<string, ZTexture>(textures.Count);

        foreach (var entry in textures)
        {
            // Both Full and Simple alpha map to AlphaMode.Full, and every other value stays None.
            // GetMaterial uses this mode to choose the opaque or the transparent base material.
            ZTexture.AlphaMode mode = ZTexture.AlphaMode.None;
            switch (entry.Value.info.alpha)
            {
                case Mech3DotNet.Json.TextureAlpha.Full:
                case Mech3DotNet.Json.TextureAlpha.Simple:
                    mode = ZTexture.AlphaMode.Full; break;
                default:
                    break;
            }

            // The 2x2 size is only a placeholder; LoadImage replaces size and format with those of
            // the decoded PNG or JPG data.
            Texture2D t2d = new Texture2D(2, 2);
            t2d.LoadImage(entry.Value.data);

            // Keys come from the library's dictionary, so Add cannot meet a duplicate here.
            result.Add(entry.Key, new ZTexture() {
                    name = entry.Key,
                    alpha = mode,
                    texture = t2d
                });
        }

        return result;
    }

    /// <summary>
    /// Converts every frame in motion.zbd in place: each rotation goes through HackRotation, and
    /// when mirrorData is set each translation is reflected.
    /// </summary>
    public Dictionary<string, Mech3DotNet.Json.Motion<Vector3, Quaternion>> LoadMotions(string zbdPath)
    {
        var result = Mech3DotNet.Motions<Vector3, Quaternion>.ReadMW(Path.Combine(zbdPath, "motion.zbd"));

        foreach (var motion in result.Values)
        {
            foreach (var part in motion.parts)
            {
                foreach (var frame in part.frames)
                {
                    frame.rotation = Main.HackRotation(frame.rotation);
                    // Reflecting across a plane with normal right negates x only: (1, 2, 3)
                    // becomes (-1, 2, 3).
                    if (mirrorData) frame.translation = Vector3.Reflect(frame.translation, Vector3.right);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// In the editor this logs the exception and pauses play mode after the current frame, so the
    /// rest of Start still runs; in a build it asks the application to quit.
    /// </summary>
    static void DebugOrDie(Exception ex)
    {
        Debug.LogException(ex);
        if (Application.isEditor) { Debug.Break(); }
        else { Application.Quit(); }
    }
    
    /// <summary>
    /// Serialized with JsonUtility to unMech3Settings.json in the folder above the data path.
    /// </summary>
    public QuickSettings quickSettings;
    
    /// <summary>
    /// Runs once per Main. It makes sure a settings file exists, loads it, and then either becomes
    /// the static reader and loads all shared data, or destroys its GameObject when a reader
    /// already exists.
    /// </summary>
    private void Start()
    {
        // Without a settings file, the inspector values and the Shadowcat chassis are written out
        // as a default, so the read below always goes through the same path.
        if (!File.Exists(Application.dataPath + "/../unMech3Settings.json"))
        {
            quickSettings = new QuickSettings();
            quickSettings.mech3GameLocation = mech3GameLocation;
            quickSettings.map = cWorld;
            quickSettings.chassis = Mech.Chassis.Shadowcat;
            string json = JsonUtility.ToJson(quickSettings);
            File.WriteAllText(Application.dataPath + "/../unMech3Settings.json", json);
        }
        if (File.Exists(Application.dataPath + "/../unMech3Settings.json"))
        {
            string json = File.ReadAllText(Application.dataPath + "/../unMech3Settings.json");
            quickSettings = JsonUtility.FromJson<QuickSettings>(json);
            if (quickSettings != null)
            {
                mech3GameLocation = quickSettings.mech3GameLocation;
                mech3ZbdLocation = Path.Combine(mech3GameLocation, "zbd");
                cWorld = quickSettings.map;
                // The first Main to get here becomes the reader; every later one reaches the else
                // branch and removes its own GameObject.
                if (reader == null)
                {
                    reader = this;
                    // Any failure while loading goes to DebugOrDie; the fields assigned before the
                    // exception keep their values, and the later ones stay unset.
                    try
                    {
                        reader.sounds = LoadSounds(mech3ZbdLocation);
                        reader.interp = LoadInterp(mech3ZbdLocation);
                        reader.mechTextures = LoadTextures(mech3ZbdLocation, null, "rmechtex.zbd");
                        reader.motions = LoadMotions(mech3ZbdLocation);
                    }
                    catch (Exception ex) { DebugOrDie(ex); }
                    // GetMask skips names that are not defined layers, so a missing layer gives a
                    // mask of 0.
                    layer_noWalk = LayerMask.GetMask(new[] {"NonWalkable"});
                    layer_damageCollider = LayerMask.GetMask(new[] { "DamageCollider" });
                    layer_mech = LayerMask.GetMask(new[] { "Mech" });
                    // Instantiate makes runtime copies, so tinting or texturing them does not
                    // change the assets. defaultMaterial and defaultColored start from the same
                    // asset but are separate instances.
                    defaultMaterial = Instantiate(Resources.Load<Material>("Materials/DefaultZ"));
                    defaultColored = Instantiate(Resources.Load<Material>("Materials/DefaultZ"));
                    defaultMaterialAlpha = Instantiate(Resources.Load<Material>("Materials/DefaultZ_Trans"));
                    dummyMaterial = Instantiate(Resources.Load<Material>("Materials/Dummy"));

                    //Manifest Weapons
                    foreach (Wrapper.RawDataBlock rdb in rawMainReaderData)
                    {
                        // This first read of rawMainReaderData is what loads reader.zbd and the
                        // sound definitions.
                        if (rdb.fileName == "weapons.zrd")
                        {
                            ZBallistic[] parsedWeapons = ZBallistic.ReadFromZRD(rdb.dataAsText);
                            // IDs start at 1 and rise by one for each blueprint added, whatever
                            // its tech.
                            int startID = 1;
                            foreach (ZBallistic zBallistic in parsedWeapons)
                            {
                                // Beam weapons are lasers. Salvo weapons with any nonzero lock_on,
                                // turn_rate or pitch_rate are missile launchers, and other salvo
                                // weapons are bullet cannons. Weapons with neither are classified
                                // by the listed codenames. Anything left at None is not added.
                                CriticalBlueprint.SpecificType spType = CriticalBlueprint.SpecificType.None;
                                if (zBallistic.beam != null)
                                {
                                    spType = CriticalBlueprint.SpecificType.Laser;
                                }
                                else if (zBallistic.salvo != null)
                                {
                                    if (zBallistic.lock_on != 0 || zBallistic.turn_rate != 0 || zBallistic.pitch_rate != 0)
                                    {
                                        spType = CriticalBlueprint.SpecificType.MissileLauncher;
                                    }
                                    else
                                    {
                                        spType = CriticalBlueprint.SpecificType.BulletCannon;
                                    }
                                }
                                else
                                {
                                    switch (zBallistic.codename)
                                    {
                                        case "Flamer":
                                            spType = CriticalBlueprint.SpecificType.PlasmaCannon; break;
                                        case "ERPPC":
                                        case "PPC":
                                            spType = CriticalBlueprint.SpecificType.ParticleCannon; break;
                                        case "GaussRifle":
                                            spType = CriticalBlueprint.SpecificType.GaussCannon; break;
                                        default:
                                            break;
                                    }
                                }
                                // Each weapon gives up to two blueprints: a Clan one when
                                // mass.clan is present and a Sphere one when mass.sphere is
                                // present. For example, a first qualifying weapon with both gets
                                // IDs 1 (Clan) and 2 (Sphere), and the next one starts at 3.
                                if (spType != CriticalBlueprint.SpecificType.None && zBallistic.mass != null)
                                {
                                    if (zBallistic.mass.clan != null)
                                    {
                                        CriticalBlueprint bp = new CriticalBlueprint();
                                        bp.specificType = spType;
                                        bp.weaponDfn = zBallistic;
                                        bp.tech = CriticalBlueprint.Tech.Clan;
                                        bp.id = startID;
                                        bp.NameFromWeaponDefCodename();
                                        classicVault.stockpile.Add(bp.id, bp);
                                        startID++;
                                    }
                                    if (zBallistic.mass.sphere != null)
                                    {
                                        CriticalBlueprint bp = new CriticalBlueprint();
                                        bp.specificType = spType;
                                        bp.weaponDfn = zBallistic;
                                        bp.tech = CriticalBlueprint.Tech.Sphere;
                                        bp.id = startID;
                                        bp.NameFromWeaponDefCodename();
                                        classicVault.stockpile.Add(bp.id, bp);
                                        startID++;
                                    }
                                }
                            }
                            // Stops after the first weapons.zrd block.
                            break;
                        }
                    }


                    //Manifest factions
                    IFF mercs = new IFF("Eridani Light Horse", "Mercenary", IFF.TeamType.Mercenary);
                    IFF sCats = new IFF("Smoke Jaguar", "Jaguar", IFF.TeamType.Clan);
                    IFF fCons = new IFF("Jade Falcon", "Falcon", IFF.TeamType.Clan);
                    IFF wClan = new IFF("Wolf", "Wolf", IFF.TeamType.Clan);
                    IFF gBrsh = new IFF("Ghost Bear", "Ghost Bear", IFF.TeamType.Clan);
                    IFF sphFS = new IFF("Federated Suns", "Federal", IFF.TeamType.InnerSphere);
                    IFF sphLC = new IFF("Lyran Commonwealth", "Lyran", IFF.TeamType.InnerSphere);
                    IFF sphDC = new IFF("Draconis Combine", "Kuritan", IFF.TeamType.InnerSphere);
                    IFF sphCC = new IFF("Capellan Confederation", "Capellan", IFF.TeamType.InnerSphere);
                    IFF sphFWL = new IFF("Free Worlds League", "Leaguer", IFF.TeamType.InnerSphere);
                    IFF comstar = new IFF("Comstar", "Phone Operator", IFF.TeamType.InnerSphere);

                    //Mercs vs Jags
                    mercs.SetBelligerance(sCats, IFF.Belligerance.Enemy);

                    //InnerSphere groups like eachother
                    sphDC.SetBelligerance(sphFWL, IFF.Belligerance.Allied);
                    // Relations are set one call at a time from the calling team's side; the shown
                    // code sets no reverse call for these pairs.
                    sphDC.SetBelligerance(sphCC, IFF.Belligerance.Allied);
                    sphDC.SetBelligerance(comstar, IFF.Belligerance.Allied);

                    sphLC.SetBelligerance(sphFS, IFF.Belligerance.Allied);
                    sphLC.SetBelligerance(comstar, IFF.Belligerance.Allied);

                    comstar.SetBelligerance(mercs, IFF.Belligerance.Allied);

                    //And they hate the Clans
                    foreach (IFF cTeam in IFF.teams.Values)
                    {
                        if (cTeam.teamType == IFF.TeamType.Clan)
                        {
                            foreach (IFF bTeam in IFF.teams.Values)
                            {
                                if (bTeam != cTeam)
                                {
                                    if (bTeam.teamType == IFF.TeamType.InnerSphere)
                                    {
                                        bTeam.SetBelligerance(cTeam, IFF.Belligerance.Enemy);
                                    }
                                }
                            }
                        }
                    }
                    
                    // Copies the default critical blueprints from the resource file into the main
                    // vault.
                    rawBlueprints.AddToVault(vault);
                }
                else
                {
                    Destroy(gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Builds the selected world and spawns mechs; it needs Start to have set reader, the default
    /// materials and the textures first.
    /// </summary>
    public void LoadWorld()
    {
        if (loadMap)
        {
            // Worlds are cached by name, and textures and materials below are built only when
            // still null, so loading the same world again reuses them.
            world = ZRoot.GetCachedOrNew(cWorld);
            world.missionName = cMap;

            //Assigns Z-Materials to mission
            if (world.manifestTextures == null) world.manifestTextures = LoadTextures(reader.mech3ZbdLocation, cWorld, "rtexture.zbd");
            // The world textures are passed in; MaterialsFromJSON also falls back to
            // reader.world.manifestTextures for names not found there.
            if (world.materials == null) world.materials = MaterialsFromJSON(world.materialsJS, world.manifestTextures);

            //Create Worldshapes object
            GenerateWorldNodes();
            // Nodes must exist first, because baking assigns each mesh to the world nodes whose
            // mesh_index matches. On this second call meshes are already parsed and baked, so only
            // the per-node material assignment runs again.
            GenerateWorldMeshes();

            //Second pass for alpha textures that needed the nonAlpha materials loaded.
            GenerateWorldMeshes();

            AnimDef.SetupWorldAnimMachine();

            // Runs after the world materials exist.
            vault.RecacheWeaponGraphics();

            //IO Net

            try
            {
                // Loaded once per cached world; an exception, for example a missing entry, is
                // logged and loading continues without it.
                if (world.reg_ionet == null)
                {
                    world.reg_ionet = ZRoot.LoadNetPath(world.rawWorldReaderData, "reg_ionet_" + cWorld);
                    world.reg_ionet.netType = AStar.Net.NetType.Region;
                }
            }
            catch (Exception)
            {
                Debug.LogError("Expected reg_ionet data not found in this mission.");
            }

            //AI Nets
            world.ReloadAINets();

            //Regions
            world.ReloadAINets(AStar.Net.NetType.Region);

            //OP WayPoints
            if (world.readerMFile != null)
            {
                // Derives the waynet suffix from cMap after its sixth character. "ia3" gives
                // "ia3", and "mp05" parses to 5 and gives "mp5". "m4" gives "4", so "waynet_4" is
                // loaded. Any other form, or a failed parse, leaves suffix null.
                string suffix = null;
                if (cMap.Length > 6)
                {
                    string cMapNumber = cMap.Substring(6);
                    if (cMapNumber.Length >= 2)
                    {
                        string cMapA = cMapNumber.Substring(0, 2);
                        switch (cMapA)
                        {
                            case "ia":
                            case "mp":
                                int num1 = -1;
                                // TryParse writes 0 on failure, so the explicit -1 marks the
                                // failure; a parsed value of -1 is treated the same way.
                                if (!int.TryParse(cMapNumber.Substring(2), out num1)) num1 = -1;
                                if (num1 != -1)
                                {
                                    suffix = cMapA + num1;
                                }
                                break;
                            default:
                                if (cMapNumber.Substring(0, 1) == "m") // == "m" will not capture ia or mp suffixes.
                                {
                                    int num2 = -1;
                                    if (!int.TryParse(cMapNumber.Substring(1), out num2)) num2 = -1;
                                    if (num2 != -1)
                                    {
                                        suffix = "" + num2;
                                    }
                                }
                                break;
                        }
                    }
                }
                if (suffix != null)
                {
                    world.waynet = ZRoot.LoadNetPath(world.rawWorldReaderData, "waynet_" + suffix);
                    if (world.waynet != null)
                    {
                        world.waynet.netType = AStar.Net.NetType.WayNet;
                        foreach (var item in world.waynet.nodes)
                        {
                            // Each waynet node gets an empty marker GameObject, scaled by 5, under
                            // the first world node, so world.nodes needs at least one entry with a
                            // GameObject.
                            GameObject opPoint = new GameObject("OP Point " + item.name);
                            opPoint.transform.SetParent(world.nodes[0].unityOb.transform);
                            opPoint.transform.localScale = Vector3.one * 5;
                            opPoint.transform.position = item.position;
                        }
                    }
                    else
                    {
                        Debug.LogError("Expected waynet data not found in this mission.");
                    }
                }
                else
                {
                    // Without a suffix, a two-node placeholder net is built at the origin, using
                    // the same start and end names the spawn code looks up.
                    world.waynet = new AStar.Net();
                    world.waynet.netType = AStar.Net.NetType.WayNet;
                    world.waynet.nodes.AddLast(new AStar.Node(world.waynet, Vector3.zero) { name = "MSG_WAYNET_START" });
                    world.waynet.nodes.AddLast(new AStar.Node(world.waynet, Vector3.zero) { name = "MSG_WAYNET_END" });
                }
            }

            //Animation files
            try
            {
                // The whole animation and fog block sits in an empty catch, so a missing "world"
                // entry or fog key silently skips the rest of it.
                JSONNode startAnimations = JSONNode.Parse(Wrapper.GetBlockEntry(world.rawWorldReaderData, "world").dataAsText);
                if (startAnimations != null)
                {
                    string startSPSkey = "start_single_player";
                    string cMapNumStr = string.Empty;
                    // Picks the map key: "c4b" uses "m4", "t1" switches to the training key with
                    // an empty map number, and every other world uses "m1". The second animation
                    // looked up is "<key>_<number>", for example "start_single_player_m1".
                    switch (cWorld)
                    {
                        case "c4b": cMapNumStr = "m4"; break;
                        case "t1": startSPSkey = "start_training"; break;
                        default:
                            cMapNumStr = "m1";
                            break;
                    }

                    AnimDef def = null;
                    AnimDef SPdef = null;

                    foreach (AnimDef ad in world.worldAnimation)
                    {
                        if (ad.anim_name != null)
                        {
                            if (ad.anim_name.name == startSPSkey) def = ad;
                            else if (ad.anim_name.name == startSPSkey + "_" + cMapNumStr) SPdef = ad;
                        }
                    }

                    // Either animation may be missing; the null-conditional calls skip it.
                    def?.ReInit(AnimDef.AnimActivation.OnCall);
                    SPdef?.ReInit(AnimDef.AnimActivation.OnCall);

                    //Fog colors
                    JSONNode fogColor = ZMechDFN.ZRDnode(startAnimations[0], cMapNumStr + "/fog/color");
                    JSONNode fogRange = ZMechDFN.ZRDnode(startAnimations[0], cMapNumStr + "/fog/range");
                    JSONNode fogAlt = ZMechDFN.ZRDnode(startAnimations[0], cMapNumStr + "/fog/altitude");
                   
                    // The fog paths come from the map number, for example "m1/fog/color" under the
                    // first child entry. Fog starts at 0 and ends at the second range value, and
                    // the camera clear color is set to the fog color below.
                    Shader.SetGlobalColor("_FogColor", new Color(fogColor[0], fogColor[1], fogColor[2], 1));
                    Shader.SetGlobalFloat("_FogStart", 0);
                    Shader.SetGlobalFloat("_FogEnd", fogRange[1]);
                    Shader.SetGlobalVector("_FogAltitude", new Vector2(fogAlt[0], fogAlt[1]));

                    if (Camera.main != null) Camera.main.backgroundColor = new Color(fogColor[0], fogColor[1], fogColor[2], 1);
                }
            }
            catch { }

            // Only the first node named "horizon" that has a GameObject gets the Horizon
            // component.
            foreach (ZNode item in world.nodes)
            {
                if (item.unityOb != null)
                {
                    if (item.name == "horizon")
                    {
                        item.unityOb.AddComponent<Horizon>();
                        break;
                    }
                }
            }
            
            // Inside the node named like the world, looks for a child called exactly "inout" (any
            // case). It computes InOut from the chosen variant and then hides the whole "inout"
            // object.
            foreach (ZNode item in world.nodes)
            {
                if (item.unityOb != null)
                {
                    if (item.name == cWorld)
                    {
                        Transform objInOut = FindByName(item.unityOb.transform, "inout");
                        if (objInOut != null)
                        {
                            // "t1" uses "inoutt", and other worlds use "inout" plus cMap from its
                            // seventh character, for example "inoutm1". A missing variant passes
                            // null to Compute.
                            Transform objInOutChosen = null;
                            switch (cWorld)
                            {
                                case "t1":
                                    objInOutChosen = FindByName(item.unityOb.transform, "inoutt");
                                    break;
                                default:
                                    objInOutChosen = FindByName(item.unityOb.transform, "inout" + cMap.Substring(6));
                                    break;
                            }
                            InOut.Compute(objInOutChosen);
                            objInOut.gameObject.SetActive(false);
                        }
                        break;
                    }
                }
            }
            
            try
            {
                // Runs the world's script, for example "c1.gs" for cWorld "c1"; any failure is
                // only logged.
                interp.Process(string.Format("{0}.gs", cWorld));
            }
            catch
            {
                Debug.LogError("Could not process Interp.");
            }
        }

        // Reading rawMechModelData loads mechlib.zbd and sets rawMechMaterialData, which this line
        // depends on.
        if (rawMechModelData != null)
        {
            mechMaterials = MaterialsFromJSON(rawMechMaterialData.dataAsText, mechTextures);
        }

        // The player spawns at MSG_WAYNET_START, else at MSG_MISSION_START, else at the origin
        // with an error. This reads world.waynet, so world must be set.
        GameObject mechTester = new GameObject("Mech");
        if (world.waynet != null)
        {
            AStar.Node cNode = null;
            world.waynet.sortedNodes.TryGetValue("MSG_WAYNET_START", out cNode);
            if (cNode == null) world.waynet.sortedNodes.TryGetValue("MSG_MISSION_START", out cNode);
            if (cNode != null) mechTester.transform.position = cNode.position;
            else Debug.LogError("Start node not found in selected mission");
        }
        
        Mech playerMech = mechTester.AddComponent<Mech>();
        // The variant comes from the settings-driven cache, and the chassis is copied from it.
        playerMech.variant = lastMechlabVariant;
        playerMech.chassis = lastMechlabVariant.chassis;

        // Offline the player joins the first team; networked, the team index comes from the
        // settings.
        if (!networked)
        {
            playerMech.iff = IFF.teams[0];
        }
        else
        {
            playerMech.iff = IFF.teams[quickSettings.team];
        }
        playerMech.SetUp();

        if (!networked)
        {
            // Offline only: the loop runs six times (count 1 to 6). Each pass spawns one AI escort
            // on the player's team and one AI opponent on the second team, so twelve AI mechs are
            // added.
            for (int count = 1; count < 7; count++)
            {
                Mech enemy = null;
                GameObject Enemy = new GameObject("Mech");
                if (world.waynet != null)
                {
                    AStar.Node cNode = null;
                    world.waynet.sortedNodes.TryGetValue("MSG_WAYNET_START", out cNode);
                    if (cNode == null) world.waynet.sortedNodes.TryGetValue("MSG_MISSION_START", out cNode);
                    if (cNode != null) Enemy.transform.position = cNode.position;
                    else Debug.LogError("Start node not found in selected mission");
                }
                // Offsets the spawn by up to 20 units on x and z and lifts it by 10; the new
                // object has no rotation, so Self and World space match.
                Enemy.transform.Translate(UnityEngine.Random.Range(-20f, 20), 10, UnityEngine.Random.Range(-20f, 20), Space.Self);

                Mech EnemyMech = Enemy.AddComponent<Mech>();
                // The integer Random.Range excludes its upper bound, so 0 to 6 picks one of the
                // seven chassis below.
                switch (UnityEngine.Random.Range(0, 7))
                {
                    case 0:
                        EnemyMech.chassis = Mech.Chassis.Bushwacker;
                        break;
                    case 1:
                        EnemyMech.chassis = Mech.Chassis.Avatar;
                        break;
                    case 2:
                        EnemyMech.chassis = Mech.Chassis.Shadowcat;
                        break;
                    case 3:
                        EnemyMech.chassis = Mech.Chassis.Vulture;
                        break;
                    case 4:
                        EnemyMech.chassis = Mech.Chassis.Thor;
                        break;
                    case 5:
                        EnemyMech.chassis = Mech.Chassis.Annihilator;
                        break;
                    case 6:
                        EnemyMech.chassis = Mech.Chassis.Owens;
                        break;
                }

                // The escort copies its team from the playerMech property, which scans mechs for
                // the mech in Player mode.
                EnemyMech.controlMode = Mech.ControlMode.AI;
                EnemyMech.iff = this.playerMech.iff;
                EnemyMech.task.taskType = Mech.Task.TaskType.Escort;
                EnemyMech.SetUp();
                
                // Each AI mech gets four copies of vault blueprint 502 in the left torso, then six
                // random weapons spread over both arms and both torsos.
                Critical.Add(EnemyMech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                Critical.Add(EnemyMech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                Critical.Add(EnemyMech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                Critical.Add(EnemyMech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                
                Critical.QuickRandomWeapon(EnemyMech.variant, Critical.MechPart.ArmL);
                Critical.QuickRandomWeapon(EnemyMech.variant, Critical.MechPart.ArmL);
                Critical.QuickRandomWeapon(EnemyMech.variant, Critical.MechPart.ArmR);
                Critical.QuickRandomWeapon(EnemyMech.variant, Critical.MechPart.ArmR);
                Critical.QuickRandomWeapon(EnemyMech.variant, Critical.MechPart.TorsoR);
                Critical.QuickRandomWeapon(EnemyMech.variant, Critical.MechPart.TorsoL);
                
                enemy = EnemyMech;
                // This inner loop body runs exactly once per escort.
                for (int count2 = 0; count2 < 1; count2++)
                {
                    GameObject Enemy2 = new GameObject("Mech");
                    if (world.waynet != null)
                    {
                        try
                        {
                            // The opponent spawns at the last waynet node; with an empty list,
                            // Last is null and the caught exception leaves it at the origin.
                            Enemy2.transform.position = world.waynet.nodes.Last.Value.position;
                        }
                        catch { }
                    }
                    Enemy2.transform.Translate(UnityEngine.Random.Range(-20f, 20), 10, UnityEngine.Random.Range(-20f, 20), Space.Self);

                    Mech Enemy2Mech = Enemy2.AddComponent<Mech>();
                    // Range(0, 4) gives 0 to 3, so opponents come only from the first four
                    // chassis.
                    switch (UnityEngine.Random.Range(0, 4))
                    {
                        case 0:
                            Enemy2Mech.chassis = Mech.Chassis.Bushwacker;
                            break;
                        case 1:
                            Enemy2Mech.chassis = Mech.Chassis.Avatar;
                            break;
                        case 2:
                            Enemy2Mech.chassis = Mech.Chassis.Shadowcat;
                            break;
                        case 3:
                            Enemy2Mech.chassis = Mech.Chassis.Vulture;
                            break;
                    }

                    Enemy2Mech.controlMode = Mech.ControlMode.AI;
                    Enemy2Mech.iff = IFF.teams[1];
                    Enemy2Mech.task.taskType = Mech.Task.TaskType.EngageAtWill;
                    Enemy2Mech.target = enemy;
                    Enemy2Mech.SetUp();

                    Critical.Add(Enemy2Mech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                    Critical.Add(Enemy2Mech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                    Critical.Add(Enemy2Mech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                    Critical.Add(Enemy2Mech.variant, Main.vault.GetFromID(502), Critical.MechPart.TorsoL);
                    Critical.QuickRandomWeapon(Enemy2Mech.variant, Critical.MechPart.ArmL);
                    Critical.QuickRandomWeapon(Enemy2Mech.variant, Critical.MechPart.ArmL);
                    Critical.QuickRandomWeapon(Enemy2Mech.variant, Critical.MechPart.ArmR);
                    Critical.QuickRandomWeapon(Enemy2Mech.variant, Critical.MechPart.ArmR);
                    Critical.QuickRandomWeapon(Enemy2Mech.variant, Critical.MechPart.TorsoR);
                    Critical.QuickRandomWeapon(Enemy2Mech.variant, Critical.MechPart.TorsoL);

                    // Once its opponent exists, the escort targets it and switches to
                    // EngageAtWill, so each pair fights each other.
                    if (enemy != null)
                    {
                        enemy.target = Enemy2Mech;
                        enemy.task.taskType = Mech.Task.TaskType.EngageAtWill;
                    }
                }
            }
        }
        
        // Saves the player's variant as pretty-printed JSON named after the chassis, for example
        // "LastShadowcat.json" in the persistent data folder.
        File.WriteAllText(Application.persistentDataPath + "/Last" + quickSettings.chassis.ToString() + ".json", JsonUtility.ToJson((VariantMini)this.playerMech.variant, true));
    }

    /// <summary>
    /// Tears down the loaded state: each mech is deleted and disabled, the list is cleared, and the
    /// world's node data, animation list and reference are dropped.
    /// </summary>
    public void DeleteWorld()
    {
        foreach (Mech item in mechs)
        {
            item.Del();
            item.enabled = false;
        }
        mechs.Clear();

        if (world != null)
        {
            world.ClearNodeData();
            world.worldAnimation = null;
            world = null;
        }
    }

    /// <summary>
    /// Update draws the debug nets only while this is true.
    /// </summary>
    private bool showNets = false;

    /// <summary>
    /// Polls input every frame. Escape quits only when no MainUI exists, F4 controls time scale,
    /// and U builds a path for the player mech.
    /// </summary>
    private void Update()
    {
        if (networked)
        {
            if (netBenchWrapper != null)
            {
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (MainUI.mainUI == null) Application.Quit();
        }

        // Time scale is written every frame: 0.25 while F4 is held, 1 otherwise. Any time scale
        // set elsewhere is overwritten on the next frame.
        if (Input.GetKey(KeyCode.F4))
        {
            Time.timeScale = 0.25f;
        }
        else
        {
            Time.timeScale = 1;
        }
        if (playerMech != null)
        {
            // U only acts when the player mech has no path yet; it picks the AI net closest to the
            // camera and builds a path from the mech to the world origin.
            if (Input.GetKeyDown(KeyCode.U) && playerMech.path == null)
            {
                AStar.Net closestNet = AStar.ClosestToPoint(world.aiNets, Camera.main.transform.position);
                if (closestNet != null)
                {
                    playerMech.path = new AStar.Path(playerMech.mNode.gameObject, 20);
                    playerMech.path.BuildPath(playerMech.mNode.gameObject.transform.position, Vector3.zero, closestNet);
                }
            }
        }

        // Draws the region net, every AI net and every region when showNets is on and a world is
        // loaded.
        if (world != null && showNets)
        {
            if (world.reg_ionet != null)
            {
                world.reg_ionet.DebugDisplay();
            }
            foreach (var item in world.aiNets)
            {
                item.DebugDisplay();
            }
            foreach (var item in world.regions)
            {
                item.DebugDisplay();
            }
        }
    }

    
    /// <summary>
    /// Divides every component by the four-dimensional length: (0, 0, 3, 4) has length 5 and
    /// becomes (0, 0, 0.6, 0.8). An all-zero quaternion gives an infinite scale and NaN components.
    /// </summary>
    public static Quaternion GetNormalized(Quaternion q)
    {
        float mangitute = 1 / Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new Quaternion(q.x * mangitute, q.y * mangitute, q.z * mangitute, q.w * mangitute);
    }

    /// <summary>
    /// Converts a rotation read from the game data into the quaternion layout used here, and
    /// mirrors it when mirrorData is set.
    /// </summary>
    public static Quaternion HackRotation(Quaternion rotation)
    {
        // Rotates the component order: the incoming y, z and w become x, y and z, and the incoming
        // x becomes w. For example, (x=1, y=0, z=0, w=0) becomes the identity (0, 0, 0, 1).
        rotation = new Quaternion(rotation.y, rotation.z, rotation.w, rotation.x);


        // Keeps the angle but negates the axis's y and then its z, going through angle-axis form
        // twice; in effect the axis (a, b, c) becomes (a, -b, -c), normalized.
        if (mirrorData)
        {
            float mAngl;
            Vector3 mAxis;
            rotation.ToAngleAxis(out mAngl, out mAxis);
            mAxis.y *= -1;
            mAxis = mAxis.normalized;
            rotation = Quaternion.AngleAxis(mAngl, mAxis);
            rotation.ToAngleAxis(out mAngl, out mAxis);
            mAxis.z *= -1;
            mAxis = mAxis.normalized;
            rotation = Quaternion.AngleAxis(mAngl, mAxis);
        }
        return rotation;
    }

    /// <summary>
    /// Builds a legacy clip with seven linear curves per motion part: local position x, y, z and
    /// local rotation x, y, z, w. Each curve is bound to the transform found under hierarchy by the
    /// part's name. It returns null when either argument is null.
    /// </summary>
    public static AnimationClip GenerateClip(Mech3DotNet.Json.Motion<Vector3, Quaternion> motion, Transform hierarchy)
    {
        if (motion == null || hierarchy == null) return null;

        AnimationClip clip = new AnimationClip();
        clip.legacy = true;
        foreach (var part in motion.parts)
        {
            // The search is depth-first and ignores case; parts with no matching transform are
            // skipped.
            Transform partTransform = FindByName(hierarchy, part.name);
            if (partTransform == null) continue;
            string relativePath = string.Empty;
            // The path is relative to hierarchy and excludes it: with root, then Torso, then ArmL,
            // the part ArmL gets "Torso/ArmL". A part matching the root itself keeps the empty
            // path.
            if (partTransform != hierarchy)
            {
                List<string> reverseChain = new List<string>();
                Transform current = partTransform;
                reverseChain.Add(current.name);
                // FindByName only returns descendants of hierarchy, so this walk reaches it before
                // running out of parents.
                while (current.parent != null)
                {
                    if (current.parent == hierarchy) break;
                    current = current.parent;
                    reverseChain.Add(current.name);
                }
                reverseChain.Reverse();
                relativePath = string.Join("/", reverseChain.ToArray());
            }
            int fCount = part.frames.Count;
            var xpKeys = new Keyframe[fCount];
            var ypKeys = new Keyframe[fCount];
            var zpKeys = new Keyframe[fCount];

            var xrKeys = new Keyframe[fCount];
            var yrKeys = new Keyframe[fCount];
            var zrKeys = new Keyframe[fCount];
            var wrKeys = new Keyframe[fCount];

            for (int i = 0; i < fCount; i++)
            {
                // Frames are spread over [0, 1) without a closing key: 4 frames land at 0, 0.25,
                // 0.5 and 0.75, so the last frame does not wrap back to the first.
                float frameTime = i * 1f / fCount;

                xpKeys[i].value = part.frames[i].translation.x;
                xpKeys[i].time = frameTime;

                ypKeys[i].value = part.frames[i].translation.y;
                ypKeys[i].time = frameTime;

                zpKeys[i].value = part.frames[i].translation.z;
                zpKeys[i].time = frameTime;

                xrKeys[i].value = part.frames[i].rotation.x;
                xrKeys[i].time = frameTime;

                yrKeys[i].value = part.frames[i].rotation.y;
                yrKeys[i].time = frameTime;

                zrKeys[i].value = part.frames[i].rotation.z;
                zrKeys[i].time = frameTime;

                wrKeys[i].value = part.frames[i].rotation.w;
                wrKeys[i].time = frameTime;
            }
            AnimationCurve ACpx = new AnimationCurve(xpKeys);
            AnimationCurve ACpy = new AnimationCurve(ypKeys);
            AnimationCurve ACpz = new AnimationCurve(zpKeys);

            AnimationCurve ACrx = new AnimationCurve(xrKeys);
            AnimationCurve ACry = new AnimationCurve(yrKeys);
            AnimationCurve ACrz = new AnimationCurve(zrKeys);
            AnimationCurve ACrw = new AnimationCurve(wrKeys);

            // Each curve gets straight-line tangents between keys, so values move linearly from
            // frame to frame.
            SetCurveLinear(ACpx);
            SetCurveLinear(ACpy);
            SetCurveLinear(ACpz);

            SetCurveLinear(ACrx);
            SetCurveLinear(ACry);
            SetCurveLinear(ACrz);
            SetCurveLinear(ACrw);

            // Rotation components are separate float curves on localRotation x, y, z and w, so
            // Unity interpolates each component on its own.
            clip.SetCurve(relativePath, typeof(Transform), "localPosition.x", ACpx);
            clip.SetCurve(relativePath, typeof(Transform), "localPosition.y", ACpy);
            clip.SetCurve(relativePath, typeof(Transform), "localPosition.z", ACpz);

            clip.SetCurve(relativePath, typeof(Transform), "localRotation.x", ACrx);
            clip.SetCurve(relativePath, typeof(Transform), "localRotation.y", ACry);
            clip.SetCurve(relativePath, typeof(Transform), "localRotation.z", ACrz);
            clip.SetCurve(relativePath, typeof(Transform), "localRotation.w", ACrw);
        }
        return clip;
    }

    /// <summary>
    /// Gives each key an in tangent equal to the slope from the previous key and an out tangent
    /// equal to the slope to the next key. For keys (0,0), (0.5,1) and (1,1), the middle key gets
    /// in 2 and out 0. Keys with equal times would divide by zero, but GenerateClip always produces
    /// distinct times.
    /// </summary>
    public static void SetCurveLinear(AnimationCurve curve)
    {
        for (int cKeys = 0; cKeys < curve.keys.Length; cKeys++)
        {
            float inTangent = 0;
            float outTangent = 0;
            bool ignore_in = false;
            bool ignore_out = false;
            Vector2 tempVec;
            Vector2 tempVec2;
            Vector2 tempVec3;

            Keyframe cKey = curve[cKeys];

            // The first key has no predecessor and the last has no successor, so those tangents
            // stay 0.
            if (cKeys == 0) ignore_in = true;
            if (cKeys == curve.keys.Length - 1) ignore_out = true;
            if (!ignore_in)
            {
                tempVec.x = curve.keys[cKeys - 1].time;
                tempVec.y = curve.keys[cKeys - 1].value;
                tempVec2.x = curve.keys[cKeys].time;
                tempVec2.y = curve.keys[cKeys].value;
                tempVec3 = tempVec2 - tempVec;
                inTangent = tempVec3.y / tempVec3.x;
            }
            if (!ignore_out)
            {
                tempVec.x = curve.keys[cKeys].time;
                tempVec.y = curve.keys[cKeys].value;
                tempVec2.x = curve.keys[cKeys + 1].time;
                tempVec2.y = curve.keys[cKeys + 1].value;
                tempVec3 = tempVec2 - tempVec;
                outTangent = tempVec3.y / tempVec3.x;
            }
            cKey.inTangent = inTangent;
            cKey.outTangent = outTangent;
            // Keyframe is a struct, so the edited copy must be written back with MoveKey for the
            // change to take effect.
            curve.MoveKey(cKeys, cKey);
        }
    }

    private class MatCompare
    {
        public int indx;
        public int info;
    }

    /// <summary>
    /// One polygon corner during CleanupRawMeshes: the source vertex and its old index, the new
    /// index assigned there, the owning polygon, and that corner's own UV.
    /// </summary>
    private class VertexShift
    {
        public ZVertex vec;
        public int oldIndx;
        public int newIndx;
        public ZPolygon zPol;
        public Vector2 isolatedUV;
    }

    /// <summary>
    /// Searches depth-first, checking the node before its children, and returns the first transform
    /// whose name equals name ignoring case, or null. parnt must not be null.
    /// </summary>
    public static Transform FindByName(Transform parnt, string name)
    {
        Transform childTransform = null;
        if (parnt.gameObject.name.ToLowerInvariant() == name.ToLowerInvariant())
        {
            childTransform = parnt;
        }
        else
        {
            foreach (Transform child in parnt)
            {
                Transform cacheget = FindByName(child, name);
                if (cacheget != null)
                {
                    childTransform = cacheget;
                    break;
                }
            }
        }
        return (childTransform);
    }
    /// <summary>
    /// Same search, but matches when the name contains the text ignoring case; an empty name
    /// matches parnt itself at once.
    /// </summary>
    public static Transform FindContainingName(Transform parnt, string name)
    {
        Transform childTransform = null;
        if (parnt.gameObject.name.ToLowerInvariant().Contains(name.ToLowerInvariant()))
        {
            childTransform = parnt;
        }
        else
        {
            foreach (Transform child in parnt)
            {
                Transform cacheget = FindContainingName(child, name);
                if (cacheget != null)
                {
                    childTransform = cacheget;
                    break;
                }
            }
        }
        return (childTransform);
    }

    public static float appliedTorsoTwist = 10f;
    public static float torsoTwistMouseSens = 1f;
    public static float inputTorsoTwist = 2f;
    public static float heatMultiplier = 10;

    /// <summary>
    /// Projects a point onto the segment from origin to end and clamps it to the endpoints. With
    /// (0,0,0) to (10,0,0), the point (4,3,0) gives (4,0,0), (-2,1,0) gives the origin and (15,0,0)
    /// gives the end. When origin equals end, the heading normalizes to zero and the result is
    /// origin.
    /// </summary>
    public static Vector3 ProjectOnLine(Vector3 origin, Vector3 end, Vector3 point)
    {
        Vector3 heading = (end - origin);
        float magnitudeMax = heading.magnitude;
        heading.Normalize();

        Vector3 lhs = point - origin;
        float dotP = Vector3.Dot(lhs, heading);
        dotP = Mathf.Clamp(dotP, 0f, magnitudeMax);
        
        return origin + heading * dotP;
    }

    /// <summary>
    /// Returns Vector3.Angle (0 to 180) and negates it when the cross product of a and b points
    /// along n. For example, forward to right about up has a cross product of up, so the result is
    /// -90.
    /// </summary>
    public static float SignedVectorAngle(Vector3 a, Vector3 b, Vector3 n)
    {
        float angle = Vector3.Angle(a, b);
        Vector3 cross = Vector3.Cross(a, b);
        if (Vector3.Dot(n, cross) > 0)
            angle = -angle;
        return angle;
    }

    /// <summary>
    /// Sets the layer on the object and, recursively, on every descendant; a null object does
    /// nothing.
    /// </summary>
    public static void SetLayerRecursively(GameObject obj, int newLayer)
    {
        if (null == obj)
        {
            return;
        }

        obj.layer = newLayer;

        foreach (Transform child in obj.transform)
        {
            if (null == child)
            {
                continue;
            }
            SetLayerRecursively(child.gameObject, newLayer);
        }
    }

    /// <summary>
    /// Moves small rendered objects onto layer 8, recursing through every child whatever happens to
    /// its parent. The bounds volume must be strictly below the limit: a 4x4x4 box (64) moves, a
    /// 5x5x5 box (125) does not.
    /// </summary>
    public static void ConvertToNonWalkable(GameObject obj, float volumeLimit = 125.0f)
    {
        if (obj != null)
        {
            Renderer rn = obj.GetComponent<Renderer>();
            // Objects without a Renderer count as infinitely large and keep their layer.
            float volume = Mathf.Infinity;
            if (rn != null)
            {
                volume = rn.bounds.size.x * rn.bounds.size.y * rn.bounds.size.z;
            }
            if (volume < volumeLimit)
            {
                obj.layer = 8;
            }
            foreach (Transform child in obj.transform)
            {
                ConvertToNonWalkable(child.gameObject, volumeLimit);
            }
        }
    }

    /// <summary>
    /// Numbers the nested ZNodes depth-first, giving each node before its children, and returns the
    /// last index used. A root with child A (which has child A1) and child B gets root 0, A 1, A1
    /// 2, B 3, and the call returns 3.
    /// </summary>
    public static int GenerateObject3DNodeIndices(ZNode n, int ind)
    {
        if (n != null)
        {
            n.realIndex = ind;
            if (n.object3D != null)
            {
                foreach (var item in n.object3D.children)
                {
                    if (item is ZNode)
                    {
                        ind++;
                        ind = GenerateObject3DNodeIndices(item as ZNode, ind);
                    }
                }
            }
        }
        return ind;
    }

    /// <summary>
    /// Walks the node tree recursively. Each node with a mesh index and a GameObject gets that mesh
    /// as its shared mesh and the default material. When materials are given, it gets one material
    /// per submesh instead. mesh_index is used as an array position, so it must be in range of
    /// meshArray.
    /// </summary>
    public static void ApplyObject3DMeshes(ZNode n, ZMesh[] meshArray, ZMaterial[] useTheseMaterials = null)
    {
        if (n != null)
        {
            if (n.object3D != null)
            {
                if (n.object3D.mesh_index != -1 && n.unityOb != null)
                {
                    MeshFilter mf = n.unityOb.GetComponent<MeshFilter>();
                    if (mf == null) mf = n.unityOb.AddComponent<MeshFilter>();
                    mf.sharedMesh = meshArray[n.object3D.mesh_index].finalMesh;

                    MeshRenderer mr = n.unityOb.GetComponent<MeshRenderer>();
                    if (mr == null) mr = n.unityOb.AddComponent<MeshRenderer>();


                    mr.material = defaultMaterial;

                    if (useTheseMaterials != null)
                    {
                        if (n.object3D.mesh_index != -1)
                        {
                            // Material slots follow the mesh's submesh order, and each entry is a
                            // position in useTheseMaterials.
                            if (meshArray[n.object3D.mesh_index].subMeshMaterialIndices != null)
                            {
                                Material[] finalMeshMaterials = new Material[meshArray[n.object3D.mesh_index].subMeshMaterialIndices.Count];
                                int temp = 0;
                                foreach (int matInd in meshArray[n.object3D.mesh_index].subMeshMaterialIndices)
                                {
                                    finalMeshMaterials[temp] = useTheseMaterials[matInd].finalMaterial;
                                    temp++;
                                }
                                n.unityOb.GetComponent<MeshRenderer>().materials = finalMeshMaterials;
                            }
                        }
                    }
                }

                // Children are visited even when this node has no mesh or no GameObject.
                foreach (var item in n.object3D.children)
                {
                    if (item is ZNode)
                    {
                        ApplyObject3DMeshes(item as ZNode, meshArray, useTheseMaterials);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Linear remap from one range to another: 5 in [0, 10] mapped to [100, 200] gives 150. Equal
    /// from1 and to1 divide by zero.
    /// </summary>
    public static float Remap(float value, float from1, float to1, float from2, float to2)
    {
        return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
    }

    /// <summary>
    /// Turns a JSON array of materials into ZMaterials whose realIndex is their position in the
    /// array; null input returns null. An entry can carry both a texture and a color part.
    /// </summary>
    public static ZMaterial[] MaterialsFromJSON(string materialsJS, Dictionary<string, ZTexture> textures)
    {
        ZMaterial[] Result = null;
        if (materialsJS != null)
        {
            JSONNode matJson = JSON.Parse(materialsJS);
            int mRelationNumber = 0;
            LinkedList<ZMaterial> preMaterials = new LinkedList<ZMaterial>();
            foreach (JSONNode material in matJson)
            {
                ZMaterial newMaterial = new ZMaterial();
                // SimpleJSON returns a placeholder for an absent key that compares equal to null,
                // so these checks test whether the key is present.
                if (material["Textured"] != null)
                {
                    JSONNode textInfoHolder = material["Textured"];

                    ZTextured texture = new ZTextured();
                    // Only the bare name is kept, so "dir/ROCK.tif" is looked up as "ROCK".
                    texture.texture = Path.GetFileNameWithoutExtension((string)textInfoHolder["texture"]);
                    texture.unk32 = (int)textInfoHolder["unk32"];
                    texture.flag = (bool)textInfoHolder["flag"];
                    texture.pointer = (int)textInfoHolder["pointer"];

                    bool found = false;
                    if (textures != null)
                    {
                        ZTexture manifestTexture = null;
                        if (textures.TryGetValue(texture.texture, out manifestTexture))
                        {
                            texture.ztManifest = manifestTexture;
                            found = true;
                        }
                    }
                    // When the given dictionary lacks the name, the current world's textures are
                    // tried; if both miss, ztManifest stays unset.
                    if (!found && reader != null)
                    {
                        if (reader.world != null)
                        {
                            if (reader.world.manifestTextures != null)
                            {
                                ZTexture manifestTexture = null;
                                if (reader.world.manifestTextures.TryGetValue(texture.texture, out manifestTexture))
                                {
                                    texture.ztManifest = manifestTexture;
                                    found = true;
                                }
                            }
                        }
                    }
                    newMaterial.textured = texture;
                }
                if (material["Colored"] != null)
                {
                    JSONNode colorInfoHolder = material["Colored"];
                    ZColored color = new ZColored();
                    // The byte casts are unchecked, so a value outside 0 to 255 wraps (256 becomes
                    // 0); alpha is fixed at 255.
                    color.color = new Color32() { r = (byte)((int)colorInfoHolder["color"][0]), g = (byte)((int)colorInfoHolder["color"][1]), b = (byte)((int)colorInfoHolder["color"][2]), a = 255 };
                    color.unk00 = (int)colorInfoHolder["unk00"];

                    newMaterial.colored = color;

                }
                preMaterials.AddLast(newMaterial);
                newMaterial.realIndex = mRelationNumber;
                mRelationNumber++;
            }
            Result = new ZMaterial[preMaterials.Count];
            preMaterials.CopyTo(Result, 0);
        }
        return Result;
    }

    /// <summary>
    /// Rebuilds the world's node tree from nodesJS in two passes. The first creates every node and
    /// its GameObject, numbered by position. The second parents nodes by their parent index, which
    /// works because a parent may appear later in the list. If nodesJS is null, the nodes stay as
    /// ClearNodeData left them.
    /// </summary>
    private void GenerateWorldNodes()
    {

        //Clear world nodes initial data
        world.ClearNodeData();

        if (world.nodesJS != null)
        {
            JSONNode nodesJson = JSON.Parse(world.nodesJS);
            Dictionary<int, ZNode> preNodes = new Dictionary<int, ZNode>();
            //Populate node info content
            int nCounter = 0;
            foreach (JSONNode nodeInfo in nodesJson)
            {
                ZNode newNode = GenerateNode(nodeInfo);
                // realIndex is the node's position in the JSON array, which is what the parent
                // fields and GeneratedNodeGameObject_Setparent compare against.
                newNode.realIndex = nCounter;

                preNodes.Add(nCounter, newNode);

                GenerateNodeGameObject(newNode);

                nCounter++;
            }
            //Set up node parenting
            foreach (KeyValuePair<int, ZNode> nodeDef in preNodes)
            {
                ZNode node = nodeDef.Value;
                // Parent -1, a self-reference or an unknown index leaves the node at the top
                // level.
                if (node.parent > -1 && node.parent != node.realIndex)
                {
                    ZNode parner = null;
                    preNodes.TryGetValue(node.parent, out parner);
                    if (parner != null)
                    {
                        if (parner != node)
                        {
                            GeneratedNodeGameObject_Setparent(node, parner);
                        }
                    }
                }
            }
            world.nodes = preNodes.Values.ToArray();
            world.CleanupHierarchy();
        }
    }

    /// <summary>
    /// Generate a ZNode from the JSON Result of the converted DFN File
    /// </summary>
    /// <param name="node"></param>
    public static ZNode GenerateNode(JSONNode node)
    {
        // A null input returns null. Otherwise the node kinds are tested in the order Empty,
        // Object3d, Display, Light, Lod, with a generic fallback for anything else.
        ZNode zn = null;
        if (node != null)
        {
            zn = new ZNode();
            if (node["Empty"] != null)
            {
                var oe = node["Empty"];
                {
                    var rE = new ZEmpty();
                    rE.name = (string)oe["name"];
                    rE.parent = (int)oe["parent"];
                    rE.zone_id = (int)oe["zone_id"];
                    // Empty nodes parse their flags from a JSON string, while Object3d and Lod use
                    // ZNodeBitFlags.FromJSONNode.
                    rE.flags = JsonUtility.FromJson<ZNodeBitFlags>((string)oe["flags"]);
                    rE.unk044 = (int)oe["unk044"];
                    JSONNode jsn = oe["unk116"];
                    // A bounding-box field is copied only when it holds exactly six numbers;
                    // otherwise it keeps its default.
                    if (jsn != null)
                        if (jsn.Count == 6)
                            rE.bboxes.unk116.asArray = jsn;
                    JSONNode jsn2 = oe["unk140"];
                    if (jsn2 != null)
                        if (jsn2.Count == 6)
                            rE.bboxes.unk140.asArray = jsn2;
                    JSONNode jsn3 = oe["unk164"];
                    if (jsn3 != null)
                        if (jsn3.Count == 6)
                            rE.bboxes.unk164.asArray = jsn3;
                    zn.abstractNodeType = ZNode.NodeType.Empty;
                    zn.obj = rE;
                }
            }
            else if (node["Object3d"] != null)
            {
                {
                    var oe = node["Object3d"];
                    var rE = new ZObject3D();

                    rE.name = (string)oe["name"];
                    rE.parent = (int)oe["parent"];
                    rE.matrix_signs = (int)oe["matrix_signs"];
                    rE.mesh_index = (int)oe["mesh_index"];
                    // Rotation is stored in radians; it is converted with Rad2Deg when applied to
                    // a transform.
                    if (oe["transformation"] != null)
                    {
                        rE.transformation = new ZTransformation()
                        {
                            rotation = new Vector3((float)oe["transformation"]["rotation"][0], (float)oe["transformation"]["rotation"][1], (float)oe["transformation"]["rotation"][2]),
                            translation = new Vector3((float)oe["transformation"]["translation"][0], (float)oe["transformation"]["translation"][1], (float)oe["transformation"]["translation"][2])
                        };
                        // Mirroring negates the translation's x and reflects the rotation axis
                        // across the plane with normal up, which negates its y. For example, a yaw
                        // about (0,1,0) is turned into the same angle about (0,-1,0), reversing
                        // its direction.
                        if (mirrorData)
                        {
                            rE.transformation.translation = Vector3.Reflect(rE.transformation.translation, Vector3.right);
                            
                            float axisAngle;
                            Vector3 axis;

                            Quaternion.Euler(rE.transformation.rotation * Mathf.Rad2Deg).ToAngleAxis(out axisAngle, out axis);
                            axis = Vector3.Reflect(axis, Vector3.up);
                            rE.transformation.rotation = Quaternion.AngleAxis(axisAngle, axis).eulerAngles * Mathf.Deg2Rad;
                        }
                    }
                    JSONNode jsn = oe["unk116"];
                    if (jsn != null)
                        if (jsn.Count == 6)
                            rE.bboxes.unk116.asArray = jsn;
                    JSONNode jsn2 = oe["unk140"];
                    if (jsn2 != null)
                        if (jsn2.Count == 6)
                            rE.bboxes.unk140.asArray = jsn2;
                    JSONNode jsn3 = oe["unk164"];
                    if (jsn3 != null)
                        if (jsn3.Count == 6)
                            rE.bboxes.unk164.asArray = jsn3;
                    rE.flags = ZNodeBitFlags.FromJSONNode(oe["flags"]);
                    // Children are copied as raw JSON first, then JSON objects become nested
                    // ZNodes built recursively, while other values are kept as JSON nodes.
                    if (oe["children"] != null)
                    {
                        rE.children = new object[oe["children"].Count];
                        for (int cN = 0; cN < oe["children"].Count; cN++)
                        {
                            rE.children[cN] = oe["children"][cN];
                        }
                        LinkedList<object> extraChild = new LinkedList<object>();
                        foreach (object item in rE.children)
                        {
                            if (item is JSONNode)
                            {
                                JSONNode jItem = item as JSONNode;
                                if (jItem.Tag == JSONNodeType.Object)
                                {

                                    ZNode znItem = GenerateNode(jItem);
                                    extraChild.AddLast(znItem);

                                }
                                else
                                {
                                    extraChild.AddLast(jItem);
                                }
                            }
                        }
                        rE.children = new object[extraChild.Count];
                        extraChild.CopyTo(rE.children, 0);
                    }
                    zn.abstractNodeType = ZNode.NodeType.Object3d;
                    zn.obj = rE;
                }
            }
            else if (node["Display"] != null)
            {
                {
                    var oe = node["Display"];
                    var rE = new ZDisplay();

                    rE.clear_color = (Vector3)oe["clear_color"];
                    rE.data_ptr = (int)oe["data_ptr"];
                    rE.resolution = (Vector2)oe["resolution"];

                    zn.abstractNodeType = ZNode.NodeType.Display;
                    zn.obj = rE;
                }
            }
            else if (node["Light"] != null)
            {
                {
                    var oe = node["Light"];
                    var rE = new ZLight();

                    rE.ambient = (float)oe["ambient"];
                    rE.color = (Vector3)oe["color"];
                    rE.data_ptr = (int)oe["data_ptr"];
                    rE.diffuse = (float)oe["diffuse"];
                    rE.direction = (Vector3)oe["direction"];
                    rE.parent_ptr = (int)oe["parent_ptr"];
                    rE.range = (Vector2)oe["range"];

                    zn.abstractNodeType = ZNode.NodeType.Light;
                    zn.obj = rE;
                }
            }
            else if (node["Lod"] != null)
            {
                {
                    var oe = node["Lod"];
                    var rE = new ZLod();
                    rE.level = (bool)oe["level"];
                    {
                        string nameHolder = "range";
                        if (oe[nameHolder] != null)
                        {
                            rE.range = new float[oe[nameHolder].Count];
                            for (int i = 0; i < oe[nameHolder].Count; i++)
                            { rE.range[i] = (float)oe[nameHolder][i]; }
                        }
                    }
                    rE.unk60 = (double)oe["unk60"];
                    rE.unk76 = oe["unk76"];
                    rE.flags = ZNodeBitFlags.FromJSONNode(oe["flags"]);
                    rE.zone_id = (int)oe["zone_id"];
                    rE.area_partition = oe["area_partition"];
                    rE.parent = (int)oe["parent"];
                    if (oe["children"] != null)
                    {
                        rE.children = new object[oe["children"].Count];
                        for (int i = 0; i < oe["children"].Count; i++)
                        { rE.children[i] = oe["children"][i]; }
                    }
                    rE.data_ptr = (int)oe["data_ptr"];
                    rE.parent_array_ptr = (int)oe["parent_array_ptr"];
                    rE.children_array_ptr = (int)oe["children_array_ptr"];
                    {
                        string nameHolder = "unk116";
                        if (oe[nameHolder] != null)
                        {
                            rE.unk116 = new float[oe[nameHolder].Count];
                            for (int i = 0; i < oe[nameHolder].Count; i++)
                            { rE.unk116[i] = (float)oe[nameHolder][i]; }
                        }
                    }
                    rE.name = (string)oe["name"];

                    zn.abstractNodeType = ZNode.NodeType.Lod;
                    zn.obj = rE;
                }
            }
            else
            {
                // Tests only the six listed names. Display, Lod and Light were already handled
                // above, so in this branch only Camera, World or Window can match, and the last
                // match wins. The node's first child becomes obj whatever its type.
                for (int i = 0; i < 128; i++)
                {
                    ZNode.NodeType checkType = (ZNode.NodeType)i;
                    switch (checkType)
                    {
                        case ZNode.NodeType.Camera:
                        case ZNode.NodeType.World:
                        case ZNode.NodeType.Window:
                        case ZNode.NodeType.Display:
                        case ZNode.NodeType.Lod:
                        case ZNode.NodeType.Light:
                            if (node[checkType.ToString()] != null)
                            {
                                zn.abstractNodeType = checkType;
                            }
                            break;
                    }
                }
                zn.obj = node[0];
            }
        }
        return zn;
    }

    /// <summary>
    /// Gives a node a GameObject once, skipping nodes that already have one. Every node starts as a
    /// cube primitive with the dummy material. For Object3d nodes, the mesh code later reuses the
    /// cube's MeshFilter and MeshRenderer and replaces its mesh and materials.
    /// </summary>
    public static void GenerateNodeGameObject(ZNode zn)
    {
        if (zn != null)
        {
            if (zn.unityOb == null)
            {
                GameObject safetyPin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // DestroyImmediate removes the collider at once instead of at the end of the
                // frame.
                DestroyImmediate(safetyPin.GetComponent<BoxCollider>());
                safetyPin.GetComponent<MeshRenderer>().material = dummyMaterial;
                zn.unityOb = safetyPin;
                zn.unityOb.AddComponent<ZNodeInstance>().zNode = zn;
                zn.unityOb.name = zn.name;

                switch (zn.nodeType)
                {
                    case ZNode.NodeType.Object3d:
                        if (zn.object3D != null)
                        {
                            // Nested Object3d children are not part of the flat index list, so
                            // they are parented without the index check.
                            foreach (var item in zn.object3D.children)
                            {
                                if (item is ZNode)
                                {
                                    GenerateNodeGameObject(item as ZNode);
                                    GeneratedNodeGameObject_Setparent(item as ZNode, zn, false);
                                }
                            }
                        }
                        break;
                    case ZNode.NodeType.Light:
                        if (zn.light != null)
                        {
                            // A light node becomes a directional light with soft low-resolution
                            // shadows at strength 0.75. Its range comes from the second range
                            // value.
                            var li = zn.unityOb.AddComponent<Light>();
                            li.type = LightType.Directional;
                            li.range = zn.light.range.y;
                            li.color = new Color(zn.light.color.x, zn.light.color.y, zn.light.color.z, 1);
                            li.shadows = LightShadows.Soft;
                            li.shadowResolution = UnityEngine.Rendering.LightShadowResolution.Low;
                            li.shadowStrength = 0.75f;
                            // Sets the global ambient color, so the last light node processed
                            // wins. Multiplying a Color by a float scales alpha too: color (1,
                            // 0.8, 0.6) with ambient 0.5 gives (0.5, 0.4, 0.3, 0.5).
                            RenderSettings.ambientLight = new Color(zn.light.color.x, zn.light.color.y, zn.light.color.z, 1) * zn.light.ambient;
                            // The direction is taken as Euler angles in radians, negated and
                            // converted to degrees.
                            Quaternion rotHolder = Quaternion.Euler(-zn.light.direction * Mathf.Rad2Deg);
                            zn.unityOb.transform.rotation = rotHolder;
                        }
                        break;
                    case ZNode.NodeType.Display:
                        if (zn.display != null)
                        {
                            // A display node sets the main camera's clear color; LoadWorld may
                            // later overwrite it with the fog color.
                            if (Camera.main != null) Camera.main.backgroundColor = new Color(zn.display.clear_color.x, zn.display.clear_color.y, zn.display.clear_color.z, 1);
                        }
                        break;
                    default:
                        break;
                }

            }
        }
    }

    /// <summary>
    /// Parents node under newParent and resets its local transform by node type. With useIndex set,
    /// this happens only when newParent's realIndex equals node.parent. Nothing happens when the
    /// two are the same node.
    /// </summary>
    public static void GeneratedNodeGameObject_Setparent(ZNode node, ZNode newParent, bool useIndex = true)
    {
        if (newParent != node)
        {
            if (!useIndex || (newParent.realIndex == node.parent && useIndex))
            {
                // SetParent keeps the world position by default, so node types not handled below
                // keep their world placement.
                node.unityOb.transform.SetParent(newParent.unityOb.transform);
                switch (node.nodeType)
                {
                    case ZNode.NodeType.Object3d:
                        if (node.object3D != null)
                        {
                            // An Object3d without a transformation sits exactly at its parent; one
                            // with a transformation gets its stored rotation (radians to degrees)
                            // and translation as local values.
                            if (node.object3D.transformation == null)
                            {
                                node.unityOb.transform.localPosition = Vector3.zero;
                                node.unityOb.transform.localRotation = Quaternion.identity;
                            }
                            else
                            {
                                node.unityOb.transform.localEulerAngles = node.object3D.transformation.rotation * Mathf.Rad2Deg;
                                node.unityOb.transform.localPosition = node.object3D.transformation.translation;
                            }
                        }
                        break;
                    case ZNode.NodeType.Lod:
                    case ZNode.NodeType.Empty:
                        node.unityOb.transform.localPosition = Vector3.zero;
                        node.unityOb.transform.localRotation = Quaternion.identity;
                        break;
                    default:
                        break;
                }
            }
        }
    }
    
    /// <summary>
    /// Parses and cleans meshes only while world.meshes is null, so a repeated call reuses them;
    /// BakeMeshes runs on every call.
    /// </summary>
    private void GenerateWorldMeshes()
    {
        if (world != null)
        {
            if (world.meshesJS != null)
            {
                if (world.meshes == null)
                {
                    JSONNode meshesJson = JSON.Parse(world.meshesJS);
                    Dictionary<int, ZMesh> preMeshes = RawJsonZMeshes(meshesJson);
                    world.meshes = preMeshes.Values.ToArray();
                    CleanupRawMeshes(world.meshes);
                }
            }
            BakeMeshes(world.meshes, this);
        }
    }

    /// <summary>
    /// Builds a ZMesh from each JSON geometry that has vertices, keyed by its position in the
    /// array. Entries without vertices are skipped but still use up a position: [A, empty, B] gives
    /// keys 0 and 2. Baking matches nodes through realIndex, not array position.
    /// </summary>
    public static Dictionary<int, ZMesh> RawJsonZMeshes(JSONNode data)
    {
        Dictionary<int, ZMesh> preMeshs = new Dictionary<int, ZMesh>();
        int meshCount = 0;
        foreach (JSONNode geom in data)
        {
            JSONNode vertices = geom["vertices"];
            if (vertices != null)
            {
                ZMesh mesh = new ZMesh();
                mesh.realIndex = meshCount;
                //Vertices
                mesh.vertices = new ZVertex[vertices.Count];
                for (int i = 0; i < vertices.Count; i++)
                {
                    mesh.vertices[i] = new ZVertex()
                    {
                        x = (float)vertices[i][0],
                        y = (float)vertices[i][1],
                        z = (float)vertices[i][2],
                        myIndex = i,
                        zipperOriginalIndex = i
                    };
                    // Mirroring negates the vertex's x, matching the mirrored node translations.
                    if (mirrorData)
                    {
                        mesh.vertices[i].vertex = Vector3.Reflect(mesh.vertices[i].vertex, Vector3.right);
                    }
                }
                preMeshs.Add(meshCount, mesh);

                //Normals
                JSONNode normals = geom["normals"];
                if (normals != null)
                {
                    LinkedList<ZNormal> lNormals = new LinkedList<ZNormal>();
                    foreach (JSONNode normal in normals)
                    {
                        var newNormal = new ZNormal()
                        {
                            x = (float)normal[0],
                            y = (float)normal[1],
                            z = (float)normal[2]
                        };
                        if (mirrorData)
                        {
                            // Normals are reflected the same way and then renormalized.
                            newNormal.normal = Vector3.Reflect(newNormal.normal, Vector3.right).normalized;
                        }
                        lNormals.AddLast(newNormal);
                    }
                    mesh.normals = new ZNormal[lNormals.Count];
                    lNormals.CopyTo(mesh.normals, 0);
                }

                //Polygons
                JSONNode polygons = geom["polygons"];
                if (polygons != null)
                {
                    LinkedList<ZPolygon> lPolygons = new LinkedList<ZPolygon>();
                    foreach (JSONNode poly in polygons)
                    {
                        ZPolygon zPoly = new ZPolygon();
                        //Vertex Indices
                        JSONNode polVertices = poly["vertex_indices"];
                        if (polVertices != null)
                        {
                            zPoly.vertex_indices = new int[polVertices.Count];
                            for (int i = 0; i < polVertices.Count; i++)
                            {
                                zPoly.vertex_indices[i] = polVertices[i].AsInt;
                            }
                        }
                        //UV Coords
                        JSONNode uvCoords = poly["uv_coords"];
                        if (uvCoords != null)
                        {
                            zPoly.uv_coords = new Zuv[uvCoords.Count];
                            for (int i = 0; i < uvCoords.Count; i++)
                            {
                                // Each UV corner records the vertex index of the same corner, so
                                // uv_coords and vertex_indices must have the same length.
                                zPoly.uv_coords[i] = new Zuv()
                                {
                                    u = (float)uvCoords[i][0],
                                    v = (float)uvCoords[i][1],
                                    vIndex = (int)polVertices[i]
                                };
                            }
                        }
                        else
                        {
                            //Many world tris dont have a tiling method, so temporarily baking in zero
                            zPoly.uv_coords = new Zuv[polVertices.Count];
                            // Without UVs, every corner gets (0, 0); this branch needs
                            // vertex_indices to be present.
                            for (int i = 0; i < polVertices.Count; i++)
                            {
                                zPoly.uv_coords[i] = new Zuv()
                                {
                                    u = 0,
                                    v = 0,
                                    vIndex = (int)polVertices[i]
                                };
                            }
                        }

                        //Normal indices
                        JSONNode normInds = poly["normal_indices"];
                        if (normInds != null)
                        {
                            zPoly.normal_indices = new ZNormal[normInds.Count];
                            for (int i = 0; i < normInds.Count; i++)
                            {
                                // Normal indices are resolved to the ZNormal objects themselves,
                                // which works because the normals were parsed above.
                                zPoly.normal_indices[i] = mesh.normals[(int)normInds[i]];
                            }
                        }
                        //End the analysis with int scalars
                        zPoly.texture_index = (int)poly["texture_index"];
                        zPoly.texture_info = (int)poly["texture_info"];
                        lPolygons.AddLast(zPoly);

                    }
                    if (lPolygons != null)
                    {
                        mesh.polygons = new ZPolygon[lPolygons.Count];
                        lPolygons.CopyTo(mesh.polygons, 0);
                    }
                }
            }
            // Counts every entry, including skipped ones, so keys stay equal to JSON positions.
            meshCount++;
        }

        return preMeshs;
    }

    /// <summary>
    /// Gives every polygon corner its own vertex, so each polygon can keep its own UVs; Unity
    /// stores one UV per vertex. For example, two triangles sharing an edge (4 vertices, 6 corners)
    /// become 6 vertices numbered 0 to 5, with polygons [0,1,2] and [3,4,5]. Meshes that already
    /// have a finalMesh are skipped.
    /// </summary>
    public static void CleanupRawMeshes(ZMesh[] meshes)
    {
        foreach (var m in meshes)
        {
            if (m.finalMesh == null)
            {
                LinkedList<LinkedList<VertexShift>> permanentTriangles = new LinkedList<LinkedList<VertexShift>>();
                foreach (var p in m.polygons)
                {
                    LinkedList<VertexShift> triangle = new LinkedList<VertexShift>();
                    for (int v = 0; v < p.vertex_indices.Length; v++)
                    {
                        VertexShift vs = new VertexShift();
                        vs.vec = m.vertices[p.vertex_indices[v]];
                        vs.oldIndx = p.vertex_indices[v];
                        vs.isolatedUV = p.uv_coords[v].uv;
                        vs.zPol = p;
                        triangle.AddLast(vs);
                    }
                    permanentTriangles.AddLast(triangle);
                }

                LinkedList<ZVertex> vertices = new LinkedList<ZVertex>();
                LinkedList<ZNormal> normals = new LinkedList<ZNormal>();
                LinkedList<ZPolygon> polygons = new LinkedList<ZPolygon>();


                // Numbers the new vertices continuously across all polygons of the mesh, in
                // polygon and corner order.
                int vCounter = 0;
                foreach (var tri in permanentTriangles)
                {
                    Dictionary<int, Vector2> uvMap = new Dictionary<int, Vector2>();
                    ZPolygon Result = new ZPolygon();
                    int nCounter = 0;
                    foreach (var vertInfo in tri)
                    {
                        ZVertex vm = new ZVertex();
                        vm.myIndex = vCounter;
                        vm.vertex = vertInfo.vec.vertex;
                        vertices.AddLast(vm);

                        // A corner's normal is appended only when its polygon has one at that
                        // position, so the normals line up with the vertices only when every
                        // corner has one. BakeMeshes checks the counts before using them.
                        if (vertInfo.zPol.normal_indices != null)
                        {
                            if (vertInfo.zPol.normal_indices.Length - 1 >= nCounter)
                            {
                                if (vertInfo.zPol.normal_indices[nCounter] != null)
                                {
                                    normals.AddLast(vertInfo.zPol.normal_indices[nCounter]);
                                }
                            }
                        }

                        vertInfo.newIndx = vCounter;
                        // The new indices are unique, so Add never clashes. Dictionary Keys and
                        // Values enumerate in the same order, so the vertex list and UV list below
                        // stay paired.
                        uvMap.Add(vertInfo.newIndx, vertInfo.isolatedUV);

                        Result.texture_info = vertInfo.zPol.texture_info;
                        Result.texture_index = vertInfo.zPol.texture_index;

                        vCounter++;
                        nCounter++;
                    }
                    // These are this polygon's new vertex numbers in corner order, for example
                    // [3,4,5] for the second triangle.
                    Result.vertex_indices = uvMap.Keys.ToArray();

                    Result.uv_coords = new Zuv[uvMap.Count];
                    int uCounter = 0;
                    foreach (Vector2 uvPart in uvMap.Values)
                    {
                        Result.uv_coords[uCounter] = new Zuv();
                        Result.uv_coords[uCounter].vIndex = Result.vertex_indices[uCounter];
                        Result.uv_coords[uCounter].uv = uvPart;
                        uCounter++;
                    }

                    polygons.AddLast(Result);
                }

                m.vertices = new ZVertex[vertices.Count];
                vertices.CopyTo(m.vertices, 0);

                m.polygons = new ZPolygon[polygons.Count];
                polygons.CopyTo(m.polygons, 0);

                // The new arrays replace the shared-vertex data, so after this call vertex indices
                // refer to the unshared layout.
                m.normals = new ZNormal[normals.Count];
                normals.CopyTo(m.normals, 0);
            }
        }
    }

    /// <summary>
    /// Bakes every unbaked ZMesh into a Unity Mesh with one submesh per texture index. When given a
    /// Main, it then assigns the meshes and materials to the world nodes. That assignment step runs
    /// even for meshes baked earlier, which is what LoadWorld's second call relies on.
    /// </summary>
    public static void BakeMeshes(ZMesh[] meshes, System.Object reader = null)
    {
        int meshCount = 0;
        foreach (var item in meshes)
        {
            if (item.finalMesh == null)
            {
                //POLY INFO
                Dictionary<int, LinkedList<ZPolygon>> preSubMeshArrayBuilder = new Dictionary<int, LinkedList<ZPolygon>>();
                // Groups polygons by texture_index, keeping their first-seen order; each group
                // becomes one submesh.
                foreach (var poly in item.polygons)
                {
                    if (!preSubMeshArrayBuilder.ContainsKey(poly.texture_index))
                    {
                        LinkedList<ZPolygon> polyHolder = new LinkedList<ZPolygon>();
                        polyHolder.AddLast(poly);
                        preSubMeshArrayBuilder.Add(poly.texture_index, polyHolder);
                    }
                    else
                    {
                        preSubMeshArrayBuilder[poly.texture_index].AddLast(poly);
                    }
                }
                string debugName = string.Empty;

                //MESH INFO
                Mesh tempMesh = new Mesh();
                // Named after realIndex so the mesh can be traced back to its JSON position.
                tempMesh.name = item.realIndex.ToString();
                // The submesh count starts at the number of groups and is lowered below for groups
                // that produce no triangles.
                tempMesh.subMeshCount = preSubMeshArrayBuilder.Count;
                tempMesh.vertices = new Vector3[item.vertices.Length];

                Vector3[] tverts = new Vector3[item.vertices.Length];

                Vector2[] meshuv = new Vector2[item.vertices.Length];

                for (int i = 0; i < item.vertices.Length; i++)
                {
                    tverts[i] = item.vertices[i].vertex;
                }
                tempMesh.vertices = tverts;

                LinkedList<int> materialIndices = new LinkedList<int>();

                // Counts the submeshes actually filled; empty groups do not advance it.
                int submeshIndexAssign = 0;

                foreach (var item2 in preSubMeshArrayBuilder)
                {
                    LinkedList<ZVertex> preTriangleCollection = new LinkedList<ZVertex>();
                    int matIndex = -1;

                    foreach (var p in item2.Value)
                    {
                        matIndex = p.texture_index;
                        // Polygons of up to 8 vertices are fanned from their first corner.
                        // [a,b,c,d] emits a,b,c, then a,c, then d, giving triangles (a,b,c) and
                        // (a,c,d); a triangle emits just a,b,c.
                        if (p.vertex_indices.Length <= 8)
                        {
                            int vertexCount = 0;
                            for (int v = 0; v < p.vertex_indices.Length; v++)
                            {
                                preTriangleCollection.AddLast(item.vertices[p.vertex_indices[v]]);
                                vertexCount++;
                                if (vertexCount >= 3 && vertexCount < p.vertex_indices.Length)
                                {
                                    preTriangleCollection.AddLast(item.vertices[p.vertex_indices[0]]);
                                    preTriangleCollection.AddLast(item.vertices[p.vertex_indices[v]]);
                                }
                            }
                        }
                        else
                        {
                            // Larger polygons go through the Triangulator; its indices point into
                            // zarray and are reversed before use.
                            ZVertex[] zarray = new ZVertex[p.vertex_indices.Length];
                            for (int v = 0; v < p.vertex_indices.Length; v++)
                            {
                                zarray[v] = item.vertices[p.vertex_indices[v]];
                            }
                            Triangulator contourTriangulator = new Triangulator(zarray);

                            var triangleIndices = contourTriangulator.Triangulate().Reverse().ToArray();

                            foreach (int index in triangleIndices)
                            {
                                preTriangleCollection.AddLast(zarray[index]);
                            }
                        }

                        // UVs are written per vertex index; after CleanupRawMeshes each corner has
                        // its own vertex, so corners do not overwrite each other's UVs.
                        for (int v = 0; v < p.vertex_indices.Length; v++)
                        {
                            if (p.uv_coords != null)
                            {
                                meshuv[p.vertex_indices[v]].x = p.uv_coords[v].u;
                                meshuv[p.vertex_indices[v]].y = p.uv_coords[v].v;
                            }
                        }
                    }

                    // Each group is created with at least one polygon, so matIndex is that group's
                    // texture index; the list's order gives each submesh its material.
                    if (matIndex != -1) materialIndices.AddLast(matIndex);

                    // Triangle entries are the vertices' myIndex values, which match their
                    // positions in the vertex array set above.
                    int[] tList = new int[preTriangleCollection.Count];

                    //CCW rule
                    int tListIndex = 0;
                    foreach (var pt in preTriangleCollection)
                    {
                        tList[tListIndex] = pt.myIndex;
                        tListIndex++;
                    }
                    // Mirroring flips handedness, so the whole index list is reversed to flip
                    // every triangle's winding. a,b,c,a,c,d becomes d,c,a,c,b,a, which keeps the
                    // same triangles facing the other way.
                    if (mirrorData)
                    {
                        tList = tList.Reverse().ToArray();
                    }

                    // A group without triangles gets no submesh slot, and the submesh count is
                    // lowered instead.
                    if (tList.Length > 0)
                    {
                        tempMesh.SetTriangles(tList, submeshIndexAssign);
                        submeshIndexAssign++;
                    }
                    else tempMesh.subMeshCount -= 1;
                }
                item.subMeshMaterialIndices = materialIndices;

                tempMesh.uv = meshuv;

                // Normals are computed first, then replaced by the stored ones only when there is
                // exactly one per vertex.
                tempMesh.RecalculateNormals();

                if (item.normals != null && item.normals.Length > 0 && item.normals.Length == item.vertices.Length)
                {
                    Vector3[] newNormals = tempMesh.normals;
                    for (int i = 0; i < newNormals.Length; i++)
                    {
                        newNormals[i] = item.normals[i].normal;
                    }
                    tempMesh.normals = newNormals;
                }
                //Calc tangents
                tempMesh.RecalculateTangents();
                // Bounds are recomputed after the final vertices and normals are set.
                tempMesh.RecalculateBounds();

                //building the gameobject assembly
                item.meshGameObject = new GameObject(debugName + meshCount.ToString());
                MeshFilter mf = item.meshGameObject.AddComponent<MeshFilter>();
                mf.mesh = tempMesh;
                MeshRenderer mr = item.meshGameObject.AddComponent<MeshRenderer>();
                mr.material = defaultMaterial;
                item.finalMesh = tempMesh;
                // The baked mesh is kept on an inactive GameObject hidden from the hierarchy;
                // world nodes use the mesh through finalMesh.
                item.meshGameObject.SetActive(false);
                item.meshGameObject.hideFlags = HideFlags.HideInHierarchy;

                meshCount++;
            }



            // Only a Main reader triggers material assignment; other callers just get the baked
            // meshes.
            if (reader != null)
            {
                if (reader is Main)
                {
                    // Builds one material per submesh through GetMaterial, creating each on first
                    // use, then offers the mesh to every world node.
                    Material[] finalMeshMaterials = new Material[item.subMeshMaterialIndices.Count];
                    for (int smCount = 0; smCount < item.subMeshMaterialIndices.Count; smCount++)
                    {
                        finalMeshMaterials[smCount] = (reader as Main).GetMaterial(item.subMeshMaterialIndices.ElementAt(smCount));
                    }
                    foreach (var sceneObj in (reader as Main).world.nodes)
                    {
                        Object3d_ApplyMesh(sceneObj, item, item.meshGameObject.GetComponent<MeshRenderer>(), finalMeshMaterials);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Attaches a baked mesh to a node only when its mesh_index equals the mesh's realIndex. It
    /// reuses the node's existing filter and renderer, and the matArray argument replaces all of
    /// the node's materials.
    /// </summary>
    public static void Object3d_ApplyMesh(ZNode zn, ZMesh zMesh, MeshRenderer mr, Material[] matArray)
    {
        if (zn.object3D != null)
        {
            if (zn.object3D.mesh_index == zMesh.realIndex)
            {
                ZNodeBitFlags flagSniff = zn.object3D.flags;

                MeshFilter mf = zn.unityOb.GetComponent<MeshFilter>();
                if (mf == null) mf = zn.unityOb.AddComponent<MeshFilter>();
                mf.sharedMesh = zMesh.finalMesh;

                MeshRenderer mrZn = zn.unityOb.GetComponent<MeshRenderer>();
                if (mrZn == null) mrZn = zn.unityOb.AddComponent<MeshRenderer>();

                mrZn.materials = matArray;

                // Nodes flagged as altitude surfaces get one MeshCollider, added only if none
                // exists yet.
                if (flagSniff.altitude_surface)
                {
                    if (zn.unityOb.GetComponent<MeshCollider>() == null)
                    {
                        zn.unityOb.AddComponent<MeshCollider>();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disables, without removing, every MeshCollider on t and its descendants; null does nothing.
    /// </summary>
    public static void DisableAllMeshColliders(Transform t)
    {
        if (t != null)
        {
            MeshCollider mc = t.gameObject.GetComponent<MeshCollider>();
            if (mc != null)
            {
                mc.enabled = false;

            }

            foreach (Transform t2 in t)
            {
                DisableAllMeshColliders(t2);
            }
        }
    }

    /// <summary>
    /// Returns the Unity material for world material ind and caches it in world.sceneMaterials; it
    /// returns null if anything throws.
    /// </summary>
    public Material GetMaterial(int ind)
    {
        // Grows the cache to ind + 1 while keeping existing entries: length 3 and ind 5 give
        // length 6, with entries 0 to 2 kept.
        if (world.sceneMaterials == null) world.sceneMaterials = new Material[ind + 1];

        if (world.sceneMaterials.Length - 1 < ind)
        {
            Material[] oldSM = new Material[ind + 1];
            world.sceneMaterials.CopyTo(oldSM, 0);
            world.sceneMaterials = oldSM;
        }

        try
        {
            if (world.sceneMaterials.Length - 1 >= ind)
            {
                if (world.sceneMaterials[ind] == null)
                {
                    ZMaterial temp = world.materials[ind];
                    if (temp != null)
                    {
                        if (temp.textured != null)
                        {
                            // Textures with no alpha use a copy of the opaque material, and Full
                            // alpha uses a copy of the transparent one.
                            switch (temp.textured.ztManifest.alpha)
                            {
                                case ZTexture.AlphaMode.None:
                                    world.sceneMaterials[ind] = Instantiate(defaultMaterial); break;
                                case ZTexture.AlphaMode.Full:
                                    world.sceneMaterials[ind] = Instantiate(defaultMaterialAlpha);
                                    // Some listed textures switch to an additive particle shader;
                                    // two others use a billboard additive shader with render queue
                                    // 3000.
                                    switch (world.materials[ind].textured.ztManifest.texture.name)
                                    {
                                        case "BEAMBLUE":
                                        case "BEAMRED":
                                        case "BEAMGRN":
                                        case "GAUSMUZ":
                                        case "ppctrail":
                                        case "red_starburst":
                                        case "ric_yellow":
                                            world.sceneMaterials[ind].shader = Shader.Find("Particles/Additive"); break;
                                        case "spark_part":
                                        case "point_flare":
                                            world.sceneMaterials[ind].shader = Shader.Find("UnMech3/FullBillboard/Additive");
                                            world.sceneMaterials[ind].renderQueue = 3000;
                                            break;
                                        default:
                                            break;
                                    }
                                    break;
                                default:
                                    break;
                            }
                            // The texture goes into both the main and the occlusion slot.
                            world.sceneMaterials[ind].SetTexture("_MainTex", world.materials[ind].textured.ztManifest.texture);
                            world.sceneMaterials[ind].SetTexture("_OcclusionMap", world.materials[ind].textured.ztManifest.texture);
                        }
                        else if (temp.colored != null)
                        {
                            // Colored materials are copies of defaultColored tinted with the
                            // material color.
                            world.sceneMaterials[ind] = Instantiate(defaultColored);
                            world.sceneMaterials[ind].color = temp.colored.color;
                            world.sceneMaterials[ind].color = new Color(world.sceneMaterials[ind].color.r, world.sceneMaterials[ind].color.g, world.sceneMaterials[ind].color.b, world.sceneMaterials[ind].color.a);
                        }
                    }
                }
            }

            return world.sceneMaterials[ind];
        }
        catch
        {
            // Any failure, such as a missing texture entry, makes the node get a null material
            // slot.
            return null;
        }
    }

    public static UnityEngine.Material defaultColored;
    /// <summary>
    /// Created once in Start from resources; meshes and nodes built before Start would reference
    /// null materials.
    /// </summary>
    public static UnityEngine.Material defaultMaterial;
    public static UnityEngine.Material defaultMaterialAlpha;
    public static UnityEngine.Material dummyMaterial;

    /// <summary>
    /// Builds a standalone object from a JSON definition. The "root" node is numbered depth-first
    /// to match its mesh indices and given GameObjects. The "meshes" entry is then applied by array
    /// position with the optional materials, and the root's GameObject is returned. A null
    /// definition returns null.
    /// </summary>
    public static GameObject LoadIndObject3D(JSONNode mech, ZMaterial[] useTheseMaterials = null)
    {
        if (mech != null)
        {
            LinkedList<ZNode> zTopNodes = new LinkedList<ZNode>();
            if (mech["root"] != null)
            {
                ZNode rt = GenerateNode(mech["root"]);
                if (rt != null)
                {
                    // Numbering starts at 0 for the root; the return value is not needed here.
                    GenerateObject3DNodeIndices(rt, 0);

                    zTopNodes.AddLast(rt);
                }
            }
            foreach (ZNode rt3 in zTopNodes)
            {
                GenerateNodeGameObject(rt3);
            }
            // Meshes come from JsonZmesh.Meshes and are matched by array position, unlike the
            // world path, which matches by realIndex.
            if (mech["meshes"] != null)
            {
                ZMesh[] meshArray = JsonZmesh.Meshes(mech);
                foreach (ZNode rt3 in zTopNodes)
                {
                    ApplyObject3DMeshes(rt3, meshArray, useTheseMaterials);
                }
            }
            if (zTopNodes != null)
            {
                return zTopNodes.First.Value.unityOb;
            }
            else return null;
        }
        return null;
    }

    /// <summary>
    /// Produces one line per transform, depth-first, with one more leading space per level: root
    /// with child A and grandchild B gives "root\n A\n  B\n".
    /// </summary>
    string HierarchyTextCreate(Transform t, string indentation = "")
    {
        string Result = string.Empty;
        if (t != null)
        {
            Result = indentation + t.gameObject.name + "\n";
            foreach (Transform child in t)
            {
                {
                    Result += HierarchyTextCreate(child, " " + indentation);
                }
            }
        }
        return Result;
    }

    /// <summary>
    /// Global switch read at load time by motions, node transforms, vertices, normals, HackRotation
    /// and triangle winding; changing it after data is loaded mixes mirrored and unmirrored data.
    /// </summary>
    public static bool mirrorData = true;

    /// <summary>
    /// Keeps the rotation angle and reflects the axis across the plane with the given normal; 90
    /// degrees about up, reflected with plane up, becomes 90 degrees about down.
    /// </summary>
    public static Quaternion MirrorQuaternion(Quaternion quat, Vector3 plane)
    {
        float anglo;
        Vector3 axis;
        quat.ToAngleAxis(out anglo, out axis);
        axis = Vector3.Reflect(axis, plane);
        return Quaternion.AngleAxis(anglo, axis);
    }

}
