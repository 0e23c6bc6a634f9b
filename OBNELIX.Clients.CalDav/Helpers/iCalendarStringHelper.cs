/*
 * Converts between iCalendar escape sequences and brace-delimited placeholder tokens, and patches
 * some malformed lines in iCalendar text. iCalToVariables and TextToVariables replace escapes or
 * raw separators with placeholders, and VariablesToText turns the placeholders back into plain
 * characters. VariablesToICal rebuilds escaped output: it doubles stray backslashes and matches
 * placeholders even where line folding has split them. Each Fix method rewrites one specific line
 * pattern and returns the input unchanged when that pattern is absent.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OBNELIX.Clients.CalDav.Helpers
{
	public static class iCalendarStringHelper
	{
		public static string iCalComma = "\\,";
		public static string iCalSemicollon = "\\;";
		public static string iCalNewLine = "\\n";
		public static string iCalBackslashedN = "\\\\n";

		public static string VariableComma = "{JustComma}";
		public static string VariableSemicolon = "{JustSemicolon}";
		public static string VariableNewLine = "{JustNewLine}";
		public static string VariableBackslashN = "{JustBackslashedN}";

		public static string VariableUnescapableComma = "{UnescapableComma}";
		public static string VariableUnescapableSemicolon = "{UnescapableSemicolon}";

		public static string iCalToVariables(this string icsBody)
		{
			// The escaped-backslash-then-n sequence is replaced before the newline escape, so that
			// its last backslash and n are not read as a newline escape.
			return
				icsBody?
					.Replace(iCalBackslashedN, VariableBackslashN)
					.Replace(iCalNewLine, VariableNewLine)
					.Replace(iCalComma, VariableComma)
					.Replace(iCalSemicollon, VariableSemicolon);
		}

		public static string TextToVariables(this string syncItemText)
		{
			// Works on unescaped text: a literal backslash followed by n, a real line break, and
			// bare commas and semicolons.
			return
				syncItemText?
					.Replace("\\n", VariableBackslashN)
					.Replace("\n", VariableNewLine)
					.Replace(",", VariableComma)
					.Replace(";", VariableSemicolon);
		}

		public static string UnescapableTextToVariables(this string syncItemText)
		{
			// VariablesToICal turns these tokens back into bare ',' and ';' with no escaping.
			return
				syncItemText?
					.Replace(",", VariableUnescapableComma)
					.Replace(";", VariableUnescapableSemicolon);
		}

		public static string VariablesToText(this string variableText)
		{
			return
				variableText?
					.Replace(VariableBackslashN, "\\n")
					.Replace(VariableNewLine, "\n")
					.Replace(VariableComma, ",")
					.Replace(VariableSemicolon, ";");
		}

		public static string FixGeolocation(this string original)
		{
			if (string.IsNullOrEmpty(original))
				return original;

			if (!original.Contains("TLE=null:\n"))
				return original;

			// Joins the line that follows 'TLE=null:' onto it by removing the line break between
			// them.
			return original.Replace("TLE=null:\n", "TLE=null:");
		}

		public static string FixUri(this string original)
		{
			if (string.IsNullOrEmpty(original))
				return original;

			if (!original.Contains("URL;VALUE=URI:\r\n"))
				return original;

			// Drops a URL property whose value is empty, that is, one followed directly by CRLF.
			return original.Replace("URL;VALUE=URI:\r\n", "");
		}

		public static string FixDue(this string original)
		{
			if (!original.Contains("Yahoo"))
				return original;

			if (!original.Contains("VTODO"))
				return original;

			if (!original.Contains("DTEND;"))
				return original;

			// Every DTEND; in the text is renamed, not only the ones inside the to-do component.
			return original.Replace("DTEND;", "DUE;");
		}

		public static string FixStructuredLocation(this string original)
		{
			if (string.IsNullOrEmpty(original))
				return original;

			if (!original.Contains("X-APPLE-STRUCTURED-LOCATION"))
				return original;

			try
			{
				var start = false;
				var variable = false;
				var sb = new StringBuilder();
				var variableSb = new StringBuilder();

				// Maps both CRLF and LF to one marker and splits on it. The text is rebuilt with
				// Environment.NewLine, and blank lines are dropped.
				var lines = Regex.Split(original.Replace("\r\n", "{rn&r}").Replace("\n", "{rn&r}"), "{rn&r}");

				foreach (var line in lines)
				{
					if (string.IsNullOrWhiteSpace(line))
						continue;

					// After the structured-location line, each following line is made to start
					// with a space, which turns it into a folded continuation. This goes on until
					// the lower-cased text gathered so far contains 'geo:'.
					if (!variable && start)
					{
						variableSb.Append(line.ToLower().Trim());

						if (variableSb.ToString().Contains("geo:"))
							variable = true;

						if (!line.StartsWith(" "))
							sb.Append(" ");

						sb.Append(line);
						sb.Append(Environment.NewLine);
					}
					else
					{
						// Outside that span, a line with no leading space, colon or semicolon
						// cannot be a property line, so it is indented to continue the previous
						// line.
						if (!string.IsNullOrWhiteSpace(line) && (!line.StartsWith(" ") && !line.Contains(":") && !line.Contains(";")))
							sb.Append(" ");

						start = start || line.StartsWith("X-APPLE-STRUCTURED-LOCATION");

						sb.Append(line);
						sb.Append(Environment.NewLine);
					}
				}

				return sb.ToString();
			}
			catch
			{
				return original;
			}
		}

		public static string FixEmptyOrBrokenFields(this string original)
		{
			// The geolocation and URL fixes run first, and the structured-location rebuild runs
			// last on their result.
			return original.FixGeolocation().FixUri().FixStructuredLocation();
		}

		public static string VariablesToICal(this string icsBody)
		{
			if (string.IsNullOrWhiteSpace(icsBody))
				return icsBody;

			// Newline escapes become placeholders first, so the backslash pass below does not
			// double their backslash.
			icsBody = icsBody.Replace(iCalNewLine, VariableNewLine);

			var sb = new StringBuilder();
			var lines = Regex.Split(icsBody, Environment.NewLine);

			foreach (var line in lines)
			{
				// Each line is prefixed with a newline. Trim removes the leading one, and it also
				// trims whitespace from both ends of the whole text.
				sb.Append(Environment.NewLine);

				if (!line.Contains("\\"))
				{
					sb.Append(line);
				}
				else
				{
					var backslashCount = 0;

					// The '\0' sentinel flushes a backslash run that ends the line, and the
					// sentinel itself is never appended.
					foreach (var x in line + '\0')
					{
						if (x != '\\')
						{
							if (backslashCount > 0)
							{
								// Before ';' or ',' an odd run keeps one backslash as the escape
								// and doubles the rest, so '\;' stays '\;' and '\\\;' becomes
								// '\\\\\;'. An even run such as '\\;' becomes '\\\\;'. Everywhere
								// else each run is doubled, so 'a\b' becomes 'a\\b'.
								if (x == ';' || x == ',')
								{
									// Handle even ("\\;") and odd ("\;") cases
									if (backslashCount % 2 == 1)
									{
										sb.Append('\\');
										backslashCount--;
									}
								}

								sb.Append('\\', backslashCount * 2);

								backslashCount = 0;
							}

							if (x != '\0')
								sb.Append(x);
						}
						else
						{
							backslashCount++;
						}
					}
				}
			}

			var s = sb.ToString().Trim();

			// Line folding may have split a placeholder, so each one is matched while allowing an
			// optional line break and one whitespace character between its characters.
			var newLineRegex = new Regex(GetPatternWithAllSpaces(VariableNewLine));
			s = newLineRegex.Replace(s, iCalNewLine);

			var backslashedNRegex = new Regex(GetPatternWithAllSpaces(VariableBackslashN));
			s = backslashedNRegex.Replace(s, iCalBackslashedN);

			var justCommaRegex = new Regex(GetPatternWithAllSpaces(VariableComma));
			s = justCommaRegex.Replace(s, iCalComma);

			var justSemicolonRegex = new Regex(GetPatternWithAllSpaces(VariableSemicolon));
			s = justSemicolonRegex.Replace(s, iCalSemicollon);

			var unescapableCommaRegex = new Regex(GetPatternWithAllSpaces(VariableUnescapableComma));
			s = unescapableCommaRegex.Replace(s, @",");

			var unescapableSemicolonRegex = new Regex(GetPatternWithAllSpaces(VariableUnescapableSemicolon));
			s = unescapableSemicolonRegex.Replace(s, @";");

			return s;
		}

		private static string GetPatternWithAllSpaces(string variable)
		{
			if (string.IsNullOrWhiteSpace(variable))
				return variable;

			var resultSB = new StringBuilder();

			// For '{a}' this gives '{', the break pattern, 'a', the break pattern and then '}',
			// with nothing added after the last character.
			for (var i = 0; i < variable.Length; i++)
			{
				resultSB.Append(variable[i]);

				if (i != variable.Length - 1)
					resultSB.Append(@"(\r\n|\n|\r)?\s?");
			}

			return resultSB.ToString();
		}
	}
}
