using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Extra;

namespace LanleLia.Extra
{
    public static class Converter
    {
        /// <summary>
        /// Fixed culture so device strings parse the same whatever the machine's locale.
        /// </summary>
        public static readonly CultureInfo INTERNAL_CULTURE = new CultureInfo("en-GB");
        /// <summary>
        /// Code page 1252 maps each byte to one char and back, which the packed Leq strings rely on
        /// for one byte per character.
        /// </summary>
        public static readonly Encoding ENCODING = Encoding.GetEncoding(1252);
        public const int OVERLOAD_INDICATOR_VALUE = 1000;
        public const int OVERLOAD_INDICATOR_VALUE_SMALL = 256;

        // Convert Methods
        /// <summary>
        /// Convert hex string to int
        /// </summary>
        /// <param name="hex">hexadecimal string</param>
        /// <returns>int number</returns>
        public static int HexToNumber(string hex)
        {
            if (hex == null) throw new ArgumentNullException("hex");

            try
            {
                // A leading "0x" is rejected by HexNumber; "FFFFFFFF" parses to -1 because the
                // bits fill the whole int.
                return Int32.Parse(hex, NumberStyles.HexNumber, INTERNAL_CULTURE);
            }
            catch (FormatException ex)
            {
                throw new ConversionException("Number string Invalid " + hex, ex);
            }
            catch (OverflowException ex)
            {
                throw new ConversionException("Number string Invalid " + hex, ex);
            }
            catch (ArgumentException ex)
            {
                throw new ConversionException("Number string Invalid " + hex, ex);
            }
        }

        /// <summary>
        /// Convert string to int
        /// </summary>
        /// <param name="number">ascii number</param>
        /// <returns>int</returns>
        public static int StringToInt(string number)
        {
            if (number == null) throw new ArgumentNullException("number");

            try
            {
                return Int32.Parse(number, INTERNAL_CULTURE);
            }
            catch (FormatException ex)
            {
                throw new ConversionException("Number string Invalid " + number, ex);
            }
            catch (OverflowException ex)
            {
                throw new ConversionException("Number string Invalid " + number, ex);
            }
        }

        /// <summary>
        /// Convert string to Float
        /// </summary>
        /// <param name="number">ascii number</param>
        /// <returns>int</returns>
        public static float StringToFloat(string number)
        {
            if (number == null) throw new ArgumentNullException("number");

            try
            {
                return float.Parse(number, INTERNAL_CULTURE);

            }
            catch (FormatException ex)
            {
                throw new ConversionException("Number string Invalid " + number, ex);
            }
            catch (OverflowException ex)
            {
                throw new ConversionException("Number string Invalid " + number, ex);
            }
        }

        /// <summary>
        /// Convert Bytes to hex string
        /// </summary>
        /// <param name="data">Byte array</param>
        /// <returns>hexadecimal string</returns>
        public static string BytesToHex(IList<byte> data)
        {
            if (data == null) throw new ArgumentNullException("data");

            StringBuilder _tmp = new StringBuilder(data.Count * 2);
            foreach (byte b in data)
            {
                _tmp.Append(b.ToString("X2"));
            }
            return _tmp.ToString();
        }

        /// <summary>
        /// Convert hex string to Bytes
        /// </summary>
        /// <param name="hex">hexadecimal string</param>
        /// <returns>Byte array</returns>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null) throw new ArgumentNullException("hex");
            try
            {
                // An odd-length string makes the last pair read past the end, and the
                // IndexOutOfRangeException is rethrown as ConversionException.
                byte[] _tmp = new byte[hex.Length / 2];
                char[] pHex = hex.ToCharArray();

                for (int i = 0; i < pHex.Length; i += 2)
                {
                    // A bad hex pair surfaces from HexToNumber as ConversionException, not as one
                    // of the exceptions caught here.
                    int byteToConvert = HexToNumber(pHex[i].ToString() + pHex[i + 1].ToString());

                    _tmp[i / 2] = (byte)byteToConvert;
                }
                return _tmp;
            }
            catch (IndexOutOfRangeException ex)
            {
                throw new ConversionException("Hex string Invalid", ex);
            }
            catch (OverflowException ex)
            {
                throw new ConversionException("Hex string Invalid", ex);
            }
        }

