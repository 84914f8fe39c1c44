/*
 * Checks the ArchiveMigrate tool as a whole and in parts. Program.Main reads an INI of table
 * layouts and writes one log line per table and one per field. archTable.LoadFromIni, GetFieldType
 * and Log are exercised on the inputs they refuse. Each test writes its own temp files.
 */
using System;
using System.IO;
using System.Linq;
using ArchiveMigrate;
using Xunit;

namespace DbAudit.Tests
{
    public class ArchiveMigrateTests
    {
        [Fact]
        public void StartLogsEveryTableLayoutOfTheIni()
        {
            string ini = Path.GetTempFileName();
            string log = Path.GetTempFileName();
            File.WriteAllLines(ini, new[]
            {
                "[TABLE1]", "name = \"Orders\"", "numFields = 3",
                "Field1Name = \"OrderId\"", "Field1Type = Integer", "Field1MaxLen = 10", "Field1Size = 4",
                "Field2Name=Customer", "Field2Type=STRING", "Field2MaxLen=40", "Field2Size=41",
                "Field3Name=Placed", "Field3Type=date", "Field3Size=8",
                "[TABLE2]", "name=Lines", "numFields=1", "Field1Name=Amount", "Field1Type=Currency", "Field1Size=8"
            });

            Assert.Equal(0, ArchiveMigrate.Program.Main(new[] { ini, log }));

            // Offsets are running sums of the sizes within a table: 0, then 0+4=4, then 4+41=45,
            // and they restart at 0 for Lines. Quoted or spaced values read like bare ones, type
            // names match in any case, and a missing MaxLen gives 0. Each log line is cut after
            // its " : " before comparing.
            Assert.Equal(new[]
            {
                "Table Orders: 3 fields",
                "Field OrderId: type 1, maxLen 10, size 4, offset 0",
                "Field Customer: type 9, maxLen 40, size 41, offset 4",
                "Field Placed: type 10, maxLen 0, size 8, offset 45",
                "Table Lines: 1 fields",
                "Field Amount: type 13, maxLen 0, size 8, offset 0"
            }, File.ReadAllLines(log).Select(line => line.Substring(line.IndexOf(" : ") + 3)));
            File.Delete(ini);
            File.Delete(log);
        }

        [Fact]
        public void LayoutsAndLogKeepTheirRules()
        {
            string ini = Path.GetTempFileName();
            string log = Path.GetTempFileName();
            File.WriteAllLines(ini, new[] { "[TABLE1]", "numFields=1", "Field1Name=NoTable", "[TABLE2]", "name=Empty", "numFields=0" });
            IniParser iniFile = new IniParser(ini);

            // Table 1 has fields but no name, table 2 has a name but zero fields, and table 3 is
            // absent; each load gives false.
            Assert.False(new archTable("").LoadFromIni(iniFile, 1));
            Assert.False(new archTable("").LoadFromIni(iniFile, 2));
            Assert.False(new archTable("").LoadFromIni(iniFile, 3));
            // A type name outside the known set, such as decimal, maps to 0.
            Assert.Equal(0, new archTable("").GetFieldType("decimal"));
            // Main given only the INI path returns 1, against 0 with a log path.
            Assert.Equal(1, ArchiveMigrate.Program.Main(new[] { ini }));
            // A read-only log file makes the Log constructor throw InvalidOperationException; the
            // attribute is cleared again before the temp files are deleted.
            File.SetAttributes(log, FileAttributes.ReadOnly);
            Assert.Throws<InvalidOperationException>(() => new Log(log));
            File.SetAttributes(log, FileAttributes.Normal);
            File.Delete(ini);
            File.Delete(log);
        }
    }
}
