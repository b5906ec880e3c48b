/*
 * Parses a list of text lines into rows of cells, lets callers sort, reorder, delete and edit
 * columns, and rebuilds the text. Build marks each line as blank, separator or body. It then picks
 * the kind: forced, all-tab, consistent CSV field counts, otherwise aligned with a fallback to
 * whitespace splitting. It fills Cells, pads every row to Cols and detects header rows. Widths
 * defines Cols, so edits must keep Widths and each row's Cells in step. Every change bumps Edits,
 * and Snapshot/Restore carry rows, widths and Head for undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace Ixvavex {
	/// <summary>
	/// Table-focused document model. The single source of truth is a model of rows
	/// and columns; the text is regenerated on demand. Parses aligned columns, plus
	/// TSV / CSV / space-separated exports.
	/// Columns are aligned on display character positions (CJK glyphs are two columns,
	/// so space alignment lands on glyphs, not raw character counts).
	/// </summary>
	class TableModel {
		public enum Kinds { Aligned, Spaces, Csv, Tsv }
		public Kinds Kind = Kinds.Aligned;
		public List<TRow> Rows = new List<TRow>();
		/// <summary>
		/// Example: aligned column starts at 0, 10 and 25 give Widths 10, 15, -1.
		/// </summary>
		public List<int> Widths = new List<int>();       // Aligned: distance to the next column start (-1 = last column); other kinds: -1
		public string Indent = "";
		/// <summary>
		/// Rows before index Head are excluded from Data, sorting and Replace, and they supply
		/// column titles.
		/// </summary>
		public int Head;                   // how many leading rows are the title/header
		public int DetectedHead;
		/// <summary>
		/// Bumped by each mutating method, including Restore; callers compare it with a value saved
		/// earlier.
		/// </summary>
		public int Edits;                  // for "modified" comparison
		/// <summary>
		/// Set by Build from Indent plus the summed ColWidths for Aligned and Spaces; ToText
		/// compares it with the current total to resize separator lines; -1 for Csv and Tsv.
		/// </summary>
		int origTotal = -1;                // original aligned table total width (-1 if ragged)

		/// <summary>
		/// The lines given to Parse; Reparse rebuilds everything from them, so cell edits, row
		/// order and header toggles are discarded.
		/// </summary>
		List<string> src;
		public TableModel() { }

		public int Cols { get { return Widths.Count; } }

		public static string KindName(Kinds k) {
			switch (k) {
				case Kinds.Aligned: return L.T("空白でそろえた表", "Space-aligned columns");
				case Kinds.Spaces:  return L.T("空白区切り", "Whitespace-separated");
				case Kinds.Csv:     return L.T("カンマ区切り（CSV）", "Comma-separated (CSV)");
				default:            return L.T("タブ区切り（TSV）", "Tab-separated (TSV)");
			}
		}

		// ---- display width ----

		public static int CW(char c) {
			// Each UTF-16 unit is measured alone: below U+1100 it is one column, the listed
			// Hangul, CJK and full-width ranges are two, half-width katakana and everything else
			// is one.
			if (c < 0x1100) return 1;
			if (c >= 0xFF61 && c <= 0xFF9F) return 1;   // half-width katakana
			if (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF)
				|| (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
				|| (c >= 0xFFE0 && c <= 0xFFE6)) return 2;
			return 1;
		}
		public static int DW(string s) { int n = 0; foreach (char c in s) n += CW(c); return n; }

		static string Expand(string s) {
			if (s.IndexOf('\t') < 0) return s;
			StringBuilder sb = new StringBuilder(); int col = 0;
			foreach (char c in s) {
				// Tab stops fall every 8 display columns: at column 3 a tab adds 5 spaces, at
				// column 8 it adds 8; wide glyphs advance by 2, so stops stay in display columns.
				if (c == '\t') { int n = 8 - col % 8; sb.Append(' ', n); col += n; }
				else { sb.Append(c); col += CW(c); }
			}
			return sb.ToString();
		}

		/// <summary>
		/// A cell already at or over width w comes back unchanged, so an overlong cell pushes later
		/// columns right.
		/// </summary>
		static string Pad(string s, int w) { int p = w - DW(s); return p > 0 ? s + new string(' ', p) : s; }

		// ---- parsing ----

		public static bool IsSepLine(string s) {
			string t = s.Trim();
			// After trimming, a separator needs three or more characters, only - = _ plus + | : or
			// space, with rule characters at least 60%: "+--+--+" is 4 of 7 (rejected),
			// "+---+---+" is 6 of 9 (accepted).
			if (t.Length < 3) return false;
			int hits = 0;
			foreach (char c in t) {
				if (c == '-' || c == '=' || c == '_') hits++;
				else if ("+| :".IndexOf(c) < 0) return false;
			}
			return hits * 10 >= t.Length * 6;
		}

		static bool HasDigit(string s) { foreach (char c in s) if (char.IsDigit(c)) return true; return false; }

		static string[] CsvSplit(string line, char d) {
			List<string> fs = new List<string>();
			StringBuilder sb = new StringBuilder();
			// A quote opens a quoted field only when just whitespace precedes it in the field, and
			// that whitespace is dropped; a doubled quote inside gives one quote; quotes elsewhere
			// stay literal.
			bool q = false;
			for (int i = 0; i < line.Length; i++) {
				char c = line[i];
				if (q) {
					if (c == '"') {
						if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
						else q = false;
					} else sb.Append(c);
				} else if (c == '"' && sb.ToString().Trim().Length == 0) { sb.Clear(); q = true; }
				else if (c == d) { fs.Add(sb.ToString()); sb.Clear(); }
				else sb.Append(c);
			}
			// The last field is always added, so "a,b," gives three fields and an empty line gives
			// one empty field.
			fs.Add(sb.ToString());
			return fs.ToArray();
		}
		static string CsvQuote(string s, char d) {
			// Quotes only when the delimiter, a quote or a newline is present, doubling inner
			// quotes in the form CsvSplit reads back.
			if (s.IndexOf(d) < 0 && s.IndexOf('"') < 0 && s.IndexOf('\n') < 0) return s;
			return "\"" + s.Replace("\"", "\"\"") + "\"";
		}

		public static TableModel Parse(List<string> lines, Kinds? force = null) {
			TableModel T = new TableModel(); T.src = lines; T.Build(force); return T;
		}

		void Build(Kinds? force) {
			Rows = new List<TRow>(); Widths = new List<int>(); Indent = ""; Edits = 0;
			foreach (string raw in src) {
				TRow r = new TRow { Raw = raw, Order = Rows.Count };
				if (raw.Trim().Length == 0) r.Blank = true;
				else if (IsSepLine(raw)) r.Sep = true;
				Rows.Add(r);
			}
			var body = Rows.Where(r => !r.Blank && !r.Sep).Select(r => r.Raw).ToList();

			Kinds k;
			// Tsv requires every body line to contain a tab; CSV is tried next; anything else
			// starts as Aligned.
			if (force.HasValue) k = force.Value;
			else if (body.Count > 0 && body.All(l => l.IndexOf('\t') >= 0)) k = Kinds.Tsv;
			else if (TryCsvKind(body, out k)) { }
			else k = Kinds.Aligned;

			Kind = k;
			switch (k) {
				case Kinds.Tsv:       foreach (var r in Rows) if (!r.Blank && !r.Sep) r.Cells = r.Raw.Split('\t'); break;
				case Kinds.Csv:       foreach (var r in Rows) if (!r.Blank && !r.Sep) r.Cells = CsvSplit(r.Raw, ','); break;
				case Kinds.Spaces:    SplitSpaces(); break;
				default:
					BuildAligned();
					// Fewer than two aligned columns retries as whitespace-separated unless the
					// kind was forced, in which case the single column is kept.
					if (Cols < 2 && !force.HasValue) { Kind = Kinds.Spaces; SplitSpaces(); }   // ragged space export
					break;
			}
			if (Kind != Kinds.Aligned) {
				// Non-aligned kinds take the widest row's cell count, at least 1, and all widths
				// -1 because rendering measures the cells.
				int c = Math.Max(1, Rows.Select(r => r.Cells.Length).DefaultIfEmpty(0).Max());
				Widths = Enumerable.Repeat(-1, c).ToList();
			}
			// pad cells so every row has the full column count
			foreach (var r in Rows) {
				// Short rows, blank and separator rows included, get trailing empty strings so any
				// column index below Cols can be read on every row.
				if (r.Cells.Length < Cols) {
					string[] nc = new string[Cols];
					for (int i = 0; i < Cols; i++) nc[i] = i < r.Cells.Length ? r.Cells[i] : "";
					r.Cells = nc;
				}
			}
			DetectHead();
			origTotal = (Kind == Kinds.Aligned || Kind == Kinds.Spaces) ? TotalWidth(ColWidths()) : -1;
		}

		// csv vs plain spaces: multiple cells per row AND parallel-ish column counts
		bool TryCsvKind(List<string> body, out Kinds k) {
			k = Kinds.Aligned;
			if (body.Count == 0) return false;
			// Every body line must split into the same comma field count, at least two. It is then
			// CSV if there are three or more fields, or if no line holds a double space. So "a,b"
			// lines are CSV, but "x,y  z" with two fields is not.
			var counts = body.Select(l => CsvSplit(l, ',').Length).ToList();
			if (counts.Min() < 2 || counts.Distinct().Count() > 1) return false;
			if (counts[0] >= 3 || !body.Any(l => l.Contains("  "))) { k = Kinds.Csv; return true; }
			return false;
		}

		void SplitSpaces() {
			Regex rx = new Regex(@"\s{2,}|\t");
			// If any row yields several cells when split on runs of two or more whitespace
			// characters or a tab, that rule applies to all rows; otherwise every whitespace run
			// separates cells.
			bool mulcells = Rows.Any(r => !r.Blank && !r.Sep && rx.Split(r.Raw.Trim()).Length > 1);
			if (!mulcells) rx = new Regex(@"\s+");
			foreach (var r in Rows)
				if (!r.Blank && !r.Sep) r.Cells = rx.Split(r.Raw.Trim());
		}

		void BuildAligned() {
			// Tabs are expanded up front so display columns and widths always agree.
			Dictionary<TRow, string> exp = new Dictionary<TRow, string>();
			int maxLen = 0;
			foreach (var r in Rows) {
				if (r.Blank || r.Sep) continue;
				// Trailing spaces are trimmed after expansion so they never mark columns as
				// occupied; maxLen is in display columns.
				string e = Expand(r.Raw).TrimEnd();
				exp[r] = e;
				maxLen = Math.Max(maxLen, DW(e));
			}
			var bodyRows = exp.Values;

			// Alignment positions are display columns now that CJK glyphs count as
			// two: a column is any run of cells occupied (in display columns) by
			// some row's non-space character, separated by a fully blank column.
			bool[] occ = new bool[maxLen + 1];
			foreach (string e in bodyRows) {
				int p = 0;
				foreach (char c in e) {
					int w = CW(c);
					// A wide glyph marks both display columns it covers.
					if (c != ' ') for (int i = p; i < p + w && i < occ.Length; i++) occ[i] = true;
					p += w;
				}
			}
			var starts = new List<int>();
			// A start is each blank-to-occupied transition: "ab  cd" and "a   ef" occupy 0, 1, 4,
			// 5, giving starts 0 and 4.
			for (int i = 0; i < maxLen; i++)
				if (occ[i] && (i == 0 || !occ[i - 1])) starts.Add(i);

			// If leading digit-free (header) rows exist, keep only the candidate
			// column starts where those header rows have text.
			List<bool[]> fil = new List<bool[]>();
			foreach (var r in Rows) {
				if (r.Blank || r.Sep) continue;
				// Header candidates are up to three leading body rows, stopping at the first row
				// containing a digit.
				if (HasDigit(r.Raw) || fil.Count >= 3) break;
				string e = exp[r];
				bool[] o = new bool[maxLen + 1];
				int p = 0;
				foreach (char c in e) {
					int w = CW(c);
					if (c != ' ') for (int i = p; i < p + w && i < o.Length; i++) o[i] = true;
					p += w;
				}
				fil.Add(o);
			}
			// Applied only when some but not all body rows are candidates and several starts
			// exist. The first start is always kept, and a later start survives only if a
			// candidate row has text in its occupied run. Text at a dropped start joins the
			// preceding column.
			if (fil.Count > 0 && fil.Count < exp.Count && starts.Count > 1) {
				var m = new List<int> { starts[0] };
				for (int c = 1; c < starts.Count; c++) {
					int a = starts[c], e = a;
					while (e < maxLen && occ[e]) e++;
					bool fill = false;
					foreach (var o in fil)
						for (int i = a; i < e && !fill; i++) if (o[i]) fill = true;
					if (fill) m.Add(a);   // a header has text here: a real column
				}
				starts = m;
			}

			// Reached when no body character marks any column; each body row then becomes one
			// trimmed cell.
			if (starts.Count == 0) {
				Widths = new List<int> { -1 };   // single column, no padding
				foreach (var pair in exp) pair.Key.Cells = new[] { pair.Key.Raw.Trim() };
				return;
			}
			// Indent is the blank display width before the first occupied column.
			Indent = new string(' ', starts[0]);
			Widths = new List<int>();
			for (int i = 0; i < starts.Count; i++)
				Widths.Add(i + 1 < starts.Count ? starts[i + 1] - starts[i] : -1);

			// fill cells by mapping each character's display column onto a
			// column start, exactly as cell widths measure it
			foreach (var pair in exp) {
				StringBuilder[] parts = new StringBuilder[starts.Count];
				for (int i = 0; i < parts.Length; i++) parts[i] = new StringBuilder();
				int p = 0, c = 0;
				foreach (char ch in pair.Value) {
					while (c + 1 < starts.Count && p >= starts[c + 1]) c++;
					parts[c].Append(ch);
					p += CW(ch);
				}
				// Cells are trimmed, so alignment padding is never stored.
				pair.Key.Cells = parts.Select(b => b.ToString().Trim()).ToArray();
			}
		}

		void DetectHead() {
			// the first underline within the first few rows
			DetectedHead = 0;
			int n = Math.Min(Rows.Count, 6);
			bool seen = false;
			for (int i = 0; i < n; i++) {
				if (Rows[i].Sep && seen) { DetectedHead = i + 1; break; }
				if (!Rows[i].Sep && !Rows[i].Blank) seen = true;
			}
			// Fallback: a first text row without digits is the header when at least half the later
			// text rows contain a digit; Head then also covers any blank rows before it.
			if (DetectedHead == 0) {
				int fb = Rows.FindIndex(r => !r.Blank && !r.Sep);
				if (fb >= 0 && !HasDigit(Rows[fb].Raw)) {
					var rest = Rows.Skip(fb + 1).Where(r => !r.Blank && !r.Sep).ToList();
					if (rest.Count > 0 && rest.Count(r => HasDigit(r.Raw)) * 2 >= rest.Count)
						DetectedHead = fb + 1;
				}
			}
			Head = DetectedHead;
		}

		public void ToggleHead() {
			if (Head > 0) Head = 0;
			else { int f = Rows.FindIndex(r => !r.Blank && !r.Sep); Head = DetectedHead > 0 ? DetectedHead : f + 1; }
		}

		public void Reparse(Kinds k) { Build(k); }

		/// <summary>Column title from the detected/forced header rows.</summary>
		public string Title(int c) {
			var parts = new List<string>();
			for (int i = 0; i < Head && i < Rows.Count; i++)
				if (!Rows[i].Sep && !Rows[i].Blank && c < Rows[i].Cells.Length && Rows[i].Cells[c].Length > 0)
					parts.Add(Rows[i].Cells[c]);
			// Header cells for the column are joined with spaces; otherwise a label numbered from
			// 1 is returned.
			return parts.Count > 0 ? string.Join(" ", parts) : L.F("列{0}", "Col {0}", c + 1);
		}

		/// <summary>
		/// Separator and blank rows after the header are included; callers filter them.
		/// </summary>
		public IEnumerable<TRow> Data { get { return Rows.Skip(Head); } }

		/// <summary>
		/// Digit runs are compared by value (length after stripping leading zeros, then ordinal),
		/// so "file9" sorts before "file10" and "007" equals "7". Other characters compare
		/// case-insensitively via invariant upper case. When one string runs out first, the shorter
		/// remainder sorts first.
		/// </summary>
		public static int Natural(string a, string b) {
			int i = 0, j = 0;
			while (i < a.Length && j < b.Length) {
				char ca = a[i], cb = b[j];
				if (char.IsDigit(ca) && char.IsDigit(cb)) {
					int s1 = i, s2 = j;
					while (i < a.Length && char.IsDigit(a[i])) i++;
					while (j < b.Length && char.IsDigit(b[j])) j++;
					string na = a.Substring(s1, i - s1).TrimStart('0'), nb = b.Substring(s2, j - s2).TrimStart('0');
					if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
					int c = string.CompareOrdinal(na, nb);
					if (c != 0) return c;
				} else {
					int c = char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb));
					if (c != 0) return c;
					i++; j++;
				}
			}
			return (a.Length - i).CompareTo(b.Length - j);
		}

		public void Sort(int c, bool desc) {
			// Header rows stay first, and separators and blanks after the header move to the end
			// in their current order; OrderBy is stable, so equal keys keep their order.
			var head = Rows.Take(Head).ToList();
			var data = Rows.Skip(Head).Where(r => !r.Sep && !r.Blank).ToList();
			var tail = Rows.Skip(Head).Where(r => r.Sep || r.Blank).ToList();
			IComparer<string> cmp = Comparer<string>.Create(Natural);
			data = (desc ? data.OrderByDescending(r => r.Cells[c], cmp) : data.OrderBy(r => r.Cells[c], cmp)).ToList();
			Rows = head.Concat(data).Concat(tail).ToList();
			Edits++;
		}
		/// <summary>
		/// Order is the source line position assigned in Build, so this restores parse order
		/// without reparsing.
		/// </summary>
		public void OriginalOrder() { Rows = Rows.OrderBy(r => r.Order).ToList(); Edits++; }
		public bool IsOriginalOrder {
			get { for (int i = 1; i < Rows.Count; i++) if (Rows[i].Order < Rows[i - 1].Order) return false; return true; }
		}

		public bool DeleteCol(int c) {
			// The last remaining column is never deleted.
			if (Cols <= 1) return false;
			foreach (var r in Rows) if (r.Cells.Length > c) { var l = r.Cells.ToList(); l.RemoveAt(c); r.Cells = l.ToArray(); }
			Widths.RemoveAt(c);
			if (Widths.Count > 0) Widths[Widths.Count - 1] = Math.Max(Widths[Widths.Count - 1], -1);
			Edits++; return true;
		}
		public bool MoveCol(int c, int d) {
			int n = c + d;
			// Rows shorter than Cols are left alone; widths swap with the cells, and a -1 moved
			// off the last column counts as no minimum in ColWidths.
			if (n < 0 || n >= Cols) return false;
			foreach (var r in Rows)
				if (r.Cells.Length == Cols) { string t = r.Cells[c]; r.Cells[c] = r.Cells[n]; r.Cells[n] = t; }
			int t2 = Widths[c]; Widths[c] = Widths[n]; Widths[n] = t2;
			Edits++; return true;
		}

		public int Replace(int c, string find, string repl, out string error) { return Replace(c, find, repl, false, out error); }

		/// <summary>Replace within one column's cells. Find wrapped in '/' is used
		/// as a regular expression.</summary>
		public int Replace(int c, string find, string repl, bool regex, out string error) {
			error = null;
			// An empty find changes nothing; an invalid pattern returns -1 with the message in
			// error.
			if (string.IsNullOrEmpty(find)) return 0;
			Regex rx;
			try {
				// The regex flag or a /pattern/ find is compiled with a two-second timeout; plain
				// text is escaped and every $ in repl doubled so it is inserted literally.
				if (regex) rx = new Regex(find, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
				else if (find.Length > 2 && find[0] == '/' && find[find.Length - 1] == '/')
					rx = new Regex(find.Substring(1, find.Length - 2), RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
				else { rx = new Regex(Regex.Escape(find), RegexOptions.CultureInvariant); repl = repl.Replace("$", "$$"); }
			} catch (ArgumentException ex) { error = ex.Message; return -1; }
			int n = 0;
			foreach (var r in Data) {
				if (r.Sep || r.Blank || c >= r.Cells.Length) continue;
				int k = 0;
				string nv;
				// k counts matches in this cell; a timed-out cell keeps its value and the loop
				// continues.
				try { nv = rx.Replace(r.Cells[c], m => { k++; return m.Result(repl); }); }
				catch (RegexMatchTimeoutException) { continue; }   // skip on timeout
				if (k > 0) { r.Cells[c] = nv; n += k; }
			}
			if (n > 0) Edits++;
			// Returns the total match count over the column's data cells.
			return n;
		}

		public List<string> Column(int c) {
			return Data.Where(r => !r.Sep && !r.Blank && c < r.Cells.Length).Select(r => r.Cells[c]).ToList();
		}

		/// <summary>
		/// Restore accepts only an object from Snapshot, since the cast fails otherwise; Kind and
		/// Indent are not captured.
		/// </summary>
		public object Snapshot() { return Tuple.Create(Rows.Select(r => r.Clone()).ToList(), Widths.ToList(), Head); }
		public void Restore(object o) {
			var t = (Tuple<List<TRow>, List<int>, int>)o;
			Rows = t.Item1.Select(r => r.Clone()).ToList(); Widths = t.Item2.ToList(); Head = t.Item3; Edits++;
		}

		// render helpers
		int[] ColWidths() {
			int n = Cols;
			int[] w = new int[n];
			for (int c = 0; c < n; c++) {
				int m = 0;
				// Width is the widest cell in display columns. The last column gets no gap.
				// Aligned keeps the original distance when it exceeds content plus one (Widths 10
				// with a 12-wide cell gives 13); other kinds use content plus two.
				foreach (var r in Rows) if (!r.Sep && !r.Blank && c < r.Cells.Length) m = Math.Max(m, DW(r.Cells[c]));
				if (c == n - 1) w[c] = m;
				else w[c] = Kind == Kinds.Aligned ? Math.Max(Widths[c] > 0 ? Widths[c] : 0, m + 1) : m + 2;
			}
			return w;
		}
		int TotalWidth(int[] w) { return Indent.Length + w.Sum(); }

		/// <summary>Regenerate the full text. Aligned: keep separator total width if
		/// the column set is unchanged. Spaces/CSV/TSV: re-serialize.</summary>
		public string ToText() {
			var lines = new List<string>(Rows.Count);
			if (Kind == Kinds.Csv || Kind == Kinds.Tsv) {
				char d = Kind == Kinds.Csv ? ',' : '\t';
				foreach (var r in Rows)
					lines.Add(r.Blank ? "" : r.Sep ? r.Raw : string.Join(d.ToString(), r.Cells.Select(x => Kind == Kinds.Csv ? CsvQuote(x, d) : x)));
				return string.Join("\n", lines);
			}
			int cols = Cols;
			var w = ColWidths();
			int total = TotalWidth(w);
			foreach (var r in Rows) {
				if (r.Blank) { lines.Add(""); continue; }
				if (r.Sep) {
					string s = r.Raw.Trim();
					// Only separators made of one repeated character are resized, by the total
					// width change with a minimum of 3. For example, origTotal 30 becoming 34
					// turns a 20-dash rule into 24 dashes. Leading whitespace is kept.
					bool single = s.Length > 0 && s.All(ch => ch == s[0]);
					if (!single || total == origTotal || origTotal < 0) { lines.Add(r.Raw); continue; }
					string lead = r.Raw.Substring(0, r.Raw.Length - r.Raw.TrimStart().Length);
					lines.Add(lead + new string(s[0], Math.Max(3, s.Length + total - origTotal)));
					continue;
				}
				var sb = new StringBuilder(Indent);
				// The last column is unpadded, and TrimEnd strips padding left by empty trailing
				// cells.
				for (int c = 0; c < cols; c++) sb.Append(c < cols - 1 ? Pad(r.Cells[c], w[c]) : r.Cells[c]);
				lines.Add(sb.ToString().TrimEnd());
			}
			return string.Join("\n", lines);
		}
	}
}
