/*
 * Lets text be scanned and sliced without copying through SubString, a view made of an original
 * string, a start offset and a length, with every index relative to that start. Tokenize walks a
 * view and lazily yields one view for each begin/end token pair, and ReadYear reads four digits at
 * a position. The static helpers rework sequences of views: GetComplement yields the gaps between
 * pieces, Shuffle interleaves two sequences and Shrink merges pieces that touch. ToString builds a
 * new string only when the view is narrower than its original.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public static class SubStringExtentions
	{
		/// <param name="inputString">
		/// Sequence of VCALENDAR and VTIMEZONE components. Should not contains other components or leading components.
		/// Some implementation allow up to 3 VTIMEZONE components per VCALENDAR. Here we're unlimited
		/// </param>
		public static IEnumerable<SubString> Tokenize(this SubString inputString, string[] tokenSamples, bool throwIfIsEmpty = true)
		{
			int numItems = 0;
			int endPos = 0;
			var beginToken = tokenSamples[0];
			var endToken = tokenSamples[1];
			// Each round searches for the begin token from where the previous component ended, and
			// the matching end token must follow that begin token.
			for (; ; )
			{
				var startPos = inputString.IndexOf(beginToken, endPos, StringComparison.Ordinal);
				if (startPos < 0)
				{
					// Because the method is an iterator, this exception and the one below are
					// raised while the result is enumerated, not when Tokenize is called.
					if (numItems == 0 && throwIfIsEmpty)
						throw new Exception("Empty collection");
					yield break; // no more begins
				}

				endPos = inputString.IndexOf(endToken, startPos + beginToken.Length, StringComparison.Ordinal);
				if (endPos < 0)
					throw new Exception("Unexpected end of component");
				// Trailing CR and LF are taken into the yielded piece. For
				// 'BEGIN:VCALENDAR…END:VCALENDAR\r\nBEGIN:…' the first piece ends after the \r\n,
				// and the next search starts at the second BEGIN.
				endPos = inputString.IncrementIndexWhile(
						c => c == '\r' || c == '\n',
						endPos + endToken.Length);

				yield return inputString.Substring(startPos, endPos - startPos);

				++numItems;
			}
		}

		/// <summary>
		/// No args checking
		/// </summary>
		public static int ReadYear(this SubString s, int pos)
		{
			// Builds the value digit by digit, so '2019' gives 2000+0+10+9 = 2019. A non-digit
			// anywhere among the four characters gives -1, and the caller must make sure four
			// characters exist from pos.
			int result = 0;
			char c = s[pos++];
			if (c >= '0' && c <= '9')
				result += (c - '0') * 1000;
			else
				return -1;

			c = s[pos++];
			if (c >= '0' && c <= '9')
				result += (c - '0') * 100;
			else
				return -1;

			c = s[pos++];
			if (c >= '0' && c <= '9')
				result += (c - '0') * 10;
			else
				return -1;

			c = s[pos];
			if (c >= '0' && c <= '9')
				result += c - '0';
			else
				return -1;
			
			return result;
		}

		public static IEnumerable<SubString> ToSubStrings(this IEnumerable<string> source)
		{
			return source.Select(item => new SubString(item));
		}
	}

	public class SubString
	{
		public int Length { get; private set; }

		private readonly string originalString;
		private readonly int startPosition;

		public SubString(string originalString) : this(originalString, 0, originalString.Length)
		{
		}

		private SubString(string originalString, int startPosition, int length)
		{
			this.originalString = originalString;
			this.startPosition = startPosition;
			Length = length;
		}

		public int IndexOf(string value, int startIndex, StringComparison comparisonType)
		{
			// Searches only inside the window, then converts the absolute hit back to a
			// view-relative index. A result of -1 is passed through unchanged.
			int result = originalString.IndexOf(value, startPosition + startIndex, Length - startIndex, comparisonType);
			if (result >= 0)
				result -= startPosition;
			return result;
		}

		public int IndexOf(char value, int startIndex)
		{
			int result = originalString.IndexOf(value, startPosition + startIndex, Length - startIndex);
			if (result >= 0)
				result -= startPosition;
			return result;
		}

		public char this[int pos]
		{
			get { return originalString[startPosition + pos]; }
		}

		/// <returns>new index</returns>
		public int IncrementIndexWhile(Func<char, bool> predicate, int startIndex)
		{
			while (startIndex < Length)
			{
				if (!predicate(this[startIndex]))
					break;
				++startIndex;
			}

			return startIndex;
		}

		public override string ToString()
		{
			// When the view covers the whole original, the same string instance is returned
			// without copying.
			if (startPosition != 0 || Length != originalString.Length)
				return originalString.Substring(startPosition, Length);
			return originalString;
		}

		private SubString Substring(int startIndex = 0)
		{
			return new SubString(originalString, startPosition + startIndex, Length - startIndex);
		}

		public SubString Substring(int startIndex, int count)
		{
			return new SubString(originalString, startPosition + startIndex, count);
		}

		public bool EqualsTo(string other)
		{
			// Compares ordinally up to the shorter length and then requires the lengths to be
			// equal, so a prefix of other does not count as equal.
			int samelen = Math.Min(Length, other.Length);
			return string.CompareOrdinal(originalString, startPosition, other, 0, samelen) == 0 &&
				Length == other.Length;
		}

		public static IEnumerable<SubString> GetComplement(SubString mainString, IEnumerable<SubString> subStrings)
		{
			// Yields the text before the first piece, between consecutive pieces and after the
			// last one, with offsets taken from each piece's startPosition. An empty piece
			// sequence yields nothing. For 'aXXbYYc' with pieces at 1 and 4, each of length 2, it
			// yields 'a', 'b' and 'c'.
			int beginIndex = 0;
			foreach (var subStr in subStrings)
			{
				int length = subStr.startPosition - beginIndex;
				yield return mainString.Substring(beginIndex, length);
				beginIndex = subStr.startPosition + subStr.Length;
			}
			if (beginIndex == 0)
				yield break;
			yield return mainString.Substring(beginIndex);
		}

		public static IEnumerable<SubString> Shuffle(IEnumerable<SubString> seq1, IEnumerable<SubString> seq2)
		{
			// Takes one item from each sequence in turn while the first lasts, then appends
			// whatever is left of the second: [a1,a2,a3] and [b1] give a1,b1,a2,a3.
			var e1 = seq1.GetEnumerator();
			var e2 = seq2.GetEnumerator();
			while (e1.MoveNext())
			{
				yield return e1.Current;
				if (e2.MoveNext())
					yield return e2.Current;
			}
			while (e2.MoveNext())
				yield return e2.Current;
		}

		public static IEnumerable<SubString> Shrink(IEnumerable<SubString> seq1)
		{
			var e1 = seq1.GetEnumerator();
			if (!e1.MoveNext())
				yield break;
			var currentResult = e1.Current;
			bool isResultMutable = false;
			while (e1.MoveNext())
			{
				var subStr = e1.Current;
				// Pieces merge only when they share the same string instance and one ends exactly
				// where the next starts. For example, views at 0 with length 3 and at 3 with
				// length 2 become one view at 0 with length 5.
				if (ReferenceEquals(currentResult.originalString, subStr.originalString) &&
					currentResult.startPosition + currentResult.Length == subStr.startPosition)
				{
					if (!isResultMutable)
					{
						// A copy is made before Length grows, so the caller's input views are
						// never changed.
						currentResult = currentResult.Substring(0);
						isResultMutable = true;
					}
					currentResult.Length += subStr.Length;
				}
				else
				{
					yield return currentResult;
					currentResult = subStr;
					isResultMutable = false;
				}
			}
			yield return currentResult;
		}
	}
}
