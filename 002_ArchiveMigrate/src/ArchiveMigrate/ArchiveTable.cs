using System;

namespace ArchiveMigrate
{
	public class archField
	{
		public string name = "";
		public int fieldType;
		public int maxLen;
		public int size;
		public int offset;
	}

	public class archTable
	{
		public string name = "";
		public int fieldCount;
		public archField[] fields;
		public archTable(string tableName)
		{
			name = tableName;
		}
		/// <summary>
		/// The index in this list is the stored type code, so entries must keep their order. For
		/// example, "String" gives 9. Any unmatched name, including empty, gives 0.
		/// </summary>
		public int GetFieldType(string s)
		{
			string[] strConv = new string[] {	"unknown" , "integer", "int32", "int16", "int8",
												"byte" , "word", "dword", "floating_point", "string",
												"date" , "time", "blob", "currency", "ascii" , "utf8"};
			for(int i = 0; i < strConv.Length; i++)
				if(strConv[i].Equals(s, StringComparison.CurrentCultureIgnoreCase))
					return i;
			return 0;
		}
		public bool LoadFromIni(IniParser iniFile, int tablePos)
		{
			string sectionName = String.Format("TABLE{0}", tablePos);
			// Get the table name
			name = iniFile.GetTagValue(sectionName, "name");
			// If we don't have a table name, we failed somewhere
			if(String.IsNullOrEmpty(name))
				return false;
			// Get the number of fields
			fieldCount = int.Parse(iniFile.GetTagValue(sectionName, "numFields"));
			// There must be at least one
			if(fieldCount < 1)
				return false;
			// Allocate the arrays
			fields = new archField[fieldCount];
			// Get the info on each field
			int curOffset = 0;
			// Field keys are numbered from 1. Fields are packed back to back in the order listed,
			// so sizes 4 and 10 give offsets 0 and 4.
			for(int i = 0; i < fieldCount; i++)
			{
				// Allocate the field
				fields[i] = new archField();
				// Get the field name
				fields[i].name = iniFile.GetTagValue(sectionName, String.Format("Field{0}Name", i + 1));
				// Get the field type, and convert to an integer
				fields[i].fieldType = GetFieldType(iniFile.GetTagValue(sectionName, String.Format("Field{0}Type", i + 1)));
				// Get the field maximum length
				fields[i].maxLen = iniFile.GetIntTagValue(sectionName, String.Format("Field{0}MaxLen", i + 1));
				// Get the size of the field (in bytes)
				fields[i].size = iniFile.GetIntTagValue(sectionName, String.Format("Field{0}Size", i + 1));
				// Set this field's offset
				fields[i].offset = curOffset;
				// The offset of the next field will be this one's offset plus its size
				curOffset += fields[i].size;
			}
			// If no failures have occurred, return success			
			return true;
		}
		public archTable(IniParser iniFile, int tablePos)
		{
			LoadFromIni(iniFile, tablePos);
		}
	}
}
