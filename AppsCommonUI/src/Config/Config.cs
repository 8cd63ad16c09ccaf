/*
 * String settings kept in an XML file in the .NET configuration layout
 * (configuration/appSettings/add key value). Every read loads the file and every write loads,
 * changes and saves it, so any Config on the same path sees what another has saved. A missing
 * file, or a missing key, gives the default value.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AppsCommon
{
	/// <summary>
	/// Key/value settings persisted to a file
	/// </summary>
	public class Config
	{
		/// <summary>
		/// Settings kept in the file at path
		/// </summary>
		/// <param name="path">the settings file</param>
		public Config(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// Returns the value saved under key, or defaultValue when there is none
		/// </summary>
		public string GetSetting(string key, string defaultValue)
		{
			lock (sync)
			{
				XElement entry = FindEntry(Load(), key);

				return entry == null ? defaultValue : (string)entry.Attribute("value");
			}
		}

		/// <summary>
		/// Saves value under key
		/// </summary>
		public void SetSetting(string key, string value)
		{
			lock (sync)
			{
				XDocument doc = Load();
				XElement entry = FindEntry(doc, key);

				if (entry == null)
				{
					entry = new XElement("add", new XAttribute("key", key));
					doc.Root.Element("appSettings").Add(entry);
				}

				entry.SetAttributeValue("value", value);
				doc.Save(this.path);
			}
		}

		private XDocument Load()
		{
			XDocument doc = new XDocument(new XElement("configuration"));
			if (File.Exists(this.path))
			{
				// read through a stream: XDocument.Load(string) takes the path as a URI
				using (Stream stream = File.OpenRead(this.path))
				{
					doc = XDocument.Load(stream);
				}
			}

			if (doc.Root.Element("appSettings") == null)
			{
				doc.Root.Add(new XElement("appSettings"));
			}

			return doc;
		}

		private static XElement FindEntry(XDocument doc, string key)
		{
			return doc.Root.Element("appSettings").Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
		}

		private static readonly object sync = new object();
		private readonly string path;
	}
}
