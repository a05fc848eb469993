using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// Static Decode/Encode entry points; an instance carries only the encode options and the
	/// current indent level.
	/// </summary>
	public class Json
	{
		/// <summary>
		/// On decode, if the stream is a memory stream, its bytes are taken directly; other
		/// streams are read to the end first.  The bytes are then decoded as UTF-8 text.
		/// </summary>
		/// <param name="jsonStream"> a Stream of JSON text </param>
		/// <returns> an ArgMap, byte[], String, Double, Long, Boolean, ArgList, or null </returns>
		public static object Decode(Stream jsonStream)
		{
			byte[] bytes;
			MemoryStream ms = jsonStream as MemoryStream;
			if (ms != null)
			{
				bytes = ms.ToArray();
			}
			else
			{
				bytes = CommunicationUtilities.ReadAllBytes(jsonStream);
			}
			return Decode(Encoding.UTF8.GetString(bytes));
		}

		/// <summary>
		/// Note that this uses StringBuilder, which is slow so use sparingly.
		/// </summary>
		/// <param name="json">a String containing JSON </param>
		/// <returns> an ArgMap, byte[], String, Double, Long, Boolean, ArgList, or null </returns>
		public static object Decode(string json)
		{
			if (json == null || json.Length == 0)
			{
				return null;
			}

			PosString ps = new PosString();
			ps.Str = json;
			// Skips leading NUL and characters above 128, such as a UTF-8 byte order mark left as
			// U+FEFF by GetString.
			while (ps.Str[ps.Pos] > 128 || ps.Str[ps.Pos] == 0)
			{
				++ps.Pos;
			}
			return GetObject(ps);
		}

		/// <summary>
		/// Decodes a map directly from text
		/// </summary>
		/// <param name="json">JavaScript Object Notation (JSON) of a map of key-value pairs.</param>
		/// <returns>the decoded map</returns>
		public static IDictionary DecodeToMap(string json)
		{
			// Throws InvalidCastException when the top-level value is not a map; empty input gives
			// null.
			return (IDictionary)Decode(json);
		}

		/// <summary>
		/// Encode a serializable object to JavaScript Object Notation.
		/// </summary>
		/// <param name="value">a serializable object: IDictionary, IList, byte[], String, Double/Long/Boolean, or null</param>
		/// <returns>a string of JSON text</returns>
		public static string Encode(object value)
		{
			return Encode(value, 0L);
		}

		/// <summary>
		/// Encode a serializable object to JavaScript Object Notation with pretty alignment. </summary>
		/// <param name="value"> a serializable object: IDictionary, IList, byte[], String, Double/Long/Boolean, or null </param>
		/// <param name="indentOffset"> the number of spaces to use for each successive level of indentation </param>
		/// <returns> a string of JSON text </returns>
		public static string Encode(object value, long indentOffset)
		{
			// An indentOffset of 0 gives compact output on a single line.
			Json json = new Json(new ArgMap{{"indentOffset", indentOffset}});
			StringBuilder stringBuffer = new StringBuilder();
			json.JsonObj(value, stringBuffer);
			return stringBuffer.ToString();
		}

		/// <summary>
		/// Encode a serializable object to JavaScript Object Notation according to options.
		/// </summary>
		/// <param name="value"> a serializable object: IDictionary, IList, byte[], String, Double/Long/Boolean, or null </param>
		/// <param name="options">
		///     Encode options for JSON:<br/>
		///         indentOffset: the number of spaces to use for each successive level
		///              of indentation.  Default of 0 is no leading indent and no line breaks.</br>
		///         maxArrayLen: the maximum number of elements in a JSON array before
		///              stopping</br>
		///         maxListLen: the maximum number of elements in a list before stopping</br>
		///         recurse: true if the encoding should handle multiple levels.  If it's false
		///              nested maps will be replaced with the type of object it is, e.g.
		///              {ArgMap}. </br>
		/// </param>
		/// <returns> a string of JSON text </returns>
		public static string Encode(object value, ArgMap options)
		{
			Json json = new Json(options);
			StringBuilder stringBuffer = new StringBuilder();
			json.JsonObj(value, stringBuffer);
			return stringBuffer.ToString();
		}

		private class PosString
		{
			public PosString()
			{
			}

			internal string Str
			{
				get;
				set;
			}

			internal TokenInfo LastToken
			{
				get;
				set;
			}

			internal int Pos
			{
				get;
				set;
			}
		}

		private class TokenInfo
		{
			public TokenInfo()
			{
			}

			internal char Token
			{
				get;
				set;
			}

			internal object Val
			{
				get;
				set;
			}
		}

		private Json(ArgMap options)
		{
			// Missing options fall back to compact, unlimited and fully recursive output.
			indentOffset = options.GetLong("indentOffset", 0);
			maxArrayLen = options.GetLong("maxArrayLen", long.MaxValue);
			maxListLen = options.GetLong("maxListLen", long.MaxValue);
			recurse = options.GetBool("recurse", true);
		}

		/// <summary>
		/// Returns null for a closing '}' or ']'. Callers check LastToken to tell an empty
		/// container from a JSON null.
		/// </summary>
		private static object GetObject(PosString posString)
		{
			object obj = null;
			TokenInfo ti = GetToken(posString);

			char token = ti.Token;
			switch (token)
			{
				case '{':
					ArgMap argMap = new ArgMap();

					while (ti.Token != '}')
					{
						// Keys are cast to string, so a non-string key throws
						// InvalidCastException. For "{}" this returns null with LastToken '}'.
						string key = (string)GetObject(posString);
						if (key == null && posString.LastToken.Token == '}')
						{
							break;
						}

						if (GetToken(posString).Token != ':')
						{
							throw new SystemException("Invalid character at " + Convert.ToString(posString.Pos - 1, CultureInfo.InvariantCulture));
						}

						object value = GetObject(posString);
						argMap[key] = value;

						ti = GetToken(posString);
						if (ti.Token != ',' && ti.Token != '}')
						{
							throw new SystemException("Invalid character at " + Convert.ToString(posString.Pos - 1, CultureInfo.InvariantCulture));
						}
					}

					obj = argMap;
					break;


				case '[':
					IList argArray = new ArgList();
					while (ti.Token != ']')
					{
						// A ']' read in value position ends the list. This handles "[]" and also
						// accepts a trailing comma, e.g. "[1,]" gives one element.
						object value = GetObject(posString);
						if (value == null && posString.LastToken.Token == ']')
						{
							break;
						}

						argArray.Add(value);

						ti = GetToken(posString);
						if (ti.Token != ',' && ti.Token != ']')
						{
							throw new SystemException("Invalid character at " + Convert.ToString(posString.Pos - 1, CultureInfo.InvariantCulture));
						}
					}

					obj = argArray;
					break;


				case 'n': // null token value
				// Produced only when trailing whitespace runs to the end of input; the value is
				// null.
				case 'e': // end of input
				case '"': // string token value
				case '0': // numeric token value
				case 'b': // boolean token value
					obj = ti.Val;
					break;


				case '}':
					return null;

				case ']':
					return null;

				default:
					throw new SystemException("Invalid character at " + Convert.ToString(posString.Pos - 1, CultureInfo.InvariantCulture));
			}

			return obj;
		}

		/// <summary>
		/// Reads one token and leaves Pos just past it. The literals true, false and null match in
		/// any letter case.
		/// </summary>
		private static TokenInfo GetToken(PosString ps)
		{
			TokenInfo ti = new TokenInfo();

			while (true)
			{
				char c = ps.Str[ps.Pos++];
				switch (c)
				{
					case '{':
					case '}':
					case '[':
					case ']':
					case ',':
					case ':':
						ti.Token = c;
						break;

					case '"':
						StringBuilder sb = new StringBuilder();
						c = ps.Str[ps.Pos++];
						while (c != '"')
						{
							if (c == '\\')
							{
								c = ps.Str[ps.Pos++];
								switch (c)
								{
									case '"':
									case '/':
									case '\\':
										sb.Append(c);
										break;

									case 'b':
										sb.Append('\b');
										break;

									case 'r':
										sb.Append('\r');
										break;

									case 't':
										sb.Append('\t');
										break;

									case 'n':
										sb.Append('\n');
										break;

									case 'f':
										sb.Append('\f');
										break;

									case 'u':
										string temp = ps.Str.Substring(ps.Pos, 4);
										ps.Pos += 4;
										sb.Append((char)Convert.ToInt32(temp, 16));
										break;

									// An unknown escape is dropped along with its backslash, e.g.
									// "a\qb" decodes to "ab".
									default:
										break;
								}
							}
							else
							{
								sb.Append(c);
							}
							c = ps.Str[ps.Pos++];
						}

						ti.Token = '"';
						ti.Val = sb.ToString();
						break;

					case 'T':
					case 't':
						if (ps.Str.Substring(ps.Pos - 1, 4).ToLower(CultureInfo.InvariantCulture).Equals("true"))
						{
							ti.Token = 'b';
							ti.Val = true;
							// Pos is already past the first letter, so 3 more skip the rest of
							// "true".
							ps.Pos += 3;
						}
						else
						{
							throw new SystemException("Invalid token at position " + Convert.ToString(ps.Pos - 1, CultureInfo.InvariantCulture));
						}
						break;

					case 'F':
					case 'f':
						if (ps.Str.Substring(ps.Pos - 1, 5).ToLower(CultureInfo.InvariantCulture).Equals("false"))
						{
							ti.Token = 'b';
							ti.Val = false;
							ps.Pos += 4;
						}
						else
						{
							throw new SystemException("Invalid token at position " + Convert.ToString(ps.Pos - 1, CultureInfo.InvariantCulture));
						}
						break;

					case '0':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
					case '-':
						int start = ps.Pos - 1;
						// Any run of these characters is taken; Parse decides validity and throws
						// FormatException on input like "1-2".
						while (ps.Str.Length > ps.Pos && "0123456789-eE+.".IndexOf(ps.Str[ps.Pos]) >= 0)
						{
							ps.Pos++;
						}

						string numStr = ps.Str.Substring(start, ps.Pos - start).ToLower(CultureInfo.InvariantCulture);
						// A point or exponent gives a double, otherwise a long. For example "1e3"
						// gives 1000.0 and "1000" gives 1000L. Integers beyond the long range
						// throw OverflowException.
						if (numStr.IndexOf('.') >= 0 || numStr.IndexOf('e') >= 0)
						{
							ti.Val = double.Parse(numStr, CultureInfo.InvariantCulture);
						}
						else
						{
							ti.Val = long.Parse(numStr, CultureInfo.InvariantCulture);
						}
						ti.Token = '0';
						break;

					case 'N':
					case 'n':
						if (ps.Str.Substring(ps.Pos - 1, 4).ToLower(CultureInfo.InvariantCulture).Equals("null"))
						{
							ti.Token = 'n';
							ti.Val = null;
							ps.Pos += 3;
						}
						else
						{
							throw new SystemException("Invalid token at position " + Convert.ToString(ps.Pos - 1, CultureInfo.InvariantCulture));
						}
						break;

					case ' ':
					case '\t':
					case '\n':
					case '\r':
						// Whitespace is skipped until a token appears. At end of input the loop
						// exits with no token, which becomes 'e'.
						if (ti.Token != 0 || ps.Str.Length <= ps.Pos)
						{
							break; // break out of while
						}
						else
						{
							continue;
						}

					default:
						throw new SystemException(string.Format(CultureInfo.InvariantCulture, "Unexpected character '{0}' at {1}", ps.Str[ps.Pos - 1], ps.Pos));
				}

				break;
			}

			if (ti.Token == 0)
			{
				ti.Token = 'e';
			}

			ps.LastToken = ti;

			return ti;
		}

		/// <summary>
		/// The "d" format picks ShortDatePattern, so DateTime values come out as ISO-style
		/// timestamps with milliseconds and offset.
		/// </summary>
		private static DateTimeFormatInfo rfc3339Format = new DateTimeFormatInfo() { ShortDatePattern = "yyyy-MM-dd'T'HH:mm:ss.fffzzz" };
		private long indentLevel;
		private long indentOffset;
		private long maxArrayLen = long.MaxValue;
		private long maxListLen = long.MaxValue;
		private bool recurse = true;

		private void Indent(StringBuilder buffer)
		{
			if (indentOffset == 0)
			{
				return;
			}
			else
			{
				buffer.Append('\n');
			}

			for (long i = 0; i < indentLevel; i++)
			{
				buffer.Append(' ');
			}
		}

		/// <summary>
		/// CLR arrays are written on one line without indentation. Past maxArrayLen a size marker
		/// is added, e.g. 5 items with a limit of 3 give "[a,b,c, ... size=5]", which is not valid
		/// JSON.
		/// </summary>
		private void JsonArray(IList list, StringBuilder buffer)
		{
			bool _first = true;

			buffer.Append("[");
			for (int i = 0; i < list.Count && i < maxArrayLen; i++)
			{
				object o = list[i];
				if (!_first)
				{
					buffer.Append(",");
				}

				JsonObj(o, buffer);
				_first = false;
			}
			if (list.Count > maxArrayLen)
			{
				buffer.Append(", ... size=" + Convert.ToString(list.Count, CultureInfo.InvariantCulture));
			}
			buffer.Append("]");
		}

		private void JsonList(IList list, StringBuilder buffer)
		{
			bool _first = true;

			buffer.Append("[");
			indentLevel += indentOffset;
			Indent(buffer);
			for (int i = 0; i < list.Count && i < maxListLen; i++)
			{
				object o = list[i];
				if (!_first)
				{
					buffer.Append(",");
					Indent(buffer);
				}

				JsonObj(o, buffer);
				_first = false;
			}
			if (list.Count > maxListLen)
			{
				buffer.Append(", ... size=" + Convert.ToString(list.Count, CultureInfo.InvariantCulture));
			}
			indentLevel -= indentOffset;
			Indent(buffer);
			buffer.Append("]");
		}

		private void JsonMap(IDictionary m, StringBuilder buffer)
		{
			// indentLevel only grows with indentOffset. With offset 2, the top map is at level 0
			// and nested maps at level 2 are replaced by their type name. With offset 0, every
			// level is expanded even when recurse is false.
			if (indentLevel > 1 && !recurse)
			{
				buffer.Append("{" + m.GetType().Name + "}");
				return;
			}

			bool _first = true;

			buffer.Append("{");
			indentLevel += indentOffset;
			Indent(buffer);
			foreach (object key in m.Keys)
			{
				// Keys are converted with the invariant culture, and null keys are skipped.
				string k = Convert.ToString(key, CultureInfo.InvariantCulture);
				if (k != null)
				{
					object o = m[key];
					if (!_first)
					{
						buffer.Append(",");
						Indent(buffer);
					}

					AppendEscapedString(buffer, k);
					buffer.Append(":");
					JsonObj(o, buffer);
					_first = false;
				}
			}
			indentLevel -= indentOffset;
			Indent(buffer);
			buffer.Append("}");
		}

		private void JsonObj(object value, StringBuilder buffer)
		{
			if (value == null)
			{
				buffer.Append("null");
				return;
			}

			if (value is IDictionary)
			{
				JsonMap((IDictionary) value, buffer);
				return;
			}
			else if (value.GetType().IsArray)
			{
				JsonArray((IList) value, buffer);
				return;
			}
			else if (value is IList)
			{
				JsonList((IList) value, buffer);
				return;
			}
			else if (value is DateTime)
			{
				buffer.Append('"');
				buffer.Append(((DateTime) value).ToString("d", rfc3339Format));
				buffer.Append('"');
				return;
			}

			if (value is byte)
			{
				// Bytes are written as signed values, e.g. 200 becomes -56.
				value = (sbyte) (byte) value;
			}

			string valStr;
			if (value is double)
			{
				double d = (double) value;
				bool isSpecial = Double.IsInfinity(d) || Double.IsNaN(d);
				// G17 round-trips any double. NaN and infinities are quoted because JSON has no
				// literal for them.
				valStr = d.ToString("G17", CultureInfo.InvariantCulture);
				if (isSpecial)
				{
					valStr = "\"" + valStr + "\"";
				}
			}
			else if (value is float)
			{
				float f = (float) value;
				bool isSpecial = Single.IsInfinity(f) || Single.IsNaN(f);
				valStr = f.ToString("R", CultureInfo.InvariantCulture);
				if (isSpecial)
				{
					valStr = "\"" + valStr + "\"";
				}
			}
			else if (value is IFormattable)
			{
				valStr = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
			}
			else
			{
				valStr = value.ToString();
			}

			if (value is bool)
			{
				// Boolean ToString gives "True"/"False", which JSON requires in lower case.
				buffer.Append(valStr.ToLower(CultureInfo.InvariantCulture));
			}
			else if (CommunicationUtilities.IsNumericType(value.GetType()) && !(value is Enum))
			{
				buffer.Append(valStr);
			}
			else
			{
				AppendEscapedString(buffer, valStr);
			}
		}

		private static void AppendEscapedString(StringBuilder buffer, string valStr)
		{
			buffer.Append('"');

			// http://www.ietf.org/rfc/rfc4627.txt?number=4627 says that || JSON strings SHOULD be encoded
			// in UTF-8, but we don't need to do that, just some escapes.
			for (int i = 0; i < valStr.Length; i++)
			{
				char c = valStr[i];
				if (c == '\\')  // Match: "\"
				{
					buffer.Append("\\\\");
				}
				else if (c == '"') // Match: "
				{
					buffer.Append("\\\"");
				}
				else
				{
					if (c < ' ') // Match any control char
					{
						buffer.Append('\\');
						switch (c)
						{
							case '\b':
								buffer.Append('b');
								break;

							case '\f':
								buffer.Append('f');
								break;

							case '\n':
								buffer.Append('n');
								break;

							case '\r':
								buffer.Append('r');
								break;

							case '\t':
								buffer.Append('t');
								break;

							default:
								buffer.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}{2}", "u00" , "0123456789abcdef"[c/16], "0123456789abcdef"[c%16]);
								break;
						}
						continue;
					}

					buffer.Append(c);
				}
			}
			buffer.Append('"');
		}
	}
}
