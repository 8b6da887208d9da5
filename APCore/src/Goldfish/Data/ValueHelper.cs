/*
 * Provides extension helpers that test whether the boxed payload of an AcousticValue is numeric
 * and convert that payload to float.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanleLia.Extra;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;

namespace LanleLia.Goldfish.Data
{
    public static class ValueHelper
	{
		/// <summary>
		/// Membership is by exact type: long, ulong and char are absent, so boxed values of those
		/// types count as not numeric.
		/// </summary>
		private static readonly HashSet<Type> NumericTypes;

		static ValueHelper()
		{
			NumericTypes = new HashSet<Type>
			{
				typeof (byte),
				typeof (sbyte),
				typeof (short),
				typeof (ushort),
				typeof (int),
				typeof (uint),
				typeof (float),
				typeof (double),
				typeof (decimal),
				typeof (float)
			};
		}

		public static bool IsValueNumeric(Type type)
		{
			return NumericTypes.Contains(type);
		}

		/// <summary>
		/// Throws for a null value, and a null Value inside a non-null one also throws, from
		/// GetType.
		/// </summary>
		public static bool IsValueNumeric(this AcousticValue value)
		{
			if (value == null)
				throw new NullReferenceException();

			return IsValueNumeric(value.Value.GetType());
		}

		/// <summary>
		/// Never throws for a null value: null, unparseable text and boxed types not handled below
		/// all give NaN.
		/// </summary>
		public static float ToSingle(this AcousticValue value)
		{
			if (value == null)
				return float.NaN;

			if (value.Value is float)
				return (float)value.Value;

			if (value.Value is double)
				return Convert.ToSingle((double)value.Value);

			if (value.Value is decimal)
				return Convert.ToSingle((decimal)value.Value);

			// The numeric types left at this point are the integral ones, which are converted with
			// the invariant culture.
			if (value.Value != null && IsValueNumeric(value.Value.GetType()))
				return Convert.ToSingle(value.Value, CultureInfo.InvariantCulture);

			float result;
			// Strings are parsed with NumberStyles.Float under Converter.INTERNAL_CULTURE, so the
			// decimal separator is the one that culture defines.
			if (value.Value is string && float.TryParse((string)value.Value, NumberStyles.Float, Converter.INTERNAL_CULTURE, out result))
				return result;

			return float.NaN;
		}
	}
}
