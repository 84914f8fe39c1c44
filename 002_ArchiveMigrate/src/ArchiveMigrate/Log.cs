/*
 * Appends timestamped lines to a text log file, creating it on construction and throwing if it is
 * marked read-only.
 */
using System;
using System.IO;

namespace ArchiveMigrate {
	public class Log
	{
		public Log(string logName)
		{
			// Get filename
			name = logName;
			// Create file if it doesn't exist already
			if(!File.Exists(logName))
				File.Create(logName).Close();
			// Check it is writable
			if((File.GetAttributes(logName) & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
				throw new InvalidOperationException("Logfile cannot be read-only");
		}
		public bool Append(string txt)
		{
			StreamWriter writer;
			try{
				// Opening and closing the file on each call keeps no handle between writes, and
				// any exception in this block makes Append return false instead of throwing.
				writer = File.AppendText(name);
				writer.WriteLine(DateTime.Now.ToString() +  " : " + txt);
				writer.Close();
			} catch { return false;}
			return true;
		}
		string name = "";
	}
}
