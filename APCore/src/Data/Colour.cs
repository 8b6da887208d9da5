/*
 * Colour stores a colour as four public ARGB bytes and converts it to and from a packed 32-bit
 * integer, and implicitly to and from both System.Drawing.Color and the WPF
 * System.Windows.Media.Color. Equality, hashing and the == operator all compare the same four
 * channels.
 */
using System;
using System.Drawing;

namespace LanleLia.Data
{
	public struct Colour : IEquatable<Colour>
	{
		public byte a;
		public byte r;
		public byte g;
		public byte b;

		private Colour(byte a, byte r, byte g, byte b)
		{
			this.a = a;
			this.r = r;
			this.g = g;
			this.b = b;
		}

		public static Colour FromInt(int argb)
		{
			// Each channel is shifted down to the low byte and masked, so an argb of 0x80FF4000
			// gives a=0x80, r=0xFF, g=0x40, b=0x00.
			byte a = ((byte)((argb >> 24) & 0xff));
			byte r = ((byte)((argb >> 16) & 0xff));
			byte g = ((byte)((argb >> 8) & 0xff));
			byte b = ((byte)((argb) & 0xff));

			return new Colour(a, r, g, b);
		}

		public int ToInt()
		{
			int argb = 0;

			// The byte is promoted to int before shifting, so an alpha of 128 or more sets the
			// sign bit and gives a negative result that FromInt still unpacks correctly.
			argb += (a << 24);
			argb += (r << 16);
			argb += (g << 8);
			argb += (b);

			return argb;
		}

		public static implicit operator Color(Colour c)
		{
			return Color.FromArgb(c.a, c.r, c.g, c.b);
		}

		public static implicit operator Colour(Color c)
		{
			return new Colour(c.A, c.R, c.G, c.B);
		}

		public static implicit operator System.Windows.Media.Color(Colour c)
		{
			return System.Windows.Media.Color.FromArgb(c.a, c.r, c.g, c.b);
		}

		public static implicit operator Colour(System.Windows.Media.Color c)
		{
			return new Colour(c.A, c.R, c.G, c.B);
		}

		public override int GetHashCode()
		{
			unchecked // Overflow is fine, just wrap
			{
				int hash = 17;
				hash = hash * 23 + a.GetHashCode();
				hash = hash * 23 + r.GetHashCode();
				hash = hash * 23 + g.GetHashCode();
				hash = hash * 23 + b.GetHashCode();
				return hash;
			}
		}

		public bool Equals(Colour other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is Colour))
			{
				return false;
			}

			return this.Equals((Colour)obj);
		}

		public static bool operator ==(Colour a, Colour b)
		{
			return (a.a == b.a && a.r == b.r && a.g == b.g && a.b == b.b);
		}

		public static bool operator !=(Colour a, Colour b)
		{
			return !(a == b);
		}
	}
}
