// Stand-in for IIS's metabase as ADSI shows it through System.DirectoryServices, for machines
// without IIS: called members only. Keys live under IIS://localhost/W3SVC/1/Root and are kept
// in metabase.xml in the current folder between runs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		private const string RootPath = "IIS://localhost/W3SVC/1/Root";
		private const string FileName = "metabase.xml";
		internal readonly XDocument Metabase;
		internal readonly XElement Key;

		public DirectoryEntry(string path)
		{
			Metabase = File.Exists(FileName) ? XDocument.Load(FileName)
				: new XDocument(new XElement("Key", new XAttribute("Name", "Root"), new XAttribute("Class", "IIsWebVirtualDir")));
			if (path.StartsWith(RootPath))
			{
				Key = Metabase.Root;
				foreach (string name in path.Substring(RootPath.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
					Key = Key == null ? null : DirectoryEntries.Child(Key, name, null);
			}
		}

		internal DirectoryEntry(XDocument metabase, XElement key)
		{
			Metabase = metabase;
			Key = key;
		}

		internal static XElement Existing(XElement key)
		{
			if (key == null)
				throw new COMException("The system cannot find the path specified.", unchecked((int)0x80070003));
			return key;
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		public PropertyCollection Properties
		{
			get { return new PropertyCollection(Key); }
		}

		// AppCreate makes the key an application: in-process (AppIsolated 0) for true, else 1.
		public object Invoke(string methodName, params object[] args)
		{
			// Only AppCreate is handled in this stub; the real Invoke passes any method name on to
			// the ADSI object.
			if (methodName != "AppCreate")
				throw new COMException("Unknown name.", unchecked((int)0x80020006));
			Properties["AppRoot"].Value = "/LM/W3SVC/1/" + string.Join("/",
				Existing(Key).AncestorsAndSelf().Reverse().Select(k => (string)k.Attribute("Name")));
			Properties["AppIsolated"].Value = (bool)args[0] ? 0 : 1;
			return null;
		}

		public void CommitChanges()
		{
			Metabase.Save(FileName);
		}
	}

	public class DirectoryEntries
	{
		private readonly DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			this.parent = parent;
		}

		internal static XElement Child(XElement key, string name, string schemaClassName)
		{
			return key.Elements("Key").FirstOrDefault(k => (string)k.Attribute("Name") == name
				&& (schemaClassName == null || (string)k.Attribute("Class") == schemaClassName));
		}

		public DirectoryEntry Find(string name, string schemaClassName)
		{
			return new DirectoryEntry(parent.Metabase, DirectoryEntry.Existing(Child(DirectoryEntry.Existing(parent.Key), name, schemaClassName)));
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			if (Child(DirectoryEntry.Existing(parent.Key), name, null) != null)
				throw new COMException("Cannot create a file when that file already exists.", unchecked((int)0x800700B7));
			XElement key = new XElement("Key", new XAttribute("Name", name), new XAttribute("Class", schemaClassName));
			parent.Key.Add(key);
			return new DirectoryEntry(parent.Metabase, key);
		}

		public void Remove(DirectoryEntry entry)
		{
			// The key leaves only the in-memory XML and reaches metabase.xml on the next
			// CommitChanges, while the real Remove deletes it from the directory at once.
			entry.Key.Remove();
		}
	}

	public class PropertyCollection
	{
		private readonly XElement key;

		internal PropertyCollection(XElement key)
		{
			this.key = key;
		}

		public PropertyValueCollection this[string propertyName]
		{
			get { return new PropertyValueCollection(key, propertyName); }
		}
	}

	// A property that a key doesn't set reads as the values of the nearest key above it that does;
	// a write stores the whole list, with each value's type, on the key itself.
	public class PropertyValueCollection
	{
		private readonly XElement key;
		private readonly string name;

		internal PropertyValueCollection(XElement key, string name)
		{
			this.key = key;
			this.name = name;
		}

		private List<object> Values()
		{
			XElement property = DirectoryEntry.Existing(key).AncestorsAndSelf().SelectMany(k => k.Elements("Property"))
				.FirstOrDefault(p => (string)p.Attribute("Name") == name);
			return property == null ? new List<object>() : property.Elements("Value")
				.Select(v => Convert.ChangeType(v.Value, Type.GetType((string)v.Attribute("Type")))).ToList();
		}

		private void Store(List<object> values)
		{
			key.Elements("Property").Where(p => (string)p.Attribute("Name") == name).Remove();
			key.Add(new XElement("Property", new XAttribute("Name", name),
				values.Select(v => new XElement("Value", new XAttribute("Type", v.GetType().FullName), v))));
		}

		public object this[int index]
		{
			get { return Values()[index]; }
			set
			{
				List<object> values = Values();
				// Setting the index equal to Count appends here, unlike the real
				// PropertyValueCollection, whose indexer throws ArgumentOutOfRangeException for
				// it.
				if (index == values.Count)
					values.Add(value);
				else
					values[index] = value;
				Store(values);
			}
		}

		public int Add(object value)
		{
			int index = Values().Count;
			this[index] = value;
			return index;
		}

		public object Value
		{
			get
			{
				List<object> values = Values();
				return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray();
			}
			set { Store(new List<object> { value }); }
		}
	}
}
