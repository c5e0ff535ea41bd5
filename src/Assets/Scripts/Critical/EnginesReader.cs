/*
 * Loads the engine and gyro weight table from a CSV into rows. Find_Rate then searches those rows
 * by engine rating. Load must run first, and every Load replaces the previous rows.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnginesReader
{
    List<Row> rowList = new List<Row>();

    public void Load(TextAsset csv)
    {
        rowList.Clear();

        string[][] grid = CsvParser2.Parse(csv.text);

        // Row 0 is the header and is skipped.
        for (int i = 1; i < grid.Length; i++)
        {
            // A row with fewer than 13 fields throws on indexing and is dropped by the catch. A
            // cell that fails to parse leaves 0, because TryParse sets 0 on failure.
            try
            {
                Row row = new Row();
                int.TryParse(grid[i][0], out row.Rate);
                float.TryParse(grid[i][1], out row.Std);
                float.TryParse(grid[i][2], out row.XL);
                float.TryParse(grid[i][3], out row.XXL);
                float.TryParse(grid[i][4], out row.Light);
                float.TryParse(grid[i][5], out row.Compact);
                float.TryParse(grid[i][6], out row.ICE);
                float.TryParse(grid[i][7], out row.Cell);
                float.TryParse(grid[i][8], out row.Fission);
                float.TryParse(grid[i][9], out row.Gyro);
                float.TryParse(grid[i][10], out row.CompactGyro);
                float.TryParse(grid[i][11], out row.XLGyro);
                float.TryParse(grid[i][12], out row.HDGyro);
                rowList.Add(row);
            }
            catch
            {

            }
        }
    }

    public Row Find_Rate(int find)
    {
        // Returns the first row with that rating, or null when none matches.
        return rowList.Find(
            delegate (Row x)
            {
                return x.Rate == find;
            }
        );
    }

    public class Row
    {
        public int Rate; // 0
        public float Std; // 1
        public float XL; // 2
        public float XXL; // 3
        public float Light; // 4
        public float Compact; // 5
        public float ICE; // 6
        public float Cell; // 7
        public float Fission; // 8
        public float Gyro; // 9
        public float CompactGyro; // 10
        public float XLGyro; // 11
        public float HDGyro; // 12
    }
}