        /// <summary>
        /// Convert ascii text to hex
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>hex</returns>
        public static string TextToHex(string text)
        {
            if (text == null) throw new ArgumentNullException("text");

            return BytesToHex(StringToBytes(text));
        }

        /// <summary>
        /// Convert hex to ascii text
        /// </summary>
        /// <param name="hex">hex</param>
        /// <returns>Text</returns>
        public static string HexToText(string hex)
        {
            if (hex == null) throw new ArgumentNullException("hex");

            return BytesToString(HexToBytes(hex));
        }

        /// <summary>
        /// Convert string to bytes using the system standard.
        /// </summary>
        /// <param name="data">String</param>
        /// <returns>Byte array</returns>
        public static byte[] StringToBytes(string data)
        {
            if (data == null) throw new ArgumentNullException("data");

            try
            {
                return ENCODING.GetBytes(data);
            }
            catch (ArgumentException ex)
            {
                throw new ConversionException("Unable to convert data", ex);
            }
        }

        /// <summary>
        /// Convert bytes to string using the system standard.
        /// </summary>
        /// <param name="data">byte[]</param>
        /// <returns>String</returns>
        public static string BytesToString(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");

            try
            {
                return ENCODING.GetString(data);
            }
            catch (ArgumentException ex)
            {
                throw new ConversionException("Unable to convert data", ex);
            }
        }

        /// <summary>
        /// Convert a time stamp to a DateTime
        /// </summary>
        /// <param name="timestamp">Timestamp</param>
        /// <returns>DateTime</returns>
        public static DateTime TimestampToDateTime(string timestamp)
        {
            if (timestamp == null) throw new ArgumentNullException("timestamp");

            try
            {
                // Day-month-year order, for example "310115134500" is 31 Jan 2015 13:45:00;
                // two-digit years use the culture's calendar window.
                return DateTime.ParseExact(timestamp, "ddMMyyHHmmss", INTERNAL_CULTURE);
            }
            catch (FormatException ex)
            {
                throw new ConversionException("Timestamp string Invalid", ex);
            }
        }

        public static DateTime Timestamp2ToDateTime(string timestamp)
        {
            if (timestamp == null) throw new ArgumentNullException("timestamp");

            try
            {
                // Same fields in reverse order, seconds first: "004513310115" gives the same
                // moment as the example above.
                return DateTime.ParseExact(timestamp, "ssmmHHddMMyy", INTERNAL_CULTURE);
            }
            catch (FormatException ex)
            {
                throw new ConversionException("Timestamp string Invalid", ex);
            }
        }

        /// <summary>
        /// Convert a DateTime to a timestamp.
        /// </summary>
        /// <param name="date">DateTime</param>
        /// <returns>Timestamp</returns>
        public static string DateTimeToTimestamp(DateTime date)
        {
            try
            {
                return date.ToString("ddMMyyHHmmss", INTERNAL_CULTURE);
            }
            catch (FormatException ex)
            {
                throw new ConversionException("Date Invalid", ex);
            }
        }

        /// <summary>
        /// Convert a Date to a DateTime
        /// </summary>
        /// <param name="date">Date</param>
        /// <returns>DateTime</returns>
        public static DateTime DateToDateTime(string date)
        {
            if (date == null) throw new ArgumentNullException("date");

            try
            {
                return DateTime.ParseExact(date, "ddMMyy", INTERNAL_CULTURE);
            }
            catch (FormatException ex)
            {
                throw new ConversionException("Date string Invalid", ex);
            }
        }

