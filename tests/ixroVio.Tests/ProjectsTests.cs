/*
 * Exercises the projects service on a database with one project, P1. The constructor gives P1 one
 * work package and one measurement linked to it with a value of 2.5. The tests cover project
 * setup, choosing, deleting and duplicating projects, code and drawing lookups, template
 * parameters, the WBS measurements tree and saving measurement work packages. Where the service
 * shows dialogs, Host.Answer is called first with the items to pick or buttons to press, in the
 * order the dialogs appear.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using ILStandardLIB;
using Xunit;

namespace ixroVio.Tests
{
    public class ProjectsTests
    {
        readonly Host host = new Host();
        readonly Guid proj = Guid.NewGuid();
        readonly string wp = Guid.NewGuid().ToString(), msrmnt = Guid.NewGuid().ToString();

        bririzoServerProjectsHostServices Projects { get { return host.Projects; } }

        /// <summary>
        /// Fills {0}, {1}… in sql from args before querying, so GIDs appear in their default
        /// hyphenated form.
        /// </summary>
        object Scalar(string sql, params object[] args)
        {
            return Host.Scalar(Projects.Datastore, String.Format(sql, args));
        }

        /// <summary>A new project P1 with a work package measured by one measurement of the owner, as the host writes them.</summary>
        public ProjectsTests()
        {
            // Writes project P1 with title "First". Later calls such as LoadTemplateParams act on
            // the project set up last.
            Projects.SetupNewProject(proj, "p1.dwg", "P1", "First", null);
            // The measurement row below is written with this owner GID.
            Projects.MSRMNTOwnerGID = Guid.NewGuid().ToString();
            // Placeholders are {0} project, {1} work package, {2} measurement and {3} owner. The
            // work package gets a tree node of type '02' directly under the project root, and
            // alcPMMeasurementWPs links the measurement to it with Value 2.5.
            Projects.Datastore.ExecMultipleScripts(String.Format(
                "Insert Into alcTMTrees (ObjGID, ObjType, ObjParentGID, ObjTreeRootGID, ObjPos) Values ('{1}', '02', '{0}', '{0}', 1) GO\n" +
                "Insert Into alcPMWP (WPGID, WPProjGID, WPDescr, WPCode) Values ('{1}', '{0}', 'Concrete', 'C1') GO\n" +
                "Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTOwnerGID, MSRMNTDescr, MSRMNTUnit) Values ('{2}', '{0}', '{3}', 'Slab', 'm3') GO\n" +
                "Insert Into alcPMMeasurementWPs (ProjGID, MSRMNTGID, WPGID, Value) Values ('{0}', '{2}', '{1}', 2.5)",
                proj, wp, msrmnt, Projects.MSRMNTOwnerGID));
        }

        [Fact]
        public void SetupNewProjectWritesTheProjectItsRootAndFirstFolder()
        {
            Assert.Equal("First", Scalar("Select ProjTitle From alcPMProjects Where ProjGID = '{0}' and ProjCode = 'P1'", proj));
            // The project's own tree node is its root: ObjGID and ObjTreeRootGID are both the
            // project GID.
            Assert.Equal("A001", Scalar("Select ObjType From alcTMTrees Where ObjGID = '{0}' and ObjTreeRootGID = '{0}'", proj));
            Assert.Equal("FLDR", Scalar("Select ObjType From alcTMTreesEx Where ObjParentGID = '{0}' and ObjGID In (Select FLDRGID From alcPMFolders)", proj));
            Assert.Equal(proj, Projects.WBSRootGID);
            // GetGroupParent(null) falls back to the project root.
            Assert.Equal(proj.ToString(), Projects.GetGroupParent(null));
        }

        [Fact]
        public void SelectProjectReturnsAGidAtOnceOrTheProjectChosen()
        {
            Guid other = Guid.NewGuid();
            // A GID passed as text is returned at once, without a dialog.
            Assert.Equal(other, Projects.SelectProject(Guid.Empty, other.ToString()));

            // Without a GID a project list opens. Picking P1 and pressing OK returns its GID,
            // while Cancel returns Guid.Empty.
            Host.Answer(Host.Pick("P1"));
            Assert.Equal(proj, Projects.SelectProject(Guid.Empty));

            Host.Answer(Host.Press("Cancel"));
            Assert.Equal(Guid.Empty, Projects.SelectProject(Guid.Empty));
        }

        [Fact]
        public void DeleteProjectRefusesTheOpenOrOneInUseAndDeletesAfterTwoYes()
        {
            Guid second = Guid.NewGuid();
            Projects.SetupNewProject(second, "p2.dwg", "P2", "Second", null);

            // The argument is the open project. Choosing that project is refused with a message
            // answered by OK, and Guid.Empty comes back.
            Host.Answer(Host.Pick("P1"), Host.Press("OK"));
            Assert.Equal(Guid.Empty, Projects.DeleteProject(proj.ToString()));

            // A project marked in use is refused the same way; logging out then clears the mark
            // for the next steps.
            host.Users.MarkObjectInUse(DataItem.Project, second.ToString());
            Host.Answer(Host.Pick("P2"), Host.Press("OK"));
            Assert.Equal(Guid.Empty, Projects.DeleteProject(proj.ToString()));
            host.Users.UserLogout();

            // Deletion asks twice. Answering No to the second question deletes nothing, so both
            // projects remain.
            Host.Answer(Host.Pick("P2"), Host.Press("Yes"), Host.Press("No"));
            Assert.Equal(Guid.Empty, Projects.DeleteProject(proj.ToString()));
            Assert.Equal(2L, Scalar("Select count(*) From alcPMProjects"));

            Host.Answer(Host.Pick("P2"), Host.Press("Yes"), Host.Press("Yes"));
            // Two Yes answers delete P2, return its GID and remove its tree rows.
            Assert.Equal(second, Projects.DeleteProject(proj.ToString()));
            Assert.Equal(proj.ToString(), Scalar("Select ProjGID From alcPMProjects"));
            Assert.Equal(0L, Scalar("Select count(*) From alcTMTreesEx Where ObjTreeRootGID = '{0}'", second));
        }

        [Fact]
        public void DuplicateProjectCopiesEveryTableUnderANewGidAndAFreeCode()
        {
            // No flag is pending before the duplicate; afterwards ReturnFlagToHost reports
            // "RefreshWPs=1".
            Assert.Equal("", Projects.ReturnFlagToHost());

            Projects.DuplicateProject(Guid.Empty, Guid.Empty, proj, "P1", null);

            // P1 is taken, so the copy is expected under the code "P1 (2)".
            Guid copy = Projects.ProjCodeId("P1 (2)");
            Assert.NotEqual(Guid.Empty, copy);
            // For each table in DBProjectInfo, the copy must have as many rows under that table's
            // ProjIdField as the source.
            foreach (DBProjectTable table in ProjectsService.DBProjectInfo.DBTables)
                Assert.Equal(Scalar("Select count(*) From {0} Where {1} = '{2}'", table.TblName, table.ProjIdField, proj),
                    Scalar("Select count(*) From {0} Where {1} = '{2}'", table.TblName, table.ProjIdField, copy));
            Assert.Equal(2.5, Scalar("Select Value From alcPMMeasurementWPs Where ProjGID = '{0}'", copy));
            Assert.Equal("P1", Scalar("Select ProjCode From alcPMProjects Where ProjGID = '{0}'", proj));
            Assert.Equal("RefreshWPs=1", Projects.ReturnFlagToHost());
        }

        [Fact]
        public void ProjectCodesAreLookedUpAmongTheOtherProjects()
        {
            // The lookup leaves out the project given as first argument. P1 is that project's own
            // code, so it is not reported, but it is reported for any other GID.
            Assert.False(Projects.ProjCodeExists(proj, "P1"));
            Assert.True(Projects.ProjCodeExists(Guid.NewGuid(), "P1"));
            Assert.Equal(proj, Projects.ProjCodeId("P1"));
            // An unused code gives Guid.Empty.
            Assert.Equal(Guid.Empty, Projects.ProjCodeId("P9"));
        }

        [Fact]
        public void UpdateProjectFlagsWritesTheFlags()
        {
            Projects.UpdateProjectFlags(proj.ToString(), "Locked=1");

            Assert.Equal("Locked=1", Scalar("Select ProjFlags From alcPMProjects Where ProjGID = '{0}'", proj));
        }

        [Fact]
        public void DrawingExistsInProjectFindsAnotherDrawingOfTheTitle()
        {
            string drawing = Guid.NewGuid().ToString();
            Projects.Datastore.ExecMultipleScripts(String.Format(
                "Insert Into alcPMDrawings (DRNGGID, DRNGProjGID, DRNGTitle) Values ('{0}', '{1}', 'Ground floor') GO\n" +
                "Insert Into alcPMDrawings (DRNGGID, DRNGProjGID, DRNGTitle) Values (NEWID(), NEWID(), 'Roof')", drawing, proj));

            // True only when another drawing of the current project has that title. The drawing
            // itself does not count, and neither does 'Roof', which belongs to a different
            // project.
            Assert.True(Projects.DrawingExistsInProject(Guid.NewGuid().ToString(), "Ground floor"));
            Assert.False(Projects.DrawingExistsInProject(drawing, "Ground floor"));
            Assert.False(Projects.DrawingExistsInProject(Guid.NewGuid().ToString(), "Roof"));
        }

        [Fact]
        public void TemplateParamsAreKeptForEachProject()
        {
            Projects.SaveTemplateParams(new MemoryStream(new byte[] { 1, 2, 3 }));
            // Template parameters belong to the current project; once a second project is set up,
            // that project has none and null comes back.
            Assert.Equal(new byte[] { 1, 2, 3 }, Projects.LoadTemplateParams().ToArray());

            Projects.SetupNewProject(Guid.NewGuid(), "p2.dwg", "P2", "Second", null);
            Assert.Null(Projects.LoadTemplateParams());
        }

        [Fact]
        public void TheWbsTreeListsWorkPackagesWithTheirSumsAndMeasurements()
        {
            // Without a measurement GID the tree holds one row per work package, with its linked
            // values summed in Qnt (here one link of 2.5). Under each work package is a
            // measurement row carrying the measurement's description in WPDescr.
            DataTable dt = Projects.LoadWBSMeasurementsTree(Guid.Empty, null);

            Assert.Equal(2.5, Convert.ToDouble(dt.Select("WPGID = '" + wp + "'").Single()["Qnt"]));
            DataRow measurement = dt.Select("ObjParentGID = '" + wp + "'").Single();
            Assert.Equal("Slab", measurement["WPDescr"]);
            Assert.Equal(msrmnt, measurement["MSRMNTGID"]);
            // Qnt stays editable while WPCode is read-only.
            Assert.False(dt.Columns["Qnt"].ReadOnly);
            Assert.True(dt.Columns["WPCode"].ReadOnly);

            // Given a measurement GID, only that measurement's lines come back: one row under the
            // work package.
            DataTable lines = Projects.LoadWBSMeasurementsTree(Guid.Empty, msrmnt);
            Assert.Equal(wp, lines.Rows.Cast<DataRow>().Single()["ObjParentGID"]);
        }

        [Fact]
        public void OnlyRowsBelowTheProjectRootMoveLeft()
        {
            DataTable dt = Projects.LoadWBSMeasurementsTree(Guid.Empty, null);

            // A work package directly under the project root cannot move left. The measurement row
            // below it, found by its WPGID value, can. An unknown GID cannot.
            Assert.False(Projects.AllowMoveLeft(dt, wp));
            Assert.True(Projects.AllowMoveLeft(dt, dt.Select("ObjParentGID = '" + wp + "'").Single()["WPGID"]));
            Assert.False(Projects.AllowMoveLeft(dt, Guid.NewGuid()));
        }

        [Fact]
        public void MeasurementWorkPackagesAreSavedAndOneOutsideTheTreeRefused()
        {
            string wp2 = Guid.NewGuid().ToString();
            // A second work-package node under the project, so a line pointing at it passes the
            // tree check.
            Projects.Datastore.ExecScript(String.Format("Insert Into alcTMTrees (ObjGID, ObjType, ObjParentGID, ObjTreeRootGID) Values ('{0}', '02', '{1}', '{1}')", wp2, proj));
            DataTable dt = Projects.Datastore.CreateAndLoadDatatable("WPs", "Select * From alcPMMeasurementWPs");
            dt.Rows[0]["Value"] = 4.0;
            // The added line links the same measurement to wp2 with Value 1.0, so the saved total
            // is 4.0 + 1.0 = 5.0.
            dt.Rows.Add(proj.ToString(), msrmnt, wp2, "", 1.0, 0);
            Projects.SaveMeasurementWPs(Guid.Empty, dt, null, null);
            Assert.Equal(5.0, Scalar("Select Sum(Value) From alcPMMeasurementWPs"));

            dt.Rows[1].Delete();
            dt.Rows[0]["WPGID"] = Guid.NewGuid().ToString();
            // A WPGID with no tree node is refused with MeasurementWorkItemNotFound and nothing is
            // written: the total stays 5.0 and the pending delete is not applied.
            Exception e = Assert.Throws<Exception>(() => Projects.SaveMeasurementWPs(Guid.Empty, dt, null, null));
            Assert.Equal(ilStandardLIB.RsrcMngr.GetStrRsrc("MeasurementWorkItemNotFound"), e.Message);
            Assert.Equal(5.0, Scalar("Select Sum(Value) From alcPMMeasurementWPs"));

            dt.Rows[0]["WPGID"] = wp;
            // With the GID restored, the same table is saved again. It still carries the earlier
            // delete, so only the wp line with 4.0 remains.
            Projects.SaveMeasurementWPs(Guid.Empty, dt, null, null);
            Assert.Equal(4.0, Scalar("Select Sum(Value) From alcPMMeasurementWPs Where WPGID = '{0}'", wp));
            Assert.Equal(1L, Scalar("Select count(*) From alcPMMeasurementWPs"));
        }
    }
}
