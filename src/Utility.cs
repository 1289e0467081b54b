/*
 * Reads and writes objects as UTF-8 XML through XmlSerializer, to a file or to standard output,
 * and swallows every exception so that callers see only a fallback value or false. The ref
 * overload of LoadXML also passes the result through ApplyDefaultsForMissingXmlElements.
 * XmlElementDefaultTable holds per-type field defaults, and the private helpers collect a file's
 * element names and map a field to its element name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

partial class Utility
{
	static readonly Dictionary<Type, Dictionary<string, object>> XmlElementDefaultTable =
		new Dictionary<Type, Dictionary<string, object>>
		{
			{ typeof(GTOPTION), new Dictionary<string, object>
				{
					{ "byWInkVer", (byte)1 },
				}
			},
		};
	// XML ファイルの読み込み Ver.0.70
	public static TYPE LoadXML<TYPE> (String file, TYPE init)
	{
		// init comes back unchanged when the file is missing, unreadable or not valid XML for
		// TYPE.
		TYPE tActual = init;
		try
		{
			System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(TYPE));
			using (System.IO.StreamReader sr = new System.IO.StreamReader(file, new System.Text.UTF8Encoding(false)))
			{
				tActual = (TYPE)xs.Deserialize(sr);
			}
		}
		catch
		{
		}
		return tActual;
	}
	public static bool LoadXML<TYPE> (String file, ref TYPE value)
	{
		bool bResult = false;
		try
		{
			System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(TYPE));
			TYPE tActual;
			using (System.IO.StreamReader sr = new System.IO.StreamReader(file, new System.Text.UTF8Encoding(false)))
			{
				tActual = (TYPE)xs.Deserialize(sr);
			}
			tActual = ApplyDefaultsForMissingXmlElements(file, tActual);

			// value is assigned only after deserializing and defaulting both succeed, so on
			// failure the caller's value is untouched.
			value = tActual;
			bResult = true;
		}
		catch
		{
		}
		return bResult;
	}

	static HashSet<string> LoadXmlElementNameSet(string file)
	{
		var doc = new System.Xml.XmlDocument();
		doc.Load(file);
		if (doc.DocumentElement == null) { return null; }

		var set = new HashSet<string>();
		foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
		{
			// Only element children of the root are collected, so text and comments are skipped,
			// nested elements are not visited, and a repeated name is stored once.
			if (node.NodeType != System.Xml.XmlNodeType.Element) { continue; }
			set.Add(node.Name);
		}
		return set;
	}

	static TYPE ApplyDefaultsForMissingXmlElements<TYPE>(string file, TYPE value)
	{
		Dictionary<string, object> defaults;
		if (!XmlElementDefaultTable.TryGetValue(typeof(TYPE), out defaults)) { return value; }

		var names = LoadXmlElementNameSet(file);
		// A struct such as GTOPTION is changed through a boxed copy.
		object boxed = value;
		foreach (var pair in defaults)
		{
			var field = typeof(TYPE).GetField(pair.Key);
			if (names == null || !names.Contains(ResolveXmlElementName(field))) { field.SetValue(boxed, pair.Value); }
		}
		return (TYPE)boxed;
	}

	static string ResolveXmlElementName(FieldInfo field)
	{
		var attr = field.GetCustomAttribute<System.Xml.Serialization.XmlElementAttribute>();
		// A non-empty ElementName overrides the field name, matching what the serializer writes.
		if (attr != null && !string.IsNullOrEmpty(attr.ElementName)) { return attr.ElementName; }
		return field.Name;
	}

	// XML ファイルの書き出し
	public static bool SaveXML<TYPE> (String file, TYPE value)
	{
		bool bResult = false;
		try
		{
			System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(TYPE));
			// false overwrites an existing file instead of appending.
			using (System.IO.StreamWriter sw = new System.IO.StreamWriter(file, false, new System.Text.UTF8Encoding(false)))
				xs.Serialize(sw, value);
			bResult = true;
		}
		catch
		{
		}
		return bResult;
	}
	// バッファへの書き出し
	public static bool StdoutXML<TYPE> (TYPE value)
	{
		bool bResult = false;
		try
		{
			System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(TYPE));
			System.IO.StreamWriter sw = new System.IO.StreamWriter(Console.OpenStandardOutput());
			xs.Serialize(sw, value);
			sw.Close();
			bResult = true;
		}
		catch
		{
		}
		return bResult;
	}
};