        /// <summary>
        /// Converts the timestamp to a string taking into account the local culture.
        /// </summary>
        /// This function formats the timestamp based on the current culture info's ShortTimePattern and the TimeSeperator.
        /// <param name="timeSpan">The time span.</param>
        /// <param name="timeHistoryRate">The time history rate.</param>
        /// <param name="isTimeOfDay">Whether the value is to be formatted as a time of day</param>
        /// <returns>The formatted TimeSpan</returns>
        public static string TimeSpanToString(TimeSpan timeSpan, double timeHistoryRate, bool isTimeOfDay = true)
        {
            string timeSteamp;
            if (isTimeOfDay)
                timeSteamp = CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
            else
                timeSteamp = "hh'" + CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator + "'mm'" + CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator + "'ss";

            // The rate is compared exactly; other rates keep whole seconds. At 16 four fraction
            // digits are shown, at 8 three, at 4 or 100 two, at 2 one.
            if (timeHistoryRate == 16.0)
                timeSteamp = timeSteamp.Replace("ss", "ss'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'ffff");
            else if (timeHistoryRate == 8.0)
                timeSteamp = timeSteamp.Replace("ss", "ss'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'fff");
            else if (timeHistoryRate == 4.0 || timeHistoryRate == 100.0)
                timeSteamp = timeSteamp.Replace("ss", "ss'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'ff");
            else if (timeHistoryRate == 2.0)
                timeSteamp = timeSteamp.Replace("ss", "ss'" + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "'f");

            string timestring;
            if (isTimeOfDay)
            {
                // Adding the span to DateTime's zero value lets a time-of-day pattern format it;
                // 24 hours or more rolls into the next day and only the clock part shows.
                DateTime midnight = new DateTime();
                midnight = midnight.Add(timeSpan);
                timestring = midnight.ToString(timeSteamp);
            }
            else
            {
                timestring = timeSpan.ToString(timeSteamp);
            }
            return timestring;
        }

        /// <summary>
        /// More accurate than TimeSpan.FromSeconds
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns> TimeSpan </returns>
        public static TimeSpan FromSecondsAccurately(double seconds)
        {
            // Works in ticks, 10,000,000 per second, and truncates toward zero, so 1.23456789 s
            // becomes 12345678 ticks.
            return TimeSpan.FromTicks((Int64)(seconds * 10000000));
        }

        public static DateTime AddSecondsAccurately(this DateTime time, double seconds)
        {
            return time.AddTicks((Int64)(seconds * 10000000));
        }

        /// <summary>
        /// Convert Leq String to Float Array
        /// </summary>
        /// Each Leq is represented as 2 bytes.
        /// <param name="data">Leq string</param>
        /// <param name="overload">array of overload flags</param>
        /// <param name="pause">array of pause flags</param>
        /// <return>Array of floats</return>
        public static List<float> LeqStringToFloatArray(String data, out List<bool> overload, out List<bool> pause)
        {
            // Each level takes two characters, so an odd length is rejected before any bytes are
            // read.
            if (data == null || data.Length % 2 != 0)
                throw new ArgumentException("Leq String Null or Wrong Size");

            byte[] bytes = StringToBytes(data);
            List<float> result = new List<float>();
            overload = new List<bool>();
            pause = new List<bool>();

            for (int i = 0; i < bytes.Length; i += 2)
            {
                byte msb = bytes[i];
                byte lsb = bytes[i + 1];

                // Bit 5 (32) flags overload and bit 6 (64) flags pause; both are cleared before
                // decoding so they never count as level bits.
                if ((msb & 32) == 32)
                {
                    overload.Add(true);
                    msb = (byte)(msb & 0xdf); //clear the overload bit b5
                }
                else
                {
                    overload.Add(false);
                }

                if ((msb & 64) == 64)
                {
                    pause.Add(true);
                    msb = (byte)(msb & 0xbf); //clear the pause bit b6
                }
                else
                {
                    pause.Add(false);
                }

                try
                {
                    result.Add(LeqToNumber(msb, lsb));  // convert Leq to Number
                }
                catch (ConversionException)
                {
                    // A sample that decodes out of range becomes 0, so the three lists always stay
                    // the same length, one entry per pair.
                    result.Add(0);   // Add 0 if failure
                }
            }
            return result;
        }

        /// <summary>
        /// Converts Leq String to double
        /// </summary>
        /// <param name="leq">String representation of leq value</param>
        /// <return>Leq number</return>
        public static float LeqToNumber(String leq)
        {
            if (leq == null || leq.Length < 2)
                throw new ArgumentException("Leq String Null or Wrong Size");

            byte[] leqBytes = StringToBytes(leq);
            // Only the first two characters are used; anything after them is ignored.
            return LeqToNumber(leqBytes[0], leqBytes[1]);
        }

