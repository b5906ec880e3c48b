// MAC addresses in log lines: the three usual notations, details for the
// hover box, and conversion from one notation to another.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixvavex
{
	static class MacInfo
	{
		// Style: 0 aa:bb:cc:dd:ee:ff, 1 aabb.ccdd.eeff, 2 AA-BB-CC-DD-EE-FF
		public class Tok
		{
			/// <summary>
			/// Start and Length are character positions in the line. Value holds the 48 address
			/// bits, with the first octet in bits 40–47.
			/// </summary>
			public int Start, Length, Style;
			public ulong Value;
		}

		public static List<Tok> Find(string line)
		{
			List<Tok> r=new List<Tok>();
			// 14 characters is the shortest form (aabb.ccdd.eeff). Lines longer than 20000
			// characters are not scanned.
			if(line.Length<14 || line.Length>20000) return r;
			foreach(Match m in Rx.Matches(line))
			{
				// Group "h" is the dash form, which is style 2.
				int style=m.Groups["c"].Success ? 0 : m.Groups["d"].Success ? 1 : 2;
				// With the separators removed, exactly 12 hex digits remain, which always fit in a
				// ulong.
				string hex=m.Value.Replace(":","").Replace("-","").Replace(".","");
				r.Add(new Tok{Start=m.Index, Length=m.Length, Style=style, Value=Convert.ToUInt64(hex,16)});
			}
			return r;
		}

		// True only when the whole string is one address.
		public static bool Parse(string s, out ulong v)
		{
			v=0;
			s=s.Trim();
			List<Tok> t=Find(s);
			// The trimmed string must be one token that starts at 0 and covers every character.
			if(t.Count!=1 || t[0].Start!=0 || t[0].Length!=s.Length) return false;
			v=t[0].Value;
			return true;
		}

		public static string Format(ulong v, int style)
		{
			// "x12" pads to 12 lowercase hex digits, so the fixed Substring offsets below always
			// fit.
			string h=v.ToString("x12");
			switch(style)
			{
				case 1:
					return h.Substring(0,4)+"."+h.Substring(4,4)+"."+h.Substring(8,4);
				case 2:
					h=h.ToUpperInvariant();
					return string.Join("-",Pairs(h));
				default:
					return string.Join(":",Pairs(h));
			}
		}

		static string[] Pairs(string h)
		{
			string[] r=new string[6];
			for(int i=0;i<6;i++) r[i]=h.Substring(i*2,2);
			return r;
		}

		// The address under the column in every notation, as {name, text}.
		public static List<string[]> CopyChoices(string line, int col)
		{
			foreach(Tok t in Find(line))
			{
				// A column equal to Start+Length also counts, so a caret just after the last digit
				// still finds the address.
				if(col>=t.Start && col<=t.Start+t.Length)
				{
					List<string[]> r=new List<string[]>();
					for(int style=0;style<3;style++)
						r.Add(new[]{StyleNames[style], Format(t.Value,style)});
					return r;
				}
			}
			return null;
		}

		public static IpHit At(string line, int col)
		{
			foreach(Tok t in Find(line))
			{
				if(col<t.Start || col>t.Start+t.Length) continue;
				// The top byte is the first octet: per IEEE 802, bit 0 means multicast and bit 1
				// means locally administered. All ones is tested first because broadcast also has
				// bit 0 set.
				byte first=(byte)(t.Value>>40);
				string cast=t.Value==0xFFFFFFFFFFFFUL ? L.T("ブロードキャスト","Broadcast")
					: (first&1)!=0 ? L.T("マルチキャスト","Multicast")
					: L.T("ユニキャスト","Unicast");
				string admin=(first&2)!=0 ? L.T("ローカル管理（ランダム化・仮想など）","Locally administered (random / virtual)")
					: L.T("メーカー割り当て","Vendor-assigned (OUI)");
				List<string[]> rows=new List<string[]>{
					new[]{"MAC", Format(t.Value,0)},
					new[]{"Cisco", Format(t.Value,1)},
					new[]{"Windows", Format(t.Value,2)},
					new[]{L.T("種別","Type"), cast+"・"+admin},
					new[]{"OUI", Format(t.Value,2).Substring(0,8)},
					new[]{L.T("別の書き方でコピー","Copy in another format"), L.T("Alt+M か右クリック","Alt+M or right-click")}};
				return new IpHit{Start=t.Start, Length=t.Length, Rows=rows.ToArray(),
					Summary=Format(t.Value,0)+"\u3000"+Format(t.Value,1)+"\u3000"+Format(t.Value,2)+"\u3000"+cast};
			}
			return null;
		}

		// Rewrites the addresses touching [from,to) in the given style, or in
		// the next style after each one's own when style<0. count grows by the
		// number converted; nextStyle gets the first style used if still <0.
		public static string Rewrite(string line, int from, int to, int style, ref int count, ref int nextStyle)
		{
			List<Tok> toks=Find(line);
			// With no tokens, the same string instance is returned.
			if(toks.Count==0) return line;
			StringBuilder sb=new StringBuilder();
			int pos=0;
			foreach(Tok t in toks)
			{
				// Only tokens that overlap [from,to) are converted; a token ending exactly at
				// from, or starting at to, is left as it is.
				if(t.Start+t.Length<=from || t.Start>=to) continue;
				// With style<0, each token moves one step around the cycle: colon → dotted → dash
				// → colon.
				int s=style>=0 ? style : (t.Style+1)%3;
				if(nextStyle<0) nextStyle=s;
				// Text between tokens is copied unchanged; pos marks where the last copied or
				// converted part ended.
				sb.Append(line,pos,t.Start-pos);
				sb.Append(Format(t.Value,s));
				pos=t.Start+t.Length;
				count++;
			}
			sb.Append(line,pos,line.Length-pos);
			return sb.ToString();
		}

		/// <summary>
		/// The look-behind and look-ahead reject a match next to more hex digits or
		/// separator-plus-hex, so pieces of a longer run of hex groups are not taken for an
		/// address.
		/// </summary>
		static readonly Regex Rx=new Regex(
			@"(?<![0-9A-Fa-f:.\-])(?:(?<c>[0-9A-Fa-f]{2}(?::[0-9A-Fa-f]{2}){5})|(?<h>[0-9A-Fa-f]{2}(?:-[0-9A-Fa-f]{2}){5})|(?<d>[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4}))(?![0-9A-Fa-f]|[:.\-][0-9A-Fa-f])",
			RegexOptions.CultureInvariant);
		public static readonly string[] StyleNames={"aa:bb:cc:dd:ee:ff","aabb.ccdd.eeff","AA-BB-CC-DD-EE-FF"};
	}
}
