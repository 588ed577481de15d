/// <summary>
/// Escapes strings for JSON or JavaScript string literals and strips HTML tags. Backslashes are
/// doubled first, so escapes added later are not doubled again. JSON escaping turns \r\n, \n\r and
/// a lone \r into \n before writing \n as an escape sequence. The telemetry variants return their
/// input unchanged. A null input gives null, except in StripHTML, which returns an empty string.
/// </summary>
public static class StringTools
{
    public static string EscapeJsonString(string s)
    {
        return s?.Replace("\\", "\\\\")
            .Replace("\r\n", "\n")
            .Replace("\n\r", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t")
            .Replace("\"", "\\\"");
    }

    public static string EscapeApplicationTelemitryJsonString(string s)
    {
        return s;
    }

    public static string ToEscapedJsonString(this string s)
    {
        return EscapeJsonString(s);
    }

    public static string ToEscapedApplicationTelemitryJsonString(this string s)
    {
        return EscapeApplicationTelemitryJsonString(s);
    }

    public static string EscapeJavscriptObjectString(string s)
    {
        return s?.Replace("\\", "\\\\")
            .Replace("\r\n", "\n")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t")
            .Replace("'", "\\'")
            .Replace("\"", "\\\"");
    }

    public static string StripHTML(string input)
    {
        return input != null ? System.Text.RegularExpressions.Regex.Replace(input, "<.*?>", string.Empty) : "";
    }
}
