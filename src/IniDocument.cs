/*
 * Holds an INI file as text decoded from its raw bytes, lets callers read a key within a named
 * section and rewrite or add one key, then encodes the text back with the original byte-order
 * mark. Reads and writes both rescan the whole text line by line, tracking the current section
 * header, so changes made by Set are visible to later Get calls on the same instance.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RalriRix;

/// <summary>Edits known lines while preserving encoding, comments, spacing and ordering.</summary>
sealed class IniDocument
{
    private readonly Encoding encoding;
    private readonly byte[] preamble;
    private string text;

    public IniDocument(byte[] bytes)
    {
        // A UTF-16 or UTF-8 byte-order mark picks the encoding and is kept for Bytes; without one,
        // Latin-1 maps each byte to one char, so unknown bytes survive a load and save unchanged.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })) { encoding = Encoding.Unicode; preamble = new byte[] { 0xFF, 0xFE }; }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) { encoding = Encoding.BigEndianUnicode; preamble = new byte[] { 0xFE, 0xFF }; }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) { encoding = new UTF8Encoding(false, true); preamble = new byte[] { 0xEF, 0xBB, 0xBF }; }
        else { encoding = Encoding.Latin1; preamble = Array.Empty<byte>(); }
        text = encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length);
    }

    /// <summary>
    /// Splits after each newline, keeping the terminator on its line; text ending in a newline also
    /// yields a trailing empty string, which Set filters out.
    /// </summary>
    private string[] Lines() => Regex.Split(text, @"(?<=\n)");
    /// <summary>
    /// Matches a bracketed header, optionally followed by a ; or # comment, and returns the trimmed
    /// name, so '  [Server] ; main' gives 'Server'.
    /// </summary>
    private static string? Section(string line) { var m = Regex.Match(line, @"^\s*\[([^\]]+)\]\s*(?:[;#].*)?$"); return m.Success ? m.Groups[1].Value.Trim() : null; }

    public string? Get(string section, string key)
    {
        // Lines before any header belong to the empty-named section.
        var current = "";
        foreach (var raw in Lines()) {
            var line = raw.TrimEnd('\r', '\n');
            var s = Section(line);
            if (s != null) { current = s; continue; }
            if (!current.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
            // The value runs up to a comment sign or line end, so 'Name = abc ; note' gives 'abc';
            // the first match in the section wins.
            var m = Regex.Match(raw, @"^\s*" + Regex.Escape(key) + @"\s*=\s*([^;#\r\n]*)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();
        }
        return null;
    }

    /// <summary>
    /// A missing or non-numeric value, including null from Get, returns the fallback.
    /// </summary>
    public int Number(string section, string key, int fallback) => int.TryParse(Get(section, key), out var n) ? n : fallback;

    public void Set(string section, string key, string value)
    {
        if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new ArgumentException("Single-line values only.");
        var lines = Lines().Where(l => l.Length > 0).ToList();
        var done = false;
        var insertAt = -1;
        var inSection = false;
        for (var i = 0; i < lines.Count; i++) {
            var line = lines[i].TrimEnd('\r', '\n');
            var s = Section(line);
            // Leaving the target section points insertAt at the next header; entering it points
            // just after the header.
            if (s != null) { if (inSection) insertAt = i; inSection = s.Equals(section, StringComparison.OrdinalIgnoreCase); if (inSection) insertAt = i + 1; continue; }
            if (!inSection) continue;
            // Each line inside the section, blank or comment lines included, moves the insertion
            // point after it.
            insertAt = i + 1;
            // Singleline lets the third group keep the line's comment and newline; every matching
            // line in the section is rewritten, not just the first.
            var m = Regex.Match(lines[i], @"^(\s*" + Regex.Escape(key) + @"\s*=\s*)([^;#\r\n]*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) continue;
            // Whitespace before a comment is kept: 'Port = 80 ;x' set to 9000 becomes 'Port = 9000
            // ;x'.
            var trailing = Regex.Match(m.Groups[2].Value, @"\s*$").Value;
            lines[i] = m.Groups[1].Value + value + trailing + m.Groups[3].Value;
            done = true;
        }
        // New lines copy the file's style: CRLF if any appears, otherwise LF.
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        if (!done) {
            // With no matching section, a header is appended at the end, after terminating an
            // unterminated last line.
            if (insertAt < 0) {
                if (lines.Count > 0 && !lines[^1].EndsWith('\n')) lines[^1] += newline;
                lines.Add("[" + section + "]" + newline);
                insertAt = lines.Count;
            }
            // The line before the insertion point may be the file's unterminated last line.
            if (insertAt > 0 && !lines[insertAt - 1].EndsWith('\n')) lines[insertAt - 1] += newline;
            lines.Insert(insertAt, key + "=" + value + newline);
        }
        text = string.Concat(lines);
    }

    public byte[] Bytes()
    {
        var body = encoding.GetBytes(text);
        var result = new byte[preamble.Length + body.Length];
        Array.Copy(preamble, result, preamble.Length);
        Array.Copy(body, 0, result, preamble.Length, body.Length);
        return result;
    }
}