        /// <summary>
        /// Converts Leq bytes to a float value
        /// </summary>
        /// Convert from Leq to SPL level
        /// [b10:00] levelSPL = (0xb5:04*10 - 0)/10 + 30;
        /// <param name="b1">byte1</param>
        /// <param name="b2">byte2</param>
        /// <return>Leq float</return>
        public static float LeqToNumber(byte b1, byte b2)
        {
            float splResult = 0;
            int overloadValue = 0;

            try
            {
                byte mask = (0x3F);
                // Only the low six bits of each byte carry data, giving a 12-bit raw value.
                b1 = (byte)(mask & b1); //mask upper 2 bits
                b2 = (byte)(mask & b2); //mask upper 2 bits

                // Store overload setting
                if ((b1 & 0x20) == 0x20)
                {
                    // Overload here shows as +1000 on the returned level; LeqStringToFloatArray
                    // clears bit 5 first, so it never reaches this path.
                    b1 &= 0x1f; //31
                    overloadValue = OVERLOAD_INDICATOR_VALUE;
                }

                // calculate splResult
                splResult = (((b1 << 6) + b2) / 10f) - 10;

                if (splResult > 190 || splResult < -10) //Valid range is -10 to 190
                {
                    // 194.6 and 194.7 lie outside the -10..190 range but are passed through as
                    // they are, without rounding or the overload offset.
                    if (splResult == 194.7f) // value is actually 194.6 + 0.1
                        return splResult;
                    if (splResult == 194.6f) // value is actually 194.7 - 0.1
                        return splResult;
                    throw new ConversionException("Out Of Range " + splResult);
                }
            }
            catch (InvalidCastException ex)
            {
                throw new ConversionException("Unable to Extract Leq value", ex);
            }
            catch (ArithmeticException ex)
            {
                throw new ConversionException("Unable to Extract Leq value", ex);
            }
            // Rounding to two places removes float noise from the division by 10.
            return (float)Math.Round(splResult + overloadValue, 2);
        }

        /// <summary>
        /// Recalculates an Leq array. Takes an Leq bit history and converts it into a Leq of a different rate (e.g. a one second logger converted to a 5 second Leq) It 'averages' the Leq values.
        /// </summary>
        /// <param name="data">The original Leq data to covert</param>
        /// <param name="samplesPerLeq">The number of samples to Leq together. e.g. .5=4 1=8 etc</param>
        /// <param name="start">The offset to start at.</param>
        /// <param name="length">The total number of samples in the total Leq data.</param>
        /// <param name="allowShorter">If the number of samples do not evenly divide into the data should it Leq all the remaining data? or ignore it?</param>
        /// <returns></returns>
        public static IList<float> RecalculateLeq(IList<float> data, int samplesPerLeq, int start, int length, bool allowShorter)
        {
            return RecalculateLeq(data, samplesPerLeq, start, length, allowShorter, null, 0, 0);
        }

        /// <summary>
        /// Recalculates an Leq array. Takes an Leq bit history and converts it into a Leq of a different rate (e.g. a one second logger converted to a 5 second Leq) It 'averages' the Leq values.
        /// </summary>
        /// <param name="data">The original Leq data to covert</param>
        /// <param name="samplesPerLeq">The number of samples to Leq together. e.g. .5=4 1=8 etc</param>
        /// <param name="start">The offset to start at.</param>
        /// <param name="length">The total number of samples in the total Leq data.</param>
        /// <param name="allowShorter">If the number of samples do not evenly divide into the data should it Leq all the remaining data? or ignore it?</param>
        /// <param name="integrator">The integrator to use for mathing</param>
        /// <returns></returns>
        public static IList<float> RecalculateLeq(IList<float> data, int samplesPerLeq, int start, int length, bool allowShorter, Integrator integrator)
        {
            return RecalculateLeq(data, samplesPerLeq, start, length, allowShorter, integrator, 0, 0);
        }

