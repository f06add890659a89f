using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ReportScheduler.Tests
{
    public class ProgramTests
    {
        const string Users = "Assigned_to_person, Assigned_to_person_Email, Assigned_to_location, AssetStatus";
        static readonly string Here = AppContext.BaseDirectory;
        /// <summary>
        /// Root is the path up to the tests folder and Bin the build-output tail, so both builds
        /// come from the same configuration; for "/r/tests/T/bin/Debug/net8.0/", Root is "/r/" and
        /// Bin is "bin/Debug/net8.0/".
        /// </summary>
        static readonly string Root = Here[..Here.LastIndexOf("tests/")], Bin = Here[Here.LastIndexOf("bin/")..];

        // Makes a database from src/schema.sql and the rows given, has the SQL Server stand-in serve it,
        // runs the built program as its users do, and returns the database.
        static SqliteConnection Run(string rows, int runs = 1)
        {
            var file = Path.GetTempFileName();
            var db = new SqliteConnection("Data Source=" + file);
            db.Open();
            // The schema and the test's rows go in as one command text, so a failing insert fails
            // the test before any program runs.
            new SqliteCommand(File.ReadAllText(Root + "src/schema.sql") + rows, db).ExecuteNonQuery();
            using var server = Start(Root + "stubs/SqlServer/" + Bin + "SqlServer.dll", file);
            server.StandardOutput.ReadLine();
            for (int i = 0; i < runs; i++)
            {
                // Runs are sequential, and every run must exit with 0, even when one of its steps
                // fails.
                using var program = Start(Root + "src/" + Bin + "ReportScheduler.dll", "");
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
            }
            server.Kill();
            server.WaitForExit();
            return db;
        }

        static Process Start(string dll, string arg) =>
            Process.Start(new ProcessStartInfo("dotnet", [dll, arg]) { RedirectStandardOutput = true });

        static string Inventory(SqliteConnection db, string columns)
        {
            using var reader = new SqliteCommand($"select SerialNo, {columns} from pcv_AssetInventory order by SerialNo", db).ExecuteReader();
            var rows = "";
            while (reader.Read())
                rows += string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)) + ";";
            return rows;
        }

        [Fact]
        public void UpdateUserCopiesTheUserOntoTheRowWithTheSameSerial()
        {
            var db = Run("insert into pcv_AssetInventory(SerialNo) values('S1');" +
                "insert into ams_pcvassets values('S1','Ann','ann@x','Oslo'),('S2','Bob','bob@x','Rome');");
            // Only S1 exists in the inventory, so S2's user is not copied in as a new row.
            Assert.Equal("S1|Ann|ann@x|Oslo|;", Inventory(db, Users));
        }

        [Fact]
        public void UpdateUserNullClearsDevicesWhoseTermsAreNotAccepted()
        {
            var db = Run("insert into pcv_AssetInventory(SerialNo, Assigned_to_person) values('S1',null),('S2','Bob');" +
                "insert into ams_pcvassets values('S1','Ann','ann@x','Oslo');" +
                "insert into vMachine(agentGuid, SysSerialNumber) values('a1','S1'),('a2','S2');" +
                "insert into VMachCustFields(agentGuid, value06) values('a1','No'),('a2',null);");
            // S1, whose value06 is 'No', loses its person and email but keeps Oslo and becomes
            // In-Stock, while S2 stays as it was.
            Assert.Equal("S1|||Oslo|In-Stock;S2|Bob|||;", Inventory(db, Users));
        }

        [Fact]
        public void NewAssetInsertsAcceptedDevicesOnce()
        {
            var db = Run("insert into vMachine(agentGuid, SysSerialNumber) values('a1','S1'),('a2','S2');" +
                "insert into VMachCustFields(agentGuid, value02, value17, value06, value08, value09) values" +
                "('a1','2024-01','2027-01','I Accept','Ann','ann@x'),('a2','2024-01','','I Accept','Bob','bob@x');", 2);
            Assert.Equal("S1|2024-01|2024-01|Ann|ann@x|Assigned|1;",
                Inventory(db, "Purchase_Date, Date_Acquired, Assigned_to_person, Assigned_to_person_Email, AssetStatus, IsActive"));
        }

        [Fact]
        public void UpdateInventoryRefreshesRowsFromAgentStatus()
        {
            var db = Run("insert into pcv_AssetInventory(SerialNo, Purchase_Date) values('S1','2020-01'),('S3','2020-01');" +
                "insert into vMachine(agentGuid, SysSerialNumber) values('a2','S2');" +
                "insert into VMachCustFields(agentGuid, value02, value17, value06, value54) values" +
                "('a1','2024-01','2027-01',null,'HR'),('a2','2024-02','2027-02','I Accept','IT'),('a3','','2027-03',null,'HR');" +
                "insert into vAgents_AgentStatus(agentGuid, SysSerialNumber, osType, lastCheckinTime) values" +
                "('a1','S1','Win','2026-12-01'),('a2','S2','Mac','2026-12-02'),('a3','S3','Win','2026-12-03');");
            // S3 keeps its own Purchase_Date and gets no agent fields, though agent a3 reports
            // that serial.
            Assert.Equal("S1|2024-01|2027-01|Win|HR|2026-12-01;S2|2024-02|2027-02|Mac|IT|2026-12-02;S3|2020-01||||;",
                Inventory(db, "Purchase_Date, Warranty_Expiration_Date, OSCode, VSADepartment, VSALastCheckInTime"));
        }

        [Fact]
        public void AFailingStepLetsTheLaterStepsRun()
        {
            // Dropping ams_pcvassets makes the step that reads it fail; S1 is still cleared to
            // In-Stock, and S2 is still inserted with location NA.
            var db = Run("drop table ams_pcvassets;" +
                "insert into pcv_AssetInventory(SerialNo, Assigned_to_person) values('S1','Ann');" +
                "insert into vMachine(agentGuid, SysSerialNumber) values('a1','S1'),('a2','S2');" +
                "insert into VMachCustFields(agentGuid, value02, value17, value06) values('a1','2024-01','2027-01','No'),('a2','2024-01','2027-01','I Accept');");
            Assert.Equal("S1||||In-Stock;S2|||NA|Assigned;", Inventory(db, Users));
        }
    }
}
