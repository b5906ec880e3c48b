/*
 * Finds the device prompt lines of a terminal capture ("sw-core1#show interfaces status",
 * "rtr1>show ip route", a bare "sw-core1#"). The editor makes each of them a top-level heading
 * whose block runs to the next prompt. The pattern is the one MainForm's table mode uses to
 * bound its blocks, so the two agree.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixvavex
{
    internal static class Prompts
    {
        // A host name, # or >, then nothing or a show command.
        private static readonly Regex Prompt = new Regex(@"^\S+[#>]\s*($|sh(ow)?\b)", RegexOptions.IgnoreCase);

        /// <summary>
        /// One entry per line, true on a prompt line; null when no line is one, so a plain config
        /// keeps its indentation outline.
        /// </summary>
        public static bool[] Find(List<string> lines)
        {
            bool[] r = null;
            for (int i = 0; i < lines.Count; i++)
                if (Prompt.IsMatch(lines[i]))
                {
                    if (r == null) r = new bool[lines.Count];
                    r[i] = true;
                }
            return r;
        }
    }
}