        /// <summary>
        /// Recalculates an Leq array. Takes an Leq bit history and converts it into a Leq of a different rate (e.g. a one second logger converted to a 5 second Leq) It 'averages' the Leq values.
        /// </summary>
        /// <param name="data">The original Leq data to covert</param>
        /// <param name="samplesPerLeq">The number of samples to Leq together. e.g. .5=4 1=8 etc</param>
        /// <param name="start">The offset to start at.</param>
        /// <param name="length">The total number of samples in the total Leq data.</param>
        /// <param name="allowShorter">If the number of samples do not evenly divide into the data should it Leq all the remaining data? or ignore it?</param>
        /// <param name="integrator">The integrator to use for mathing</param>
        /// <param name="InputEmptyValue">The value to interpret as empty in the input data.</param>
        /// <param name="OutputEmptyValue">The value for outputting empty values to the output data.</param>
        /// <returns></returns>
        public static IList<float> RecalculateLeq(IList<float> data, int samplesPerLeq, int start, int length, bool allowShorter, Integrator integrator, float InputEmptyValue, float OutputEmptyValue)
        {
            // The defaults 10 and 10 are the 3 dB energy average; a Q4 or Q5 exchange rate or any
            // time weighting switches to 2^(L/q). For q=4, 80 and 84 average to
            // 4*log2((2^20+2^21)/2), about 82.3.
            int x = 10;
            int y = 10;
            if (integrator != null)
            {
                int exchangeRate = 3;
                switch (integrator.exchangeRate)
                {
                    case ExchangeRate.Q4:
                        exchangeRate = 4;
                        break;
                    case ExchangeRate.Q5:
                        exchangeRate = 5;
                        break;
                }
                if (integrator.exchangeRate != ExchangeRate.Q3 || integrator.timeWeighting != TimeWeighting.None)
                {
                    x = 2;
                    y = exchangeRate;
                }
            }


            // A zero length gives a single NaN rather than an empty list.
            if (length == 0)
                return new List<float>() { float.NaN };

            // The starting capacity divides by samplesPerLeq, so zero throws
            // DivideByZeroException.
            List<float> result = new List<float>(length / samplesPerLeq + 1);

            //Operate in the Energy domain (X^data/y)
            for (int i = start; i < length + start && i < data.Count; )
            {
                double sum = 0;
                int actualSamplesPerLeq = 0;
                for (int j = 0; j < samplesPerLeq; j++)
                {
                    if (i >= length + start || i >= data.Count)
                        break;
                    // NaN and the chosen empty value are skipped and do not count toward the
                    // sample count.
                    if (!float.IsNaN(data[i]) && data[i] != InputEmptyValue)
                    {
                        sum += Math.Pow(x, data[i] / y);
                        actualSamplesPerLeq++;
                    }
                    i++;
                }
                if (actualSamplesPerLeq > 0 && sum > 0)
                {
                    // A short final block is averaged over the samples it has only when
                    // allowShorter is set. Otherwise it is divided by the full block size, which
                    // lowers it: one 60 dB sample in a block of 4 gives about 54 dB.
                    if (allowShorter && actualSamplesPerLeq < samplesPerLeq)
                        result.Add((float)(y * Math.Log((sum / actualSamplesPerLeq), x)));
                    else
                        result.Add((float)(y * Math.Log((sum / samplesPerLeq), x)));
                }
                else
                    result.Add(OutputEmptyValue);
            }
            return result;
        }

        /// <summary>
        /// Combines Leqs (utilising a weighted math approach)... smaller Leqs occuring over wider periods of time will have a disproportionately larger effect on the outcome than larger Leqs over smaller durations
        /// </summary>
        /// <param name="data">Item1 = Leq, Item2 = samples in Leq</param>
        /// <returns></returns>
        public static float CombineLeq(IList<Tuple<float, float>> data)
        {
            return CombineLeq(data, null, 0, 0);
        }

