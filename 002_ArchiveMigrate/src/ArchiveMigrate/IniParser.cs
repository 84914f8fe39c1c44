using System;
using System.IO;
namespace ArchiveMigrate {
	public class IniParser {
		public IniParser(string fileName) {
			// Every line is trimmed so that section headers and tags still match when indented.
			lines = File.ReadAllLines(fileName);
			if(lines == null)
				return;
			for(int i = 0; i < lines.Length; i++)
				lines[i] = lines[i].Trim();
		}
		/// <summary>
		/// Returns the index of the line after the first matching header, or -1 if there is none.
		/// </summary>
		public int findSectionStart(string name) {
			if(lines == null) return -1;
			// Append brackets to section name
			name = "[" + name + "]";
			for(int i = 0; i < lines.Length; i++)
				if(lines[i].Equals(name, StringComparison.CurrentCultureIgnoreCase))
					return i + 1;
			// Section name not found - return error code
			return -1;
		}
		public string GetTagValue(string sectionName, string valueName)
		{
			// Get the start of the required section within the file
			int tagPos = findSectionStart(sectionName);
			// Return an empty string if the section wasn't found
			if(tagPos < 0)  return "";
			// Find the tag within the section
			while(tagPos < lines.Length)
			{
				if(lines[tagPos].StartsWith("["))
					return "";  // Stop if we've got to the end of the section
				// This is a prefix match, so a longer tag such as "nameX" also matches here. It is
				// rejected below because "=" must follow the name.
				if(lines[tagPos].StartsWith(valueName, StringComparison.CurrentCultureIgnoreCase)){
					string tagValue = lines[tagPos].Remove(0, valueName.Length).Trim();// Delete the tag name - don't need it
					// If there's no equals sign, it's not the right tag
					if(tagValue.StartsWith("=")) {
						tagValue = tagValue.Remove(0, 1).Trim(); // Remove the equals sign - move to the value
						// If there are quotes around the value, remove them
						if(tagValue.StartsWith("\"") && tagValue.EndsWith("\""))
							tagValue = tagValue.Substring(1, tagValue.Length - 2);
						// Return the value we found
						return tagValue;
					}
				}
				tagPos++;
			}
			return "";
		}
		/// <summary>
		/// A missing, empty or unparsable value gives 0.
		/// </summary>
		public int GetIntTagValue(string sectionName, string valueName)
		{
			string tagValue = GetTagValue(sectionName, valueName);
			if(String.IsNullOrEmpty(tagValue))
				return 0;
			try
			{
				return int.Parse(tagValue);
			} catch{return 0;}
		}
		private string[] lines;
	}
}
