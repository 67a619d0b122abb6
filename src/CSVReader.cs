using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Reads CSV text into one dictionary per data row, keyed by the header row. A cell that parses
/// as a whole number is an int, else as a number a float, else it stays a string (an empty cell
/// is ""). Quoted cells may hold commas, and "" inside quotes is one quote. Blank lines are skipped.
/// </summary>
public static class CSVReader
{
    public static List<Dictionary<string, object>> Read(string text)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        if (string.IsNullOrEmpty(text))
            return list;

        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        List<string> header = null;

        foreach (string line in lines)
        {
            if (line.Trim().Length == 0)
                continue;

            List<string> cells = SplitLine(line);
            if (header == null)
            {
                header = cells;
                continue;
            }

            Dictionary<string, object> entry = new Dictionary<string, object>();
            for (int i = 0; i < header.Count; i++)
            {
                string cell = i < cells.Count ? cells[i] : "";
                entry[header[i]] = ParseCell(cell);
            }
            list.Add(entry);
        }
        return list;
    }

    static object ParseCell(string cell)
    {
        int n;
        float f;
        if (int.TryParse(cell, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            return n;
        if (float.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
            return f;
        return cell;
    }

    static List<string> SplitLine(string line)
    {
        List<string> cells = new List<string>();
        StringBuilder cell = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                        quoted = false;
                }
                else
                    cell.Append(c);
            }
            else if (c == '"')
                quoted = true;
            else if (c == ',')
            {
                cells.Add(cell.ToString().Trim());
                cell.Clear();
            }
            else
                cell.Append(c);
        }
        cells.Add(cell.ToString().Trim());
        return cells;
    }
}
