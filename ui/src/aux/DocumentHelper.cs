using System.Collections.Generic;
using UnityEngine;

namespace aux
{
	using vim;
	using Document = ralveto.Project.Document;

	/// <summary>
	/// Sheet (document) helpers of the gallery: the free-text description kept in the document's
	/// own description entries, the name shown in lists and titles, unique names and the preview of
	/// a local file.
	/// </summary>
	public static class DocumentHelper
	{
		private const string DescriptionKey = "description";

		public static string GetDescription(this Document doc)
		{
			if (doc == null || doc.desc == null || doc.desc.descriptions == null)
				return string.Empty;
			var entry = doc.desc.descriptions.Find(e => e.key == DescriptionKey);
			return entry == null || entry.value == null ? string.Empty : entry.value;
		}

		/// <summary>
		/// Only sets the value; the caller saves the document.
		/// </summary>
		public static void SetDescription(Document doc, string description)
		{
			if (doc == null)
				return;
			if (doc.desc == null)
				doc.desc = new ObjectDescripData();
			if (doc.desc.descriptions == null)
				doc.desc.descriptions = new List<EntryStringString>();
			var entry = doc.desc.descriptions.Find(e => e.key == DescriptionKey);
			if (string.IsNullOrEmpty(description))
			{
				if (entry != null)
					doc.desc.descriptions.Remove(entry);
				return;
			}
			if (entry == null)
			{
				entry = new EntryStringString { key = DescriptionKey };
				doc.desc.descriptions.Add(entry);
			}
			entry.value = description;
		}

		/// <summary>
		/// The name with the description after it, e.g. "Plan - ground floor".
		/// </summary>
		public static string GetFullName(this Document doc)
		{
			if (doc == null)
				return string.Empty;
			string name = ProjectHelper.Name(doc);
			string description = GetDescription(doc);
			return string.IsNullOrEmpty(description) ? name : string.Format("{0} - {1}", name, description);
		}

		/// <summary>
		/// The name itself when it is free, else the first free "name (n)".
		/// </summary>
		public static string GenerateNewName(string name, IList<string> names)
		{
			string result = name;
			int i = 0;
			while (names.Contains(result))
				result = string.Format("{0} ({1})", name, ++i);
			return result;
		}

		/// <summary>
		/// Opens a local file (or a link) with the system's viewer.
		/// </summary>
		public static void Preview(string path)
		{
			if (string.IsNullOrEmpty(path))
				return;
			string url = System.IO.File.Exists(path) ? new System.Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri : path;
			Application.OpenURL(url);
		}
	}
}