        /// <summary>
        /// Combines Leqs (utilising a weighted math approach)... smaller Leqs occuring over wider periods of time will have a disproportionately larger effect on the outcome than larger Leqs over smaller durations
        /// </summary>
        /// <param name="data">Item1 = Leq, Item2 = samples in Leq</param>
        /// <param name="integrator">The integrator to use for Leq'ing</param>
        /// <returns></returns>
        public static float CombineLeq(IList<Tuple<float, float>> data, Integrator integrator)
        {
            return CombineLeq(data, integrator, 0, 0);
        }

        /// <summary>
        /// Combines Leqs (utilising a weighted math approach)... smaller Leqs occuring over wider periods of time will have a disproportionately larger effect on the outcome than larger Leqs over smaller durations
        /// </summary>
        /// <param name="data">Item1 = Leq, Item2 = samples in Leq</param>
        /// <param name="integrator">The integrator to use for Leq'ing</param>
        /// <param name="InputEmptyValue">The value to interpret as empty in the input data.</param>
        /// <param name="OutputEmptyValue">The value for outputting empty values to the output data.</param>
        /// <returns></returns>
        public static float CombineLeq(IList<Tuple<float, float>> data, Integrator integrator, float InputEmptyValue, float OutputEmptyValue)
        {
            //Default to Lex3
            int x = 10;
            int y = 10;
            if (integrator != null)
            {
                int exchangeRate = 3;
                switch (integrator.exchangeRate)
                {
                    case ExchangeRate.Q4:
                        exchangeRate = 4;
                        break;
                    case ExchangeRate.Q5:
                        exchangeRate = 5;
                        break;
                }
                if (integrator.exchangeRate != ExchangeRate.Q3 || integrator.timeWeighting != TimeWeighting.None)
                {
                    x = 2;
                    y = exchangeRate;
                }
            }

            double sum = 0;
            double actualSamplesPerLeq = 0;
            foreach (var item in data)
            {
                if (!float.IsNaN(item.Item1) && item.Item1 != InputEmptyValue)
                {
                    // Item2 weights each level's energy. For example, 60 dB over 3 samples and 70
                    // dB over 1 sample give 10*log10((3e6+1e7)/4), about 65.1 dB.
                    sum += Math.Pow(x, item.Item1 / y) * item.Item2;
                    actualSamplesPerLeq += item.Item2;
                }
            }
            // If every entry is empty or NaN, or the total weight is zero, OutputEmptyValue is
            // returned rather than a computed level.
            if (actualSamplesPerLeq > 0 && sum > 0)
                return (float)(y * Math.Log((sum / actualSamplesPerLeq), x));
            else
                return OutputEmptyValue;
        }

        /// <summary>
        /// Takes a Leq recording in the make-up of data pairs: the left item of the pairs is the average (Leq) of the right item samples
        /// </summary>
        /// <param name="data">the data to recalculate</param>
        /// <param name="samplesPerLeq">e.g. 60 = 1min</param>
        /// <param name="start">offset to begin the recalc from (samples)</param>
        /// <param name="length">total number of samples available to recalc</param>
        /// <returns></returns>
        public static IList<float> LeqSum(IList<float> data, int samplesPerLeq, int start, int length)
        {
            return LeqSum(data, samplesPerLeq, start, length, 0, 0);
        }

        /// <summary>
        /// Takes a Leq recording in the make-up of data pairs: the left item of the pairs is the average (Leq) of the right item samples
        /// </summary>
        /// <param name="data">the data to recalculate</param>
        /// <param name="samplesPerLeq">e.g. 60 = 1min</param>
        /// <param name="start">offset to begin the recalc from (samples)</param>
        /// <param name="length">total number of samples available to recalc</param>
        /// <param name="InputEmptyValue">The value to interpret as empty in the input data.</param>
        /// <param name="OutputEmptyValue">The value for outputting empty values to the output data.</param>
        /// <returns></returns>
        public static IList<float> LeqSum(IList<float> data, int samplesPerLeq, int start, int length, float InputEmptyValue, float OutputEmptyValue)
        {
            // The starting capacity divides by samplesPerLeq, so zero throws
            // DivideByZeroException.
            List<float> result = new List<float>(length / samplesPerLeq + 1);

            //Operate in the Energy domain (X^data/y)
            for (int i = start; i < length + start && i < data.Count; )
            {
                double sum = 0;
                int actualSamplesPerLeq = 0;
                for (int j = 0; j < samplesPerLeq; j++)
                {
                    if (i >= length + start || i >= data.Count)
                        break;
                    // Unlike RecalculateLeq, NaN is not filtered here, so a NaN sample makes its
                    // whole block NaN.
                    if (data[i] != InputEmptyValue)
                    {
                        sum += Math.Pow(10, data[i] / 10f);
                        actualSamplesPerLeq++;
                    }
                    i++;
                }
                if (actualSamplesPerLeq > 0 && sum > 0)
                    result.Add((float)(Math.Log10(sum) * 10));
                else
                    result.Add(OutputEmptyValue);
            }
            return result;
        }

