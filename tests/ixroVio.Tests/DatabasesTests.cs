/*
 * Checks that each of the three host services builds its database on first use and that
 * CheckDatabase brings an older schema up to date. Each test starts a Host and runs SQL through a
 * datastore to remove or change tables, columns, indexes, data and status values. It then opens a
 * new service on the same Spec, so that service's CheckDatabase sees the altered database, and
 * reads the schema and data back. The last two tests cover the shared database under CommonDB and
 * ConnectionIsValid against a server that cannot be reached.
 */
using System;
using System.IO;
using ILVSLib;
using Xunit;

namespace ixroVio.Tests
{
    public class DatabasesTests
    {
        [Fact]
        public void UsersDatabaseIsCreatedAndAnOlderOneUpgraded()
        {
            var host = new Host();
            Assert.True(host.Users.Datastore.TableExists("alcUserSettings"));
            // Statements are separated by "GO" and a newline. The script removes ULFlag and four
            // settings and group tables, and recreates alcAMUsers with UserId as nvarchar(50), so
            // the upgrade has a column to widen.
            host.Users.Datastore.ExecMultipleScripts(
                "Alter Table alcUL Drop Column ULFlag GO\nDrop Table alcGroups GO\nDrop Table alcSettingCodes GO\nDrop Table alcUserGroups GO\nDrop Table alcUserSettings GO\n" +
                "Drop Table alcAMUsers GO\nCreate Table alcAMUsers (UserGID [uniqueidentifier], UserId [nvarchar](50) NOT NULL, Name [nvarchar](256))");

            // A new service on the same Spec runs its own CheckDatabase against the database
            // changed above.
            var users = new bririzoServerApplicationManagementHostServices(host.Spec);
            users.CheckDatabase();

            users.Datastore.ClearSchemaTables();
            Assert.True(users.Datastore.ColumnExists("alcUL", "ULFlag"));
            Assert.True(users.Datastore.TableExists("alcGroups"));
            Assert.True(users.Datastore.TableExists("alcUserSettings"));
            // UserId was recreated above with 50 characters; after the upgrade it must be 256.
            Assert.Equal(256, users.Datastore.Column("alcAMUsers", "UserId")["CHARACTER_MAXIMUM_LENGTH"]);
        }

        [Fact]
        public void LibraryDatabaseIsCreatedWithItsDataAndAnOlderOneUpgraded()
        {
            var host = new Host();
            // A new library database holds two unit aliases; once the table is dropped below, the
            // upgrade must fill it with two again.
            Assert.Equal(2L, Host.Scalar(host.Library.Datastore, "Select count(*) From alcLIBUnitAliases"));
            host.Library.Datastore.ExecMultipleScripts(
                "Drop Table alcLIBUnitAliases GO\nDrop Table alcLIBDocSpecs GO\n" +
                "Alter Table alcLIBMeasurementsParams Drop Column MPDescr GO\nAlter Table alcLIBMeasurements Drop Column MSRMNTIsVisible GO\n" +
                "Insert Into alcLIBMeasurementsParams (MPGID, MPDescrEN) Values (NEWID(), 'Length') GO\n" +
                "Insert Into alcLIBMeasurements (MSRMNTGID, MSRMNTLocal) Values (NEWID(), 'en')");

            var library = new bririzoServerLibHostServices(host.Spec);
            library.CheckDatabase();

            Assert.Equal(2L, Host.Scalar(library.Datastore, "Select count(*) From alcLIBUnitAliases"));
            Assert.True(library.Datastore.TableExists("alcLIBDocSpecs"));
            // MPDescr was dropped and the row only has MPDescrEN = 'Length', so the column the
            // upgrade adds back is expected to carry that text. Likewise MSRMNTIsVisible, added
            // back, must be 1 on the existing row.
            Assert.Equal("Length", Host.Scalar(library.Datastore, "Select MPDescr From alcLIBMeasurementsParams"));
            Assert.Equal(1L, Convert.ToInt64(Host.Scalar(library.Datastore, "Select MSRMNTIsVisible From alcLIBMeasurements")));
        }

        [Fact]
        public void ProjectsDatabaseIsCreatedCurrentAndAnOlderOneUpgradedOnce()
        {
            var host = new Host();
            // A new projects database reports DBSVersion "1.015"; the script below sets the status
            // back to '1.003' with DBSVersionV2 1 and undoes three schema steps.
            Assert.Equal("1.015", Host.Scalar(host.Projects.Datastore, "Select DBSVersion From alcDBStatus"));
            host.Projects.Datastore.ExecMultipleScripts(
                "Alter Table alcPMMeasurementInstances Drop Column MIParamsUsed GO\n" +
                "Alter Table alcPMMeasurements Add MSRMNTLRGID [uniqueidentifier] GO\n" +
                "Drop Index alcPMMsrmntRebarElements_I01 GO\n" +
                "Update alcDBStatus Set DBSVersion = '1.003', DBSVersionV2 = 1 GO\n" +
                "Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTUnit) Values (NEWID(), NEWID(), 'LF')");

            var projects = new bririzoServerProjectsHostServices(host.Spec);
            projects.CheckDatabase();
            // The unit is reset to 'LF' and the database checked again. A database that is already
            // current must not be upgraded a second time, so the final assert still finds 'LF'.
            projects.Datastore.ExecScript("Update alcPMMeasurements Set MSRMNTUnit = 'LF'");
            projects.CheckDatabase();

            Assert.True(projects.Datastore.ColumnExists("alcPMMeasurementInstances", "MIParamsUsed"));
            Assert.False(projects.Datastore.ColumnExists("alcPMMeasurements", "MSRMNTLRGID"));
            // The index is looked up by name in sqlite_master, and exactly one such entry must
            // exist again.
            Assert.Equal(1L, Host.Scalar(projects.Datastore, "Select count(*) From sqlite_master Where name = 'alcPMMsrmntRebarElements_I01'"));
            Assert.Equal("1.015", Host.Scalar(projects.Datastore, "Select DBSVersion From alcDBStatus"));
            Assert.Equal(2L, Convert.ToInt64(Host.Scalar(projects.Datastore, "Select DBSVersionV2 From alcDBStatus")));
            Assert.Equal("LF", Host.Scalar(projects.Datastore, "Select MSRMNTUnit From alcPMMeasurements"));
        }

        [Fact]
        public void WithCommonDBAllThreeLiveInTheSpecsDatabase()
        {
            // With CommonDB set, the three services are expected to share the database named in
            // Spec.
            var host = new Host(commonDB: true);
            host.Users.CheckDatabase();
            host.Library.CheckDatabase();
            host.Projects.CheckDatabase();

            Assert.True(host.Projects.Datastore.TableExists("alcAMUsers"));
            Assert.True(host.Projects.Datastore.TableExists("alcLIBUnitAliases"));
            // FileOf is given "x" only to find the folder where the server keeps database files. A
            // single file there means no separate users or library database was created.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(SqlServerStandIn.SqlServer.FileOf(host.Spec.ServerName, "x"))));
        }

        [Fact]
        public void ConnectionIsValidOnlyWhenTheDatabaseOpens()
        {
            var host = new Host();
            Assert.True(host.Projects.ConnectionIsValid());

            // Points the spec at an address where no database can open.
            host.Spec.ServerName = "127.0.0.1,1";
            // The answer is queued before the call because the failed connection is expected to
            // show a dialog with an OK button. Host.Answer's timer presses that button while the
            // call waits.
            Host.Answer(Host.Press("OK"));
            Assert.False(new bririzoServerProjectsHostServices(host.Spec).ConnectionIsValid());
        }
    }
}
