/*
 * Turns a CSV sheet of critical items into blueprints. Load parses the sheet into Row objects, one
 * per data line, and must run before AddToVault. AddToVault converts each Row with RowToCriticalBP
 * and stores the named results in the vault's stockpile by id. For weapons, RowToCriticalBP builds
 * a ZBallistic whose numbers come from the row and whose flyout, fire and sound data come from
 * template weapons in Main.classicVault. The lookup methods read the same row list that Load
 * fills.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class CriticalsReader
{
    /// <summary>
    /// Set when Load finishes, even if some rows were skipped, and never cleared.
    /// </summary>
    bool isLoaded;

    /// <summary>
    /// Filled only by Load, which clears it first, so a second Load replaces the rows instead of
    /// appending to them.
    /// </summary>
    List<Row> rowList = new List<Row>();

    public CriticalsReader()
    {

    }

    /// <summary>
    /// A null vault does nothing. Rows whose blueprint has a null or empty name are skipped. If the
    /// stockpile add throws, the name is logged and the loop goes on with the next row.
    /// </summary>
    public void AddToVault(Vault v)
    {
        if (v != null)
        {
            foreach (Row r in rowList)
            {
                CriticalBlueprint cb = RowToCriticalBP(r);
                if (cb != null)
                {
                    string name = cb.name;
                    if (name != null && name != string.Empty)
                    {
                        try
                        {
                            v.stockpile.Add(cb.id, cb);
                        }
                        catch
                        {
                            Debug.LogError("Problem adding " + cb.name);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null only for a null row. Most fields are straight copies of Row fields; the weapon
    /// setup below is what gives the numbered Float columns their meaning.
    /// </summary>
    public static CriticalBlueprint RowToCriticalBP(Row r)
    {
        CriticalBlueprint cb = null;
        if (r != null)
        {
            cb = new CriticalBlueprint();
            cb.name = r.Name;
            cb.specificType = r.SpecificType;
            cb.tech = r.Tech;
            cb.id = r.ID;
            cb.critsAny = r.Criticals;
            cb.critsHd = r.cH;
            cb.critsCT = r.cCT;
            cb.critsLT = r.cLT;
            cb.critsRT = r.cRT;
            cb.critsLA = r.cLA;
            cb.critsRA = r.cRA;
            cb.critsLL = r.cLL;
            cb.critsRL = r.cRL;
            // A non-numeric complexInt2 cell gives 0; the same text is also kept as a string in
            // complexInt2 below.
            cb.customInt2 = int.TryParse(r.complexInt2, out cb.customInt2) == true ? cb.customInt2 : 0;
            cb.customInt3 = r.Int3;
            cb.customInt4 = r.Int4;
            cb.customInt5 = r.Int5;
            cb.customInt6 = r.Int6;
            cb.date = r.DateBuilt;
            cb.version = r.GameVersion;

            cb.weight = r.Weight;
            cb.customFloat1 = r.Float1;
            cb.customFloat2 = r.Float2;
            cb.customFloat3 = r.Float3;
            cb.customFloat4 = r.Float4;
            cb.customFloat5 = r.Float5;
            cb.customFloat6 = r.Float6;
            cb.customFloat7 = r.Float7;
            cb.customFloat8 = r.Float8;
            cb.customFloat9 = r.Float9;
            cb.customFloat10 = r.Float10;

            cb.recoil = r.Recoil;
            cb.impactForce = r.ImpactForce;

            cb.ingameNotes = r.ingameNotes;
            cb.complexInt1 = r.complexInt1;
            cb.complexInt2 = r.complexInt2;

            cb.displayName = r.displayName;

            // Column 26 is read twice: as an int here and, for lasers, as a float fire time. A
            // cell of "2.5" gives customInt1 0 but a fire time of 2.5.
            cb.customInt1 = int.TryParse(r.complexInt1, out cb.customInt1) == true ? cb.customInt1 : 0;


            // Branches on criticalType, which this method does not assign; specific types not
            // listed here get no extra setup.
            switch (cb.criticalType)
            {
                case CriticalBlueprint.CriticalType.Weapon:
                    switch (cb.specificType)
                    {
                        case CriticalBlueprint.SpecificType.Laser:
                        case CriticalBlueprint.SpecificType.ParticleCannon:
                        case CriticalBlueprint.SpecificType.GaussCannon:
                        case CriticalBlueprint.SpecificType.BulletCannon:
                        case CriticalBlueprint.SpecificType.MissileLauncher:
                            ZBallistic wdfn = new ZBallistic();
                            wdfn.fromCustomSheet = true;

                            // Weapon column mapping: Float1 is damage, Float2 heat, Float4 range,
                            // Float5 laser recharge time, Float6 velocity, Float7 acceleration,
                            // Float8 both turn and pitch rate, and Float9 lock-on.
                            wdfn.range = cb.customFloat4;
                            wdfn.damage = cb.customFloat1;

                            // Set heat data.
                            wdfn.heat_cbtToReader = cb.customFloat2;

                            wdfn.recoil = cb.recoil;
                            wdfn.impact_force = cb.impactForce;

                            wdfn.velocity = cb.customFloat6;
                            wdfn.acceleration = cb.customFloat7;
                            // An acceleration at or above velocity is replaced by infinity. With
                            // velocity 300, an acceleration of 500 becomes PositiveInfinity, while
                            // 100 stays 100.
                            if (wdfn.acceleration >= wdfn.velocity)
                            {
                                wdfn.acceleration = float.PositiveInfinity;
                            }

                            wdfn.turn_rate = cb.customFloat8;
                            wdfn.pitch_rate = cb.customFloat8;
                            wdfn.lock_on = cb.customFloat9;

                            Vault vlt = Main.classicVault;


                            switch (cb.specificType)
                            {
                                // Set Ballistic Critical Exclusives.
                                case CriticalBlueprint.SpecificType.ParticleCannon:
                                    // Fire rate is the inverse of the recycle value, so 4 gives
                                    // 0.25.
                                    wdfn.fire_rate = 1f / cb.projectileBasedRecycleType;
                                    // Main.classicVault and its template types must already be
                                    // set, or these reads throw.
                                    wdfn.flyout = Main.classicVault.ppcType.weaponDfn.flyout;
                                    wdfn.fire = Main.classicVault.ppcType.weaponDfn.fire;
                                    break;
                                case CriticalBlueprint.SpecificType.Laser:
                                    // A failed parse leaves u_fire_time at 0.
                                    float.TryParse(r.complexInt1, out wdfn.u_fire_time);

                                    wdfn.u_recharge_time = cb.customFloat5;


                                    // Lasers get a Beam and, unlike the projectile kinds, no
                                    // fire_rate or salvo.
                                    wdfn.beam = new ZBallistic.Beam();

                                    wdfn.flyout = Main.classicVault.laserType.weaponDfn.flyout;
                                    wdfn.fire = Main.classicVault.laserType.weaponDfn.fire;
                                    break;
                                case CriticalBlueprint.SpecificType.GaussCannon:
                                case CriticalBlueprint.SpecificType.BulletCannon:
                                case CriticalBlueprint.SpecificType.MissileLauncher:

                                    wdfn.fire_rate = 1f / cb.projectileBasedRecycleType;

                                    if (cb.specificType == CriticalBlueprint.SpecificType.MissileLauncher)
                                    {
                                        // Missile launchers take their salvo count from
                                        // projectilesPerShot with delta 0; gauss and bullet
                                        // cannons get count 1 with delta 0.1.
                                        wdfn.salvo = new ZBallistic.Salvo();
                                        wdfn.salvo.count = cb.projectilesPerShot;
                                        wdfn.salvo.delta = 0f;
                                    }
                                    else
                                    {
                                        wdfn.salvo = new ZBallistic.Salvo();
                                        wdfn.salvo.count = 1;
                                        wdfn.salvo.delta = 0.1f;
                                    }

                                    // Each of the three cases in this branch assigns special_wdfn,
                                    // so the reads below always get the matching template.
                                    ZBallistic special_wdfn = null;

                                    switch (cb.specificType)
                                    {
                                        case CriticalBlueprint.SpecificType.GaussCannon: special_wdfn = vlt.gaussType.weaponDfn; break;
                                        case CriticalBlueprint.SpecificType.BulletCannon: special_wdfn = vlt.cannonType.weaponDfn; break;
                                        case CriticalBlueprint.SpecificType.MissileLauncher: special_wdfn = vlt.missileType.weaponDfn; break;
                                    }

                                    wdfn.flyout = special_wdfn.flyout;
                                    wdfn.fire = special_wdfn.fire;


                                    break;
                            }


                            // ZBallistic can hold null, so it is a class, and the recharge sound
                            // set after this line still reaches cb.weaponDfn.
                            cb.weaponDfn = wdfn;


                            // Projectile weapons take the gauss template's recharge sound; lasers
                            // and particle cannons take the laser template's.
                            switch (cb.specificType)
                            {
                                case CriticalBlueprint.SpecificType.GaussCannon:
                                case CriticalBlueprint.SpecificType.BulletCannon:
                                case CriticalBlueprint.SpecificType.MissileLauncher:
                                    wdfn.u_recharge_snd = vlt.gaussType.weaponDfn.u_recharge_snd;
                                    break;
                                case CriticalBlueprint.SpecificType.Laser:
                                case CriticalBlueprint.SpecificType.ParticleCannon:
                                    wdfn.u_recharge_snd = vlt.laserType.weaponDfn.u_recharge_snd;
                                    break;
                            }

                            // The sound is loaded only when the template supplies one.
                            if (wdfn.u_recharge_snd != null)
                            {
                                wdfn.u_recharge_sndCached = ZSound.FromFile(wdfn.u_recharge_snd);
                            }

                            break;
                    }
                    break;
                case CriticalBlueprint.CriticalType.Equipment:
                    switch (cb.specificType)
                    {
                        case CriticalBlueprint.SpecificType.HeatSink:
                            // Heat sink cooling is forced non-negative, so -2 becomes 2.
                            cb.coolingValue = Mathf.Abs(cb.coolingValue);
                            break;
                    }
                    break;
            }
        }

        return cb;
    }

    public bool IsLoaded() { return isLoaded; }
    public List<Row> GetRowList() { return rowList; }

    /// <summary>
    /// Matching ignores case, and an unknown name throws; Load catches that for each cell.
    /// </summary>
    public static T ParseEnum<T>(string value)
    {
        return (T)System.Enum.Parse(typeof(T), value, true);
    }

    /// <summary>
    /// Grid row 0 is taken as a header and skipped. Numeric cells that fail TryParse become 0, and
    /// column 32 is not read. A row with too few cells throws on indexing and is skipped with a log
    /// line. Unknown type or tech names are logged, but the row is still kept with that field at
    /// its default.
    /// </summary>
    public void Load(TextAsset csv)
    {
        rowList.Clear();

        string[][] grid = CsvParser2.Parse(csv.text);

        string errstring = "Weapons sheet unknown type: ";

        for (int i = 1; i < grid.Length; i++)
        {
            string err = string.Empty;

            try
            {
                Row row = new Row();
                int.TryParse(grid[i][0], out row.ID);
                row.Name = grid[i][1];
                // Whitespace is stripped before matching, so "Particle Cannon" parses as
                // ParticleCannon. An empty cell fails without logging.
                try { row.SpecificType = ParseEnum<CriticalBlueprint.SpecificType>(Regex.Replace(grid[i][2], @"\s+", string.Empty)); } catch { if (grid[i][2] != string.Empty) { err += errstring + grid[i][2] + "\n"; } }
                try { row.Tech = ParseEnum<CriticalBlueprint.Tech>(Regex.Replace(grid[i][3], @"\s+", string.Empty)); } catch { if (grid[i][3] != string.Empty) { err += errstring + grid[i][3] + "\n"; } }
                int.TryParse(grid[i][4], out row.Criticals);

                int.TryParse(grid[i][5], out row.cH);
                int.TryParse(grid[i][6], out row.cLT);
                int.TryParse(grid[i][7], out row.cCT);
                int.TryParse(grid[i][8], out row.cRT);
                int.TryParse(grid[i][9], out row.cLA);
                int.TryParse(grid[i][10], out row.cRA);
                int.TryParse(grid[i][11], out row.cLL);
                int.TryParse(grid[i][12], out row.cRL);


                float.TryParse(grid[i][13], out row.Weight);

                float.TryParse(grid[i][14], out row.Float1);
                float.TryParse(grid[i][15], out row.Float2);
                float.TryParse(grid[i][16], out row.Float3);
                float.TryParse(grid[i][17], out row.Float4);
                float.TryParse(grid[i][18], out row.Float5);
                float.TryParse(grid[i][19], out row.Float6);
                float.TryParse(grid[i][20], out row.Float7);
                float.TryParse(grid[i][21], out row.Float8);
                float.TryParse(grid[i][22], out row.Float9);
                float.TryParse(grid[i][23], out row.Float10);
                float.TryParse(grid[i][24], out row.Float11);
                float.TryParse(grid[i][25], out row.Float12);


                row.complexInt1 = grid[i][26];
                row.complexInt2 = grid[i][27];

                int.TryParse(grid[i][28], out row.Int3);
                int.TryParse(grid[i][29], out row.Int4);
                int.TryParse(grid[i][30], out row.Int5);
                int.TryParse(grid[i][31], out row.Int6);

                row.ingameNotes = grid[i][33];


                int.TryParse(grid[i][34], out row.GameVersion);
                int.TryParse(grid[i][35], out row.DateBuilt);

                row.displayName = grid[i][36];

                float.TryParse(grid[i][37], out row.Recoil);
                float.TryParse(grid[i][38], out row.ImpactForce);

                rowList.Add(row);
            }
            catch
            {
                err += "Weapons sheet row " + i + " unreadable, skipped\n";
            }
            // Errors are gathered for each row and logged as one message.
            if (err != string.Empty)
            {
                Debug.Log(err);
            }
        }

        isLoaded = true;
    }

    public int NumRows()
    {
        return rowList.Count;
    }

    public Row GetAt(int i)
    {
        // An index at or past the end gives null; a negative index still throws from the list
        // indexer.
        if (rowList.Count <= i)
            return null;

        return rowList[i];
    }

    /// <summary>
    /// Returns the first row with this ID, or null. Load does not check IDs for uniqueness, so
    /// FindAll_ID may return several rows.
    /// </summary>
    public Row Find_ID(int find)
    {
        return rowList.Find(
            delegate (Row x)
            {
                return x.ID == find;
            }
        );
    }

    public List<Row> FindAll_ID(int find)
    {
        return rowList.FindAll(
            delegate (Row x)
            {
                return x.ID == find;
            }
        );
    }

    /// <summary>
    /// Holds one CSV line; the trailing number on each field is its zero-based source column.
    /// </summary>
    public class Row
    {
        public int ID; // 0
        public string Name; // 1
        public CriticalBlueprint.SpecificType SpecificType; // 2
        public CriticalBlueprint.Tech Tech; // 3
        public int Criticals; // 4
        public int cH; // 5
        public int cCT; // 7
        public int cLT; // 6

        public int cRT; // 8
        public int cRA; // 10
        public int cLA; // 9
        public int cLL; // 11
        public int cRL; // 12

        public int Int3; // 28
        public int Int4; // 29
        public int Int5; // 30
        public int Int6; // 31

        public int GameVersion; // 34
        public int DateBuilt; // 35

        public float Weight; // 13
        public float Float1; // 14
        public float Float2; // 15
        public float Float3; // 16
        public float Float4; // 17
        public float Float5; // 18
        public float Float6; // 19
        public float Float7; // 20
        public float Float8; // 21
        public float Float9; // 22
        public float Float10; // 23
        public float Float11; // 24
        public float Float12; // 25

        public float Recoil; // 37
        public float ImpactForce; // 38

        public string ingameNotes; // 33

        public string complexInt1; // 26
        public string complexInt2; // 27

        public string displayName; // 36
    }
}