        /// <summary>
        /// Recalculates the given leq's to a Lden, with the relevant dB adjustments on Evening and Night
        /// </summary>
        /// <param name="levening">(dBA)</param>
        /// <param name="lnight">(dBA)</param>
        /// <param name="lday">(dBA)</param>
        /// <param name="dayLength">(hrs)</param>
        /// <param name="nightLength">(hrs)</param>
        /// <param name="eveningLength">(hrs)</param>
        /// <returns>Lden</returns>
        public static float Lden(float levening, float lnight, float lday, float dayLength, float nightLength, float eveningLength)
        {
            // Evening gets +5 dB and night +10 dB before energy-averaging by hours. For 12/4/8 h
            // at 60/55/50 dB the result is 10*log10((12e6+4e6+8e6)/24) = 60 dB. If all lengths are
            // zero, 0/0 gives NaN.
            return (float)Math.Log10((dayLength * Math.Pow(10, (lday / 10)) + eveningLength * Math.Pow(10, ((levening + 5) / 10)) + nightLength * Math.Pow(10, ((lnight + 10) / 10))) / (dayLength + eveningLength + nightLength)) * 10;
        }

        // Hash Functions
        public static string MD5(string input)
        {
            // Null or empty input returns null rather than the hash of no bytes.
            if (input == null || input.Length == 0)
                return null;

            byte[] textBytes = ENCODING.GetBytes(input);
            byte[] hash;

            using (var cryptHandler = System.Security.Cryptography.MD5.Create())
            {
                hash = cryptHandler.ComputeHash(textBytes);
            }

            StringBuilder result = new StringBuilder(32);

            // A byte counter is enough because these hashes are at most 32 bytes long.
            for (byte i = 0; i < hash.Length; i++)
            {
                // MD5 is written in upper-case hex, while SHA1 and SHA256 below use lower case, so
                // the outputs cannot be compared case-sensitively across them.
                result.Append(hash[i].ToString("X2"));
            }
            return result.ToString();
        }

        public static string SHA1(string input)
        {
            if (input == null || input.Length == 0)
                return null;

            byte[] textBytes = ENCODING.GetBytes(input);
            byte[] hash;

            using (var cryptHandler = System.Security.Cryptography.SHA1.Create())
            {
                hash = cryptHandler.ComputeHash(textBytes);
            }
            StringBuilder result = new StringBuilder(40);

            for (byte i = 0; i < hash.Length; i++)
            {
                result.Append(hash[i].ToString("x2"));
            }
            return result.ToString();
        }

        public static string SHA256(string input)
        {
            if (input == null || input.Length == 0)
                return null;

            byte[] textBytes = ENCODING.GetBytes(input);
            byte[] hash;

            using (var cryptHandler = System.Security.Cryptography.SHA256.Create())
            {
                hash = cryptHandler.ComputeHash(textBytes);
            }

            StringBuilder result = new StringBuilder(64);

            for (byte i = 0; i < hash.Length; i++)
            {
                result.Append(hash[i].ToString("x2"));
            }
            return result.ToString();
        }

        public static string FormatLatLon(decimal number)
        {
            // Keeps at least four decimals and drops trailing zeros past them: 1.5 becomes
            // "1.5000", and the dot is always the separator.
            return number.ToString("##0.0000################", CultureInfo.InvariantCulture);
        }

    }
}
