/*
 * Converts the voice remembered for each avatar to and from text of tab-separated lines holding a
 * key, a voice number, a tone number and a body flag. Parse builds a case-sensitive map, and Write
 * turns the map back into text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ImpactBlackout;

/// The voice remembered for each avatar, stored as tab-separated lines.
internal static class VoiceBook
{
    internal const int Limit = 64;

    internal static Dictionary<string, Entry> Parse(string text)
    {
        var book = new Dictionary<string, Entry>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return book;

        foreach (string line in text.Split('\n'))
        {
            string[] parts = line.TrimEnd('\r').Split('\t');
            // Lines without exactly four fields, with an empty key, or with a voice or tone
            // outside 0–2 are skipped; a later line with the same key replaces an earlier one.
            if (parts.Length != 4 || parts[0].Length == 0) continue;
            if (!int.TryParse(parts[1], out int voice) || voice < 0 || voice > 2) continue;
            if (!int.TryParse(parts[2], out int tone) || tone < 0 || tone > 2) continue;
            // Only "1" sets the female flag, and any other text clears it.
            book[parts[0]] = new Entry((Voice)voice, (Tone)tone, parts[3] == "1");
        }
        return book;
    }

    internal static string Write(Dictionary<string, Entry> book)
    {
        var sb = new StringBuilder();
        int count = 0;
        foreach (KeyValuePair<string, Entry> pair in book)
        {
            // The count includes entries that are skipped, so at most 64 entries are looked at.
            if (count++ >= Limit) break;
            // Keys holding a tab or line break are left out, since they would break the line
            // format when read back.
            if (pair.Key.Length == 0 || pair.Key.IndexOfAny(new[] { '\t', '\n', '\r' }) >= 0) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(pair.Key)
              .Append('\t').Append((int)pair.Value.Voice)
              .Append('\t').Append((int)pair.Value.Tone)
              .Append('\t').Append(pair.Value.FemaleBody ? '1' : '0');
        }
        return sb.ToString();
    }

    internal readonly struct Entry
    {
        internal readonly Voice Voice;
        internal readonly Tone Tone;
        internal readonly bool FemaleBody;

        internal Entry(Voice voice, Tone tone, bool femaleBody)
        {
            Voice = voice;
            Tone = tone;
            FemaleBody = femaleBody;
        }
    }
}
