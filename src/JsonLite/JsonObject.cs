/*
 * Reads a JSON-like text into a dictionary of keys and values, then returns values by key or key
 * path. Parse runs TryParseObject. TryParseObject is a character-by-character state machine: it
 * finds each key and cuts the value's raw text at a comma or closing brace at depth zero.
 * ParseValue turns each slice into an object array, a string, a nested JsonObject (through Parse
 * again), a boolean, or the raw text. The getters walk nested objects through GetValueAt, and
 * ToString with FormatValue turn the values back into text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JsonLite
{
	class JsonObject
	{
		/// <summary>
		/// Filled once by TryParseObject and not changed afterwards; a value can be a string, bool,
		/// JsonObject, object array or null.
		/// </summary>
		Dictionary<string, object> values;

        /// <summary>
        /// Gives null when the text is null or empty, or when it ends before a closing brace at
        /// depth zero.
        /// </summary>
        public static JsonObject Parse(String text)
		{
			Dictionary<String, Object> o;
            if (TryParseObject(text, out o))
				return new JsonObject(o);
			return null;
		}

        public object GetValue(params string[] key)
		{
			// With several keys, every key but the last must name a nested object; a missing one
			// gives null.
			return GetValueAt(0, key);
		}

        public String GetString(params string[] key)
		{
			Object o = GetValue(key);
			if (o == null)
				return null;
			if(typeof(String).Equals(o.GetType()))
				return (String)o;
			// Reached when the key holds a value of another type, such as an array or nested
			// object; the message ends with that type.
			throw new Exception(Resources.StringDecoder.Decode(20124)+ o.GetType());
		}

        /// <summary>
        /// The value under key as text, whatever its type; null when the key is missing.
        /// </summary>
        public String GetText(string key)
		{
			Object o = GetValue(key);
			return o == null ? null : FormatValue(o);
		}

        public bool GetBool(params string[] key)
		{
			Object o = GetValue(key);
			if (o == null)
				return false;
			if (typeof(Boolean).Equals(o.GetType()))
				return (Boolean)o;
			throw new Exception(Resources.StringDecoder.Decode(20124) + o.GetType());
		}

        /// <summary>
        /// For example, "a.b.c" becomes the keys a, b and c, so a key that itself contains a dot
        /// cannot be reached this way.
        /// </summary>
        public string GetStringByPath(String path) { return GetString(path.Split('.')); }

        /// <summary>
        /// A key whose value text was empty is stored as null, so it also gives false here.
        /// </summary>
        public bool HasPath(params string[] key)
		{
			return GetValue(key) != null;
		}

        /// <summary>
        /// Compares exact types, so arrays must be checked with typeof(object[]).
        /// </summary>
        public bool IsOfType(Type type, params string[] key)
		{
			Object o = GetValue(key);
			return o != null && type.Equals(o.GetType());
		}

        public override string ToString()
		{
			StringBuilder sb = new StringBuilder(Resources.StringDecoder.Decode(20210));
			foreach (KeyValuePair<string, object> kvp in values)
			{
				sb.Append(kvp.Key);
				sb.Append(Resources.StringDecoder.Decode(20218));
				sb.Append(FormatValue(kvp.Value));
				sb.Append(Resources.StringDecoder.Decode(132));
			}
			sb.Append(Resources.StringDecoder.Decode(6482));
			return sb.ToString();
		}

        private static string FormatValue(Object value)
		{
			if (value == null)
				return Resources.StringDecoder.Decode(20228);
			// A nested JsonObject is written through its own ToString, so the output recurses.
			if (value.GetType() == typeof(String) || value.GetType() == typeof(JsonObject) || value.GetType() == typeof(Boolean))
				return value.ToString();
			if (value.GetType() == typeof(Object[]))
			{
				StringBuilder sb = new StringBuilder(Resources.StringDecoder.Decode(9044));
				for (int i = 0; i < ((Object[])value).Length; ++i)
					sb.Append(FormatValue(((Object[])value)[i])).Append(',');
				// Removes the comma appended after the last element; an empty array has none.
				if (((Object[])value).Length > 0)
					--sb.Length;
				return sb.Append(']').ToString();
			}
			return Resources.StringDecoder.Decode(20240);
		}

        private static bool TryParseObject(String text, out Dictionary<String, Object> o)
		{
			if (String.IsNullOrEmpty(text))
			{
				o = null;
				return false;
			}
			o = new Dictionary<String, Object>();
			// i marks where the current key or value starts. s is the state: 0 before the brace, 1
			// waiting for a key or the end, 2 inside a key, 3 waiting for the colon, 4 inside a
			// value, 5 inside quoted text within a value. n counts open brackets and braces within
			// the value.
			int i = 0, s = 0, n = 0;
			String k = "";
			for (int j = 0; j < text.Length; ++j)
			{
				switch (s)
				{
					case 0:
						if (text[j] == '{')
							s = 1;
						continue;
					case 1:
						if (text[j] == '"')
						{
							i = j + 1;
							s = 2;
						}
						// A closing brace before any key ends an empty object.
						else if (text[j] == '}')
							return true;
						continue;
					case 2:
						if (text[j] == '"')
						{
							// The key ends at the next quote, with no escape handling.
							k = text.Substring(i, j - i);
							s = 3;
						}
						continue;
					case 3:
						if (text[j] == ':')
						{
							i = j + 1;
							s = 4;
						}
						continue;
					case 4:
						switch (text[j])
						{
							case '"':
								// Inside quotes, braces, brackets and commas are ignored until
								// state 5 sees the closing quote.
								s = 5;
								continue;
							case '[':
							case '{':
								++n;
								continue;
							case '}':
								if (n == 0)
								{
									// A closing brace at depth zero ends the whole object.
									o[k] = ParseValue(text.Substring(i, j - i).Trim());
									return true;
								}
								--n;
								continue;
							case ']':
								--n;
								continue;
							case ',':
								if (n == 0)
								{
									// For {"a":1,"b":2}, the first comma cuts the slice "1" after
									// the colon, stores it under a, and goes back to waiting for
									// b.
									o[k] = ParseValue(text.Substring(i, j - i).Trim());
									s = 1;
								}
								continue;
							default:
								continue;
						}
					case 5:
						// A backslash escapes the next character, so an escaped quote does not
						// end the text.
						if (text[j] == '\\')
							++j;
						else if (text[j] == '"')
							s = 4;
						continue;
				}
			}
			return false;
		}

        private static object ParseValue(String text)
		{
			if (String.IsNullOrEmpty(text))
				return null;
			switch (text[0])
			{
				case '[':
					{
						List<object> l = new List<object>();
						// t is the nesting depth and k is where the current element starts;
						// elements split only on commas at depth zero and outside quoted text.
						int t = 0, k = 1;
						// Starting at 1 skips the opening bracket, and k starts right after it.
						for (int i = 1; i < text.Length; ++i)
						{
							switch (text[i])
							{
								case '"':
									// Skipping quoted text keeps brackets and commas inside
									// strings from changing the depth or splitting elements.
									for (++i; i < text.Length && text[i] != '"'; ++i)
										if (text[i] == '\\')
											++i;
									continue;
								case '[':
								case '{':
									++t;
									continue;
								case '}':
									--t;
									continue;
								case ']':
									if (t == 0)
									{
										// An empty array has no element.
										string e = text.Substring(k, i - k).Trim();
										if (l.Count > 0 || e.Length > 0)
											l.Add(ParseValue(e));
										return l.ToArray();
									}
									--t;
									continue;
								case ',':
									if (t == 0)
									{
										l.Add(ParseValue(text.Substring(k, i - k).Trim()));
										k = i + 1;
									}
									continue;
							}
						}
						// Reached when no matching closing bracket is found, so the value becomes
						// null.
						return null;
					}
				case '"':
					// Removes only the first and last characters, so escape sequences stay as
					// written; "\"x\"" gives x.
					return text.Substring(1, text.Length - 2);
				case '{':
					return Parse(text);
			}
			if (text.Equals(Resources.StringDecoder.Decode(8226)))
				return true;
			if (text.Equals(Resources.StringDecoder.Decode(8238)))
				return false;
			// Numbers and other bare words stay as text; 12 is kept as the string "12".
			return text;
		}

        private JsonObject(Dictionary<string, object> values)
		{
			this.values = values;
		}

        /// <summary>
        /// Each call uses one key and recurses into the nested object; for the keys a and b it
        /// looks up a here, then b inside a.
        /// </summary>
        private object GetValueAt(int index,params String[] key)
		{
			if (key.Length > index + 1)
                return values.ContainsKey(key[index]) ? ((JsonObject)values[key[index]]).GetValueAt(index + 1, key) : null;
			if (!values.ContainsKey(key[index]))
				return null;
			return values[key[index]];
		}
	}
}
