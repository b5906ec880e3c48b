/*
 * Finds the device prompt lines of a terminal capture ("sw-core1#show interfaces status",
 * "rtr1>show ip route", a bare "sw-core1#"). The editor makes each of them a top-level heading
 * whose block runs to the next prompt. It matches with MainForm.Prompt, the pattern table mode
 * bounds its blocks with, so the two agree.
 */
using System.Collections.Generic;

namespace Ixvavex
{
    internal static class Prompts
    {
        /// <summary>
        /// One entry per line, true on a prompt line; null when no line is one, so a plain config
        /// keeps its indentation outline.
        /// </summary>
        public static bool[] Find(List<string> lines)
        {
            bool[] r = null;
            for (int i = 0; i < lines.Count; i++)
                if (MainForm.Prompt.IsMatch(lines[i]))
                {
                    if (r == null) r = new bool[lines.Count];
                    r[i] = true;
                }
            return r;
        }
    }
}
