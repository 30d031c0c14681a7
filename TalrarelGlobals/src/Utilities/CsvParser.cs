using System.Collections.Generic;
using System.Text;

namespace Talrarel.Globals.Utilities
{
    /// <summary>
    /// Splits comma separated text into lines of fields. A field may be quoted with '"'; a quoted
    /// field may hold commas and line breaks, and a doubled quote stands for one quote.
    /// </summary>
    public static class CsvParser
    {
        public static string[][] ParseCsv(string text)
        {
            var lines = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            bool lineStarted = false;

            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                lineStarted = true;

                if (quoted)
                {
                    if (current != '"')
                    {
                        field.Append(current);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                    continue;
                }

                switch (current)
                {
                    case '"':
                        quoted = true;
                        break;

                    case ',':
                        fields.Add(field.ToString());
                        field.Length = 0;
                        break;

                    case '\r':
                    case '\n':
                        // "\r\n" ends one line, not two.
                        if (current == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        {
                            i++;
                        }
                        fields.Add(field.ToString());
                        field.Length = 0;
                        lines.Add(fields.ToArray());
                        fields.Clear();
                        lineStarted = false;
                        break;

                    default:
                        field.Append(current);
                        break;
                }
            }

            // The last line needs no line break; empty text gives no lines.
            if (lineStarted)
            {
                fields.Add(field.ToString());
                lines.Add(fields.ToArray());
            }

            return lines.ToArray();
        }
    }
}
