/*
 * Writes each table's field layout from an INI file to a log file, reusing one archTable that is
 * loaded position by position.
 */
using System;

namespace ArchiveMigrate
{
	public class Program
	{
		public static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				Console.WriteLine("Usage: ArchiveMigrate <ini file> <log file>");
				return 1;
			}
			Log log = new Log(args[1]);
			IniParser iniFile = new IniParser(args[0]);
			archTable table = new archTable("");
			// Positions start at 1, and the first position for which LoadFromIni returns false
			// ends the loop, so no later table is logged.
			for(int tablePos = 1; table.LoadFromIni(iniFile, tablePos); tablePos++)
			{
				log.Append(String.Format("Table {0}: {1} fields", table.name, table.fieldCount));
				foreach(archField field in table.fields)
					log.Append(String.Format("Field {0}: type {1}, maxLen {2}, size {3}, offset {4}",
						field.name, field.fieldType, field.maxLen, field.size, field.offset));
			}
			return 0;
		}
	}
}
