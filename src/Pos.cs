/*
 * A line and column position ordered by line, then column, with value equality and comparison
 * operators so positions can be sorted, compared and used as keys.
 */
using System;


namespace Ixvavex {
	struct Pos : IComparable<Pos>, IEquatable<Pos> {
		public int Line, Col;
		public Pos(int line, int col) { Line = line; Col = col; }
		public int CompareTo(Pos o) { return Line != o.Line ? Line.CompareTo(o.Line) : Col.CompareTo(o.Col); }
		public bool Equals(Pos o) { return Line == o.Line && Col == o.Col; }
		public override bool Equals(object o) { return o is Pos && Equals((Pos)o); }
		/// <summary>
		/// Line is multiplied by 397 before XOR with Col; equal positions always hash equally.
		/// </summary>
		public override int GetHashCode() { return Line * 397 ^ Col; }
		public static bool operator ==(Pos a, Pos b) { return a.Equals(b); }
		public static bool operator !=(Pos a, Pos b) { return !a.Equals(b); }
		public static bool operator <(Pos a, Pos b) { return a.CompareTo(b) < 0; }
		public static bool operator >(Pos a, Pos b) { return a.CompareTo(b) > 0; }
		public override string ToString() { return Line + ":" + Col; }
	}
}
