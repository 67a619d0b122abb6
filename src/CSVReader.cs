using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Reads CSV text (first line = column names) into one dictionary per row. A cell that is a whole
/// number comes back as int, a decimal one as float, anything else as its text with the quotes
/// taken off; an empty cell is "".
/// </summary>
public class CSVReader
{
    // 따옴표 안의 쉼표는 나누지 않는다
    static readonly Regex SPLIT_RE = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
    static readonly Regex LINE_SPLIT_RE = new Regex("\r\n|\n\r|\n|\r");
    static readonly char[] TRIM_CHARS = { '\"' };

    public static List<Dictionary<string, object>> Read(string text)
    {
        var list = new List<Dictionary<string, object>>();
        if (string.IsNullOrEmpty(text))
            return list;

        string[] lines = LINE_SPLIT_RE.Split(text);
        if (lines.Length <= 1)
            return list;

        string[] header = SPLIT_RE.Split(lines[0]);
        for (int h = 0; h < header.Length; h++)
            header[h] = header[h].Trim().Trim(TRIM_CHARS);

        for (int i = 1; i < lines.Length; i++)
        {
            string[] values = SPLIT_RE.Split(lines[i]);
            if (values.Length == 0 || (values.Length == 1 && values[0].Trim() == ""))
                continue;

            var entry = new Dictionary<string, object>();
            for (int j = 0; j < header.Length; j++)
            {
                string value = (j < values.Length ? values[j] : "").Trim().TrimStart(TRIM_CHARS).TrimEnd(TRIM_CHARS).Replace("\\", "");
                object finalvalue = value;
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n))
                    finalvalue = n;
                else if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f))
                    finalvalue = f;
                entry[header[j]] = finalvalue;
            }
            list.Add(entry);
        }
        return list;
    }
}
