namespace MiteVex
{
	/// <summary>
	/// A station (box) number as the user sees it: the first box ID plus the box index. Two IDs
	/// are equal when their numbers are; their difference is an index offset.
	/// </summary>
	public class BoxID
	{
		/// <summary>The box number.</summary>
		public int Value { get; set; }

		public BoxID() { }

		public BoxID(int value)
		{
			Value = value;
		}

		/// <summary>The ID offset boxes after this one.</summary>
		public BoxID AddOffset(int offset)
		{
			return new BoxID(Value + offset);
		}

		public static int operator -(BoxID a, BoxID b)
		{
			return a.Value - b.Value;
		}

		public static bool operator ==(BoxID a, BoxID b)
		{
			if (ReferenceEquals(a, b))
				return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
				return false;
			return a.Value == b.Value;
		}

		public static bool operator !=(BoxID a, BoxID b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is BoxID other && other.Value == Value;
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}
}
