// Timestamp parsing for the clock from the log.
//
// Never rewrites the text. Formats understood:
//	2015-06-04 15:53:09 <local7.notice> 203.0.113.65 date=2015-06-04 time=15:53:09
//	2026-07-03T16:57:43.969850+09:00 ip-10-1-0-60 sshd[4343688]: ...
//	Jul  7 14:23:15 hostname cron[100995]: ...
//
// A time without a zone takes the offset passed in.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixvavex
{
	static class LogTime
	{
		// Parse one line. defYear applies to the syslog form when it has none.
		public static bool Parse(string line, int defYear, TimeSpan defOffset,
			out long utcTicks, out TimeSpan offset)
		{
			utcTicks=0; offset=defOffset;
			// Fewer than 8 characters cannot hold any of the accepted forms.
			if(line.Length<8) return false;
			// Only the first 400 characters are searched for a timestamp.
			string head=line.Length>400 ? line.Substring(0,400) : line;

			int Y,MO,D,H,M,S;
			long frac=0;
			// Fgt is tried first, so the date= and time= fields take priority over an ISO stamp at
			// the front of the same line.
			var mf=Fgt.Match(head);		// FortiGate: date= and time= together
			if(!mf.Success) mf=Iso.Match(head);
			if(mf.Success)
			{
				Y=int.Parse(mf.Groups[1].Value); MO=int.Parse(mf.Groups[2].Value);
				D=int.Parse(mf.Groups[3].Value); H=int.Parse(mf.Groups[4].Value);
				M=int.Parse(mf.Groups[5].Value); S=int.Parse(mf.Groups[6].Value);
				// Fgt has only six groups, so groups 7 and 8 exist only for Iso matches; the Count
				// checks guard that.
				if(mf.Groups.Count>7 && mf.Groups[7].Success) frac=Frac(mf.Groups[7].Value);
				if(mf.Groups.Count>8 && mf.Groups[8].Success)
				{
					string z=mf.Groups[8].Value;
					if(z=="Z") offset=TimeSpan.Zero;
					else
					{
						// "+09:00" and "+0900" both become "+0900", giving sign +1 and 9*60+0 =
						// 540 minutes.
						z=z.Replace(":",""); int sign=z[0]=='-'?-1:1;
						offset=TimeSpan.FromMinutes(sign*(int.Parse(z.Substring(1,2))*60+int.Parse(z.Substring(3,2))));
					}
				}
			}
			else
			{
				var sm=Sys.Match(head);
				if(!sm.Success) return false;
				// Sys matches only the twelve names in Mon, so MO is always in the range 1..12.
				MO=Array.IndexOf(Mon,sm.Groups[1].Value)+1;
				D=int.Parse(sm.Groups[2].Value);
				Y=sm.Groups[3].Success ? int.Parse(sm.Groups[3].Value) : defYear;
				H=int.Parse(sm.Groups[4].Value); M=int.Parse(sm.Groups[5].Value);
				S=int.Parse(sm.Groups[6].Value);
				if(sm.Groups[7].Success) frac=Frac(sm.Groups[7].Value);
			}
			// Out-of-range values, such as 30 February, are rejected here so that the DateTime
			// constructor does not throw. A second of 60 is allowed for leap seconds.
			if(Y<1970||Y>2200||MO<1||MO>12||D<1||D>DateTime.DaysInMonth(Y,MO)||H>23||M>59||S>60) return false;

			// DateTime does not accept second 60, so a leap second is stored as 59.
			var t=new DateTime(Y,MO,D,H,M,Math.Min(S,59),DateTimeKind.Unspecified).AddTicks(frac);
			// Local time minus the offset gives UTC: 16:57:43 at +09:00 becomes 07:57:43 UTC.
			utcTicks=(t-offset).Ticks;
			return true;
		}

		static long Frac(string f)
		{
			// Padded or cut to seven digits, which is 100 ns ticks: ".969850" becomes 9698500
			// ticks, or 0.969850 s.
			f=(f+"0000000").Substring(0,7);
			return long.Parse(f);
		}

		/// <summary>
		/// The look-behind stops a match from starting inside a longer number. The date and time
		/// may be joined by T, by a space, or by whitespace plus "time=".
		/// </summary>
		readonly static Regex Iso=new Regex(@"(?<!\d)(\d{4})[-/](\d{2})[-/](\d{2})(?:[T ]|\s+time=)(\d{1,2}):(\d{2}):(\d{2})(?:[.,](\d{1,7}))?(Z|[+-]\d{2}:?\d{2})?",RegexOptions.CultureInvariant);
		// FortiGate puts the date after "date=" and the time after "time=".
		readonly static Regex Fgt=new Regex(@"date=(\d{4})-(\d{2})-(\d{2})\s+time=(\d{1,2}):(\d{2}):(\d{2})",RegexOptions.CultureInvariant);
		readonly static Regex Sys=new Regex(@"(?<![A-Za-z])(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\s+(\d{1,2})\s+(?:(\d{4})\s+)?(\d{1,2}):(\d{2}):(\d{2})(?:\.(\d{1,6}))?",RegexOptions.CultureInvariant);
		readonly static string[] Mon={"Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"};

		// Year for syslog lines, guessed from the first ISO date in the file.
		public static int GuessYear(IList<string> lines)
		{
			// Only years 20xx in the first 2000 lines are considered; otherwise the current year
			// is used.
			var ymd=new Regex(@"(?<!\d)(20\d{2})[-/]\d{2}[-/]\d{2}",RegexOptions.CultureInvariant);
			for(int i=0;i<lines.Count && i<2000;i++)
			{
				var m=ymd.Match(lines[i]);
				if(m.Success) return int.Parse(m.Groups[1].Value);
			}
			return DateTime.Now.Year;
		}
	}
}
