// Stands in for the public CsvParser2 snippet: comma separated, "quoted" fields may hold commas, newlines and "" quotes.
using System.Collections.Generic;
using System.Text;

public static class CsvParser2
{
    /// <summary>
    /// A single pass over the characters with one flag recording whether the parser is inside
    /// quotes.
    /// </summary>
    public static string[][] Parse(string input)
    {
        List<string[]> rows = new List<string[]>();
        List<string> row = new List<string>();
        StringBuilder field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (quoted)
            {
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < input.Length && input[i + 1] == '"')
                {
                    // A doubled quote inside quotes becomes one literal quote, and the second one
                    // is skipped.
                    field.Append(c);
                    i++;
                }
                else
                {
                    // A lone quote ends quoting. Characters after it, up to the next comma, still
                    // join the same field.
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                // A quote opens quoted mode anywhere, even in the middle of a field.
                quoted = true;
            }
            else if (c == ',' || c == '\n' || c == '\r')
            {
                row.Add(field.ToString());
                field.Length = 0;
                if (c != ',')
                {
                    // \r\n ends one row, and a lone \r or \n also ends a row. A blank line yields
                    // a row holding one empty field.
                    if (c == '\r' && i + 1 < input.Length && input[i + 1] == '\n')
                    {
                        i++;
                    }
                    rows.Add(row.ToArray());
                    row = new List<string>();
                }
            }
            else
            {
                field.Append(c);
            }
        }
        // This flushes a last row that has no line end. A trailing newline adds no empty row.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row.ToArray());
        }
        return rows.ToArray();
    }
}
