/*
 * Stand-in for Jotunn's shared pieces: its logger, which prints through a BepInEx log source; the
 * small JSON reader its translation files go through; and the ConfigurationManagerAttributes
 * that mods tag settings with (here only kept, as the stand-in syncs nothing with a server).
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) => Source.LogInfo(data);

        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}

namespace Jotunn.Utils
{
    /// <summary>Reads a flat JSON object of string values, the shape of a translation file.</summary>
    public static class SimpleJson
    {
        public static Dictionary<string, string> DeserializeFlatObject(string json)
        {
            var result = new Dictionary<string, string>();
            int position = 0;
            Expect(json, ref position, '{');
            char separator;
            do
            {
                string key = ReadString(json, ref position);
                Expect(json, ref position, ':');
                result[key] = ReadString(json, ref position);
                separator = NextToken(json, ref position);
            }
            while (separator == ',');
            if (separator != '}')
            {
                throw new FormatException("Expected ',' or '}' at " + (position - 1) + " in the JSON text.");
            }
            return result;
        }

        // Skips white space and returns the character after it, moving past that too.
        private static char NextToken(string json, ref int position)
        {
            while (position < json.Length && char.IsWhiteSpace(json[position]))
            {
                position++;
            }
            if (position >= json.Length)
            {
                throw new FormatException("The JSON text ends too early.");
            }
            return json[position++];
        }

        private static void Expect(string json, ref int position, char expected)
        {
            if (NextToken(json, ref position) != expected)
            {
                throw new FormatException("Expected '" + expected + "' at " + (position - 1) + " in the JSON text.");
            }
        }

        private static string ReadString(string json, ref int position)
        {
            Expect(json, ref position, '"');
            var text = new StringBuilder();
            while (position < json.Length)
            {
                char next = json[position++];
                if (next == '"')
                {
                    return text.ToString();
                }
                if (next != '\\' || position >= json.Length)
                {
                    text.Append(next);
                    continue;
                }
                char escaped = json[position++];
                switch (escaped)
                {
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'u':
                        text.Append((char)Convert.ToInt32(json.Substring(position, 4), 16));
                        position += 4;
                        break;
                    // \", \\ and \/ stand for the character itself.
                    default: text.Append(escaped); break;
                }
            }
            throw new FormatException("A string in the JSON text is not closed.");
        }
    }
}

/// <summary>Settings-editor hints that mods attach to a setting's description as a tag.</summary>
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change the setting; the server's value applies to everyone.</summary>
    public bool? IsAdminOnly;
}
