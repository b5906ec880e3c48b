// Per-line times and levels of a log, for the time bar.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ixvavex
{
	class LogScan
	{
		// UTC ticks of each line's stamp, or of the nearest stamp above it;
		// -1 before the first stamp.
		public long[] Time;
		// 2 error, 1 warning, 0 otherwise; set on stamped lines only.
		public byte[] Level;
		public int Stamped;
		// Offset of the last stamp, or the local one.
		public TimeSpan Show;
		/// <summary>
		/// Min and Max keep these sentinel values when no line carries a stamp, so Stamped==0 must
		/// be checked first.
		/// </summary>
		public long Min=long.MaxValue;
		public long Max=long.MinValue;

		public static LogScan Run(IList<string> lines)
		{
			LogScan r=new LogScan{Time=new long[lines.Count], Level=new byte[lines.Count]};
			int year=LogTime.GuessYear(lines);
			TimeSpan local=TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
			r.Show=local;
			long last=-1;
			// A stamp without a zone takes the offset of the previous stamped line, starting from
			// the local offset.
			TimeSpan off=local;
			for(int i=0;i<lines.Count;i++)
			{
				string s=lines[i];
				long t; TimeSpan o;
				// Empty lines are not parsed; they simply inherit the last time.
				if(s.Length>0 && LogTime.Parse(s,year,off,out t,out o))
				{
					last=t; off=o; r.Show=o;
					r.Stamped++;
					if(t<r.Min) r.Min=t;
					if(t>r.Max) r.Max=t;
					// Error is checked before warning, so a line matching both is marked 2. A
					// severity tag such as "%FAC-3-" counts as an error for digits 0–3 and as a
					// warning for 4.
					r.Level[i]=(byte)(Err.IsMatch(s) ? 2 : Warn.IsMatch(s) ? 1 : 0);
				}
				r.Time[i]=last;
			}
			return r;
		}

		// Bar width in ticks: the smallest step that fits the range in maxBars.
		public static long Bucket(long from, long to, int maxBars)
		{
			// Span in whole seconds plus one, at least 1. For a 90 s range with maxBars=20, that
			// is 91 s; a 1 s step needs 92 bars, while a 5 s step needs 91/5+1 = 19, so 5 s is
			// chosen.
			long secs=Math.Max(1,(to-from)/TimeSpan.TicksPerSecond+1);
			foreach(long step in Steps)
				if(secs/step+1<=maxBars) return step*TimeSpan.TicksPerSecond;
			// A range too long even for 30-day bars still uses that step, yielding more than
			// maxBars bars.
			return Steps[Steps.Length-1]*TimeSpan.TicksPerSecond;
		}

		static readonly Regex Err=new Regex(@"LOG_(ERR|CRIT|ALERT|EMERG)|%[\w-]+-[0-3]-|\b(error|critical|crit|failed|failure|fatal)\b|\[(ERROR|CRIT)",
			RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
		static readonly Regex Warn=new Regex(@"LOG_WARN|%[\w-]+-4-|\bwarn(ing)?\b|level=warning",
			RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
		// In seconds: 1 s up to 30 days.
		static readonly long[] Steps={1,5,10,30,60,300,600,1800,3600,10800,21600,43200,86400,604800,2592000};
	}
}
