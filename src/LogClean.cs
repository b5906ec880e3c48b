// Removing clutter from captured log lines: escape sequences, backspaces,
// pager prompts ("-- More --"), other control characters and trailing
// blanks.

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ixvavex
{
	/// <summary>
	/// Totals shared by every line of one Run call: More counts lines with pager prompts, Ctrl
	/// counts cleaning passes that changed a line, Trail counts trimmed ends, Lines counts changed
	/// or dropped lines, and Removed counts dropped lines.
	/// </summary>
	class CleanStats
	{
		public int More, Ctrl, Trail, Lines, Removed;
		public bool Any { get { return More+Ctrl+Trail>0; } }
	}

	static class LogClean
	{
		/// <summary>
		/// Matches CSI sequences (ESC [ parameters, intermediates, final byte), OSC strings ended
		/// by BEL or ESC \, and ESC followed by one character from @ to _.
		/// </summary>
		static readonly Regex Esc=new Regex(
			@"\x1B(?:\[[0-9;?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])",
			RegexOptions.CultureInvariant);

		// Pager prompts such as "-- More --", "--More--(96%)--" or
		// "-- More --, next page: ... Control-C", with the blanks around them.
		static readonly Regex More=new Regex(
			@"\s*-{1,2} ?(?:More|MORE)(?: ?\(\d+%\))? ?-{1,2}(?: ?\(\d+%\) ?-{1,2})?(?:\s*,?\s*next page:(?:[^\r\n]*?Control-C|[^\r\n]*))?\s*",
			RegexOptions.CultureInvariant);

		// Returns the line as it should look.
		// dropLine=true when the line was nothing BUT the prompt.
		public static string Line(string s, CleanStats st, out bool dropLine)
		{
			dropLine=false;
			string orig=s;

			if(s.IndexOf('\x1b')>=0)
			{
				int n=s.Length;
				s=Esc.Replace(s,"");
				// Counted only when something was removed. A lone ESC that forms no sequence
				// survives this step but is dropped by the control-character pass below.
				if(s.Length!=n) st.Ctrl++;
			}

			// A backspace takes back the character before it, as on screen.
			if(s.IndexOf('\x08')>=0)
			{
				StringBuilder bs=new StringBuilder(s.Length);
				foreach(char c in s)
				{
					// A backspace with nothing before it is simply dropped, so "ab\b\bc" becomes
					// "c".
					if(c=='\x08'){ if(bs.Length>0) bs.Length--; }
					else bs.Append(c);
				}
				s=bs.ToString();
				st.Ctrl++;
			}

			bool hadMore=false;
			// A plain substring scan first, so the regex only runs on lines
			// that can hold the prompt.
			if(s.IndexOf("ore",StringComparison.OrdinalIgnoreCase)>=0)
			{
				string s2=More.Replace(s,delegate(Match m)
				{
					hadMore=true;
					// At either end of the line the prompt goes away; in the
					// middle it leaves a space between the words.
					return m.Index==0 || m.Index+m.Length==s.Length ? "" : " ";
				});
				// s2 is kept only if the delegate ran, meaning at least one prompt matched.
				if(hadMore) s=s2;
			}
			// Also counted when only the original line held the prompt.
			if(hadMore ||
				(orig.IndexOf("ore",StringComparison.OrdinalIgnoreCase)>=0 && More.IsMatch(orig))) st.More++;

			// Remaining control characters, except tab, are dropped.
			int ct=0, n2=s.Length;
			// This first loop only checks, so lines without control characters are never rebuilt.
			for(int i=0;i<n2;i++){ char c=s[i]; if(c<0x20 && c!='\t'){ ct=1; break; } }
			if(ct>0)
			{
				StringBuilder sb=new StringBuilder(s.Length);
				foreach(char c in s) if(c>=0x20 || c=='\t') sb.Append(c);
				s=sb.ToString();
				st.Ctrl++;
			}

			// Trailing spaces, tabs and ideographic spaces.
			string trimmed=s.TrimEnd(' ','\t','\u3000');
			if(trimmed.Length!=s.Length){ s=trimmed; st.Trail++; }

			// A line that was nothing BUT the prompt has no content left.
			if(hadMore && s.Length==0){ dropLine=true; st.Removed++; }

			// A dropped line counts as changed even when its cleaned text is identical to the
			// original.
			if(s!=orig || dropLine) st.Lines++;
			return s;
		}

		// Clean [l0..l1] and join the lines with '\n', or return null if
		// nothing changed.
		public static string Run(IList<string> lines, int l0, int l1, CleanStats st)
		{
			StringBuilder sb=new StringBuilder();
			bool first=true;
			for(int i=l0;i<=l1;i++)
			{
				bool drop;
				string s=Line(lines[i],st,out drop);
				// Dropped lines leave no empty line behind. l0..l1 must be valid indices into
				// lines.
				if(drop) continue;
				if(!first) sb.Append('\n');
				first=false;
				sb.Append(s);
			}
			// The null test reads st.Lines, which is never reset here, so the caller needs a fresh
			// CleanStats for null to mean that nothing changed.
			return st.Lines>0 ? sb.ToString() : null;
		}
	}
}
