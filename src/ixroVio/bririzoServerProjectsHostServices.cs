/*
 * Provides the server-side projects service on SQL Server: it creates and upgrades the projects
 * database, and loads, saves, selects, deletes and duplicates projects and their measurement and
 * work-item data. Everything goes through the lazily built Datastore property, whose first access
 * creates the database and runs the full creation script if needed. Upgrades then run from
 * CheckDB: two one-off steps, then the versioned steps that SetDBUpdateInfo lists by index. A
 * static flag shared by all instances makes those checks run once per process when CheckDBAtStart
 * is set. Most queries are filtered on the current ProjGID, so SetProjGID or project selection
 * must come first.
 */
namespace ixroVio
{
    #region Namespaces

    using HostServices;
    using ILVSLib;
    using ILVSLib.Datastores;
    using ILStandardLIB;
    using DevExpress.XtraEditors;
    using System;
    using System.Windows.Forms;
    using System.Data;

    #endregion

    public class bririzoServerProjectsHostServices : ProjectsService
    {
        /// <summary>
        /// Static, so once any instance finishes a check, every instance skips it while
        /// CheckDBAtStart is true. It is set only after a check completes without throwing.
        /// </summary>
        private static bool m_CheckDBDone;

        #region Constructor
        public bririzoServerProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }
        #endregion


        #region Properties

        /// <summary>
        /// Always true for this server service.
        /// </summary>
        public override bool AllowScriptSave
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Fixed to Server mode for every instance.
        /// </summary>
        protected override ApplicationMode AppMode
        {
            get
            {
                return ApplicationMode.Server;
            }
        }

        #region Data Base

        /// <summary>
        /// Gets the script that creates the projects database.
        /// </summary>
        protected override string DBScript
        {
            get
            {
                // The full creation script is a string resource keyed by
                // ProjectsService.ProjectsDB. Upgrade steps cut single statements out of it with
                // GetScriptPart, so its section headers must keep matching the search strings used
                // below.
                return (string)bririzoServerCommon.ResourceManager.GetObject(ProjectsService.ProjectsDB);
            }
        }
        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Works on the passed-in datastore rather than the Datastore property, so it can run while
        /// that property is still building it. It always returns true; failures come out as
        /// exceptions from the datastore calls.
        /// </summary>
        public override bool InitializeProjectsDatabase(Datastore dstr)
        {
            // The database name is read from the "Initial catalog" token of the connection string,
            // where tokens are split on ";".
            if (!dstr.DBExists(ilLIB.ReadToken("Initial catalog", dstr.conString, ";")))
                dstr.CreateDB();

            // The alcDBStatus table marks a database that has already been scripted, so the full
            // script runs only on a fresh or empty database.
            if (!dstr.TableExists("alcDBStatus"))
            {
                dstr.ExecMultipleScripts(DBScript);
                // The cached schema info is cleared after the script runs, so later TableExists
                // and ColumnExists calls see the new tables.
                Datastore.ClearSchemaTables();
                DBCreated(dstr);
            }
            return true;
        }

        /// <summary>
        /// Checks if the database is up to date and performs updates if needed.
        /// </summary>
        protected override void CheckDBV2()
        {
            // Skips only when both start-up checking is on and a check already ran; with
            // CheckDBAtStart off, the base check runs on every call.
            if (ProjectsService.CheckDBAtStart && m_CheckDBDone)
                return;

            base.CheckDBV2();
            m_CheckDBDone = true;
        }

        /// <summary>
        /// Checks if the database is up to date and performs updates if needed.
        /// </summary>
        protected bool bririzoDBVer001To002()
        {
            // Returns false when alcPMMeasurementInstances already exists, which marks a database
            // past this step. CheckDB uses the result to decide whether to clear the schema cache.
            if (Datastore.TableExists("alcPMMeasurementInstances"))
                return false;

            // Each GetScriptPart call takes the text from the named CREATE TABLE header up to the
            // next "GO" in DBScript, so this runs just that one statement.
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMeasurementInstances]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMeasurementFigureAnalysis]", "GO"), null);
            Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTParamsDef] [ntext]");
            Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTCoef] [float]");
            Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTAnalysisInTriangles] [smallint]");
            Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTCustomMeasurementGID] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'");
            // Runs while MSRMNTLRGID still exists, before the drop below, and after the new
            // measurement columns have been added.
            ilLIB.ApplicationGlobalObject.PassDataFromLayerToMeasurement(dsSpec);
            // The constraint on the column is dropped first, because SQL Server will not drop a
            // column that a constraint still depends on.
            Datastore.DropFieldConstraint("alcPMMeasurements", "MSRMNTLRGID");
            Datastore.ExecScript("Alter Table alcPMMeasurements Drop Column MSRMNTLRGID");
            Datastore.ClearSchemaTables();
            return true;
        }

        /// <summary>
        /// Checks if the database is up to date and performs updates if needed.
        /// </summary>
        protected bool bririzoDBVer002To003()
        {
            // Returns true only when it actually dropped the leftover MSRMNTLRGID column; if the
            // column is gone, it changes nothing.
            if (!Datastore.ColumnExists("alcPMMeasurements", "MSRMNTLRGID"))
                return false;

            Datastore.DropFieldConstraint("alcPMMeasurements", "MSRMNTLRGID");
            Datastore.ExecScript("Alter Table alcPMMeasurements Drop Column MSRMNTLRGID");
            return true;
        }

        #region Version 1 DB updates
        /// <summary>
        /// Left empty, but it still fills the first slot of bririzoDBUpdateMethods, so each method
        /// stays at the same index as its entry in DBVersions.
        /// </summary>
        protected void bririzoDBVer1_002To1_003()
        {
        }

        /// <summary>
        /// This is db view from 1.3 to 1.4
        /// </summary>
        protected void bririzoDBVer1_003To1_004()
        {
            // Checking for the column first lets this step run again on an upgraded database
            // without failing.
            if (Datastore.ColumnExists("alcPMMeasurementInstances", "MIParamsUsed"))
                return;
            Datastore.ExecScript("Alter Table alcPMMeasurementInstances Add [MIParamsUsed] [ntext]");
            Datastore.ClearSchemaTables();
        }

        /// <summary>
        /// This is db view from 1.4 to 1.5
        /// </summary>
        protected void bririzoDBVer1_004To1_005()
        {
            // Only MIFormula is checked, and MIWPValue is dropped with it, so the step expects
            // both columns to exist together.
            if (!Datastore.ColumnExists("alcPMMeasurementInstances", "MIFormula"))
                return;
            Datastore.ExecScript("Alter Table alcPMMeasurementInstances Drop Column MIFormula");
            Datastore.ExecScript("Alter Table alcPMMeasurementInstances Drop Column MIWPValue");
            Datastore.ClearSchemaTables();
        }

        /// <summary>
        /// This is db view from 1.5 to 1.6
        /// </summary>
        protected void bririzoDBVer1_005To1_006()
        {
            // Adds a column that is at most 100 characters long; the guard makes a rerun do
            // nothing.
            if (Datastore.ColumnExists("alcPMMeasurementInstances", "MIDescr"))
                return;
            Datastore.ExecScript("Alter Table alcPMMeasurementInstances Add [MIDescr] [nvarchar](100)");
            Datastore.ClearSchemaTables();
        }


        /// <summary>
        /// This is db view from 1.6 to 1.7
        /// </summary>
        protected void bririzoDBVer1_006To1_007()
        {
            // The data work is left to UpdateMIDescr. It relies on the MIDescr column added by the
            // step before it.
            UpdateMIDescr();
        }

        /// <summary>
        /// This is db view from 1.7 to 1.8
        /// </summary>
        protected void bririzoDBVer1_007To1_008()
        {
            // Each column has its own guard, so a database that has only one of the two columns
            // gets just the missing one.
            if (!Datastore.ColumnExists("alcPMMeasurements", "MSRMNTUpdateDateTime"))
            {
                Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTUpdateDateTime] [Datetime]");
                Datastore.ClearSchemaTables();
            }

            if (!Datastore.ColumnExists("alcPMWP", "WPCode"))
            {
                Datastore.ExecScript("Alter Table alcPMWP Add [WPCode] [nvarchar](50)");
                Datastore.ClearSchemaTables();
            }
        }

        /// <summary>
        /// This is db view from 1.8 to 1.9
        /// </summary>
        protected void bririzoDBVer1_008To1_009()
        {
            // No guard is needed: it deletes any alcPMProjects row whose ProjGID has no matching
            // alcTMTrees.ObjGID, so a second run only removes projects that have since lost their
            // tree node.
            Datastore.ExecScript("Delete From alcPMProjects Where ProjGID Not In (Select ObjGID From alcTMTrees)");
        }

        /// <summary>
        /// This is db view from 1.9 to 1.10
        /// </summary>
        protected void bririzoDBVer1_009To1_010()
        {
            // The guard tests only for the table, so the constraint below is created only along
            // with a new table.
            if (Datastore.TableExists("alcPMMeasurementInstancesWPs"))
                return;
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMeasurementInstancesWPs]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "ALTERTABLE[dbo].[alcPMMeasurementInstancesWPs]ADDCONSTRAINT[alcPMMeasurementInstancesWPs_I01]", "GO"), null);
        }

        /// <summary>
        /// This is db view from 1.10 to 1.11
        /// </summary>
        protected void bririzoDBVer1_010To1_011()
        {
        }

        /// <summary>
        /// This is db view from 1.11 to 1.12
        /// </summary>
        protected void bririzoDBVer1_011To1_012()
        {
            // DRNGType is the last of the three columns added, so its presence is taken to mean
            // that all three exist.
            if (Datastore.ColumnExists("alcPMDrawings", "DRNGType"))
                return;

            Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGImportParams] [varbinary](max)");
            Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGAddedDate] [Datetime]");
            Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGType] [int]");
            // Runs after the new columns exist, since it fills drawing data into this schema.
            ilLIB.ApplicationGlobalObject.SetDrawingsTypes(dsSpec);
            Datastore.ClearSchemaTables();
        }

        /// <summary>
        /// This is db view from 1.12 to 1.13
        /// </summary>
        protected void bririzoDBVer1_012To1_013()
        {
            // The copy must come before the overwrite. For example, a type-0 measurement with
            // MSRMNTCoef 2.5 ends with MSRMNTNonDrngValue 2.5 and MSRMNTCoef 1; swapping the two
            // updates would copy the 1.
            if (Datastore.ColumnExists("alcPMMeasurements", "MSRMNTNonDrngValue"))
                return;

            Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTNonDrngValue] [float]");
            Datastore.ExecScript("Update alcPMMeasurements Set MSRMNTNonDrngValue = MSRMNTCoef Where MsrmntType = 0");
            Datastore.ExecScript("Update alcPMMeasurements Set MSRMNTCoef = 1 Where MsrmntType = 0");
            // Every existing alcPMMeasurementWPs row gets ConvertToWPUnit = 0, so none of them is
            // left null.
            Datastore.ExecScript("Alter Table alcPMMeasurementWPs Add [ConvertToWPUnit] [smallint]");
            Datastore.ExecScript("Update alcPMMeasurementWPs Set ConvertToWPUnit = 0");
            Datastore.ClearSchemaTables();
        }

        /// <summary>
        /// This is db view from 1.13 to 1.14
        /// </summary>
        protected void bririzoDBVer1_013To1_014()
        {
            // The table is dropped and rebuilt, not altered, so any rows in alcRTInfo are lost.
            // The RTProjGID guard keeps this to a single run.
            if (Datastore.ColumnExists("alcRTInfo", "RTProjGID"))
                return;

            Datastore.ExecScript("Drop Table alcRTInfo");
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcRTInfo]", "GO"));
            Datastore.ClearSchemaTables();
        }

        /// <summary>
        /// This is db view from 1.14 to 1.15
        /// </summary>
        protected void bririzoDBVer1_014To1_015()
        {
            // No guard is needed: once the units are renamed, the Where clauses match nothing on a
            // rerun.
            Datastore.ExecScript("Update alcPMMeasurements Set MSRMNTUnit = 'ft' Where MSRMNTUnit = 'LF'");
            Datastore.ExecScript("Update alcPMMeasurements Set MSRMNTUnit = 'sq ft' Where MSRMNTUnit = 'SF'");
        }
        #endregion
        /// <summary>
        /// Both arrays hold 13 entries and are paired by position. For example, index 0 pairs
        /// "1.003" with bririzoDBVer1_002To1_003 and index 12 pairs "1.015" with
        /// bririzoDBVer1_014To1_015. A new step needs an entry at the same index in each array.
        /// </summary>
        protected override void SetDBUpdateInfo()
        {
            DBVersions =
              new string[]
              {
            "1.003",
            "1.004",
            "1.005",
            "1.006",
            "1.007",
            "1.008",
            "1.009",
            "1.010",
            "1.011",
            "1.012",
            "1.013",
            "1.014",
            "1.015"
              };

            bririzoDBUpdateMethods =
              new bririzoDBUpdate[]
              {
            bririzoDBVer1_002To1_003,
            bririzoDBVer1_003To1_004,
            bririzoDBVer1_004To1_005,
            bririzoDBVer1_005To1_006,
            bririzoDBVer1_006To1_007,
            bririzoDBVer1_007To1_008,
            bririzoDBVer1_008To1_009,
            bririzoDBVer1_009To1_010,
            bririzoDBVer1_010To1_011,
            bririzoDBVer1_011To1_012,
            bririzoDBVer1_012To1_013,
            bririzoDBVer1_013To1_014,
            bririzoDBVer1_014To1_015
              };
        }

        /// <summary>
        /// Checks if the database is up to date and performs updates if needed.
        /// </summary>
        protected override void CheckDB()
        {
            // Shares the once-per-process flag with CheckDBV2.
            if (ProjectsService.CheckDBAtStart && m_CheckDBDone)
                return;

            // Guards against re-entry: a Datastore call made during the check that leads back here
            // returns at once instead of starting a nested check.
            if (CheckingDB)
                return;

            try
            {
                CheckingDB = true;

                // Each later step is written as call || changed so the call runs first and is
                // never skipped. If the first step returns true, the second and DBUpdate still
                // run, and changed stays true.
                bool changed = bririzoDBVer001To002();
                changed = bririzoDBVer002To003() || changed;
                changed = DBUpdate() || changed;

                if (changed)
                    Datastore.ClearSchemaTables();
            }
            finally
            {
                // Reset in finally so that a failed upgrade does not block later checks. The done
                // flag below is reached only when no exception was thrown.
                CheckingDB = false;
            }

            m_CheckDBDone = true;
        }
        #region Data Base

        #region ExecSQL
        /// <summary>
        /// Lazy: the first read builds a SQL Server datastore from dsSpec and initializes the
        /// database. The field is assigned before InitializeProjectsDatabase runs, so later reads
        /// reuse the same instance.
        /// </summary>
        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.SQLServer);
                    InitializeProjectsDatabase(m_Datastore);
                }

                return m_Datastore;
            }
        }

        string ConStr
        {
            get
            {
                return SQLServerDatastore.PrepareConnectionString(dsSpec);
            }
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal: null becomes an empty string and
        /// each ' is doubled. For example, it's becomes it''s.
        /// </summary>
        static string SqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        #endregion
        /// <summary>
        /// Builds one DELETE per table listed in DBProjectInfo, each keyed on that table's
        /// project-id column and ended with GO plus a newline. They all go to ExecMultipleScripts
        /// in a single call.
        /// </summary>
        void DoDeleteProject(string projId)
        {
            string script = "";

            foreach (DBProjectTable dbTable in ProjectsService.DBProjectInfo.DBTables)
                script += String.Format("Delete From {0} Where {1} = '{2}' GO ", dbTable.TblName, dbTable.ProjIdField, SqlText(projId)) + "\r\n";

            Datastore.ExecMultipleScripts(script);
        }
        #endregion
        /// <summary>
        /// Returns the GUID of the deleted project, or Guid.Empty if the user cancels, picks the
        /// open project, picks a project still in use, or declines either of the two confirmations.
        /// </summary>
        public override Guid DeleteProject(string openProjGID)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable("Projects", "Select * From alcPMProjects Order By ProjCode");

            using (ilSelFromDT sfrm =
              new ilSelFromDT
              (Guid.Empty,
              dt,
              dt.TableName + "Sel",
              "ProjCode,ProjTitle",
              "ProjGID",
              ilStandardLIB.RsrcMngr.GetStrRsrc("SelectProject"),
              null,
              "FN_ProjCode=" + ilStandardLIB.RsrcMngr.GetStrRsrc("ProjectCode") + ";" +
                "FN_ProjTitle=" + ilStandardLIB.RsrcMngr.GetStrRsrc("Title")))
            {
                if (sfrm.ShowDialog() == DialogResult.OK)
                {
                    // The open project is refused, and so is any project for which GetObjectUsage
                    // returns rows. Both cases show the same resource message.
                    if (ilLIB.IsEqual(openProjGID, sfrm.Res))
                    {
                        ilLIB.MsgBoxRsrc("DeletionOfOpenProjectNotAllowed");
                        return Guid.Empty;
                    }

                    DataTable prjProcesses = Services.GetObjectUsage(DataItem.Project, sfrm.Res);
                    if (prjProcesses.Rows.Count > 0)
                    {
                        ilLIB.MsgBoxRsrc("DeletionOfOpenProjectNotAllowed");
                        return Guid.Empty;
                    }

                    // The code for the warning text comes from the table already loaded for the
                    // dialog, so no second query is made.
                    DataRow[] rows = dt.Select("ProjGID = '" + sfrm.Res + "'", null);
                    string message = String.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("ProjectDeletionWarning"), rows[0]["ProjCode"].ToString());

                    if (XtraMessageBox.Show(message, ilStandardLIB.RsrcMngr.GetStrRsrc("DeleteProjectCaption"), MessageBoxButtons.YesNo) == DialogResult.No)
                        return Guid.Empty;

                    if (XtraMessageBox.Show(ilStandardLIB.RsrcMngr.GetStrRsrc("ConfirmDelete"), ilStandardLIB.RsrcMngr.GetStrRsrc("DeleteProjectCaption"), MessageBoxButtons.YesNo) == DialogResult.No)
                        return Guid.Empty;

                    try
                    {
                        // The wait cursor is reset in finally, so it is restored even if deleting
                        // throws.
                        Cursor.Current = Cursors.WaitCursor;

                        DoDeleteProject(sfrm.Res);
                        return new Guid(sfrm.Res);
                    }
                    finally
                    {
                        Cursor.Current = Cursors.Default;
                    }
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Returns the string w/ the flag variables to be passed from the server back to the host
        /// </summary>
        public override string ReturnFlagToHost()
        {
            // Empty unless fRefreshWPs is set, in which case the host receives "RefreshWPs=1".
            string res = "";

            if (fRefreshWPs)
                res = "RefreshWPs=1";

            return res;
        }

        public override bool AllowMoveLeft(DataTable dt, object CurRowWPGID)
        {
            // The row for the current work item is found by WPGID.
            DataRow[] rows = dt.Select(String.Format("(WPGID = '{0}')", CurRowWPGID));
            
            // Refuses when the row is missing or the WPGID is not unique in the table.
            if (rows.Length != 1)
                return false;
            
            // A work item whose parent is the project root is already at the top level, so it
            // cannot move further left.
            if (ilLIB.IsEqual(rows[0]["ObjParentGID"].ToString(), ProjGID))
                return false;

            return true;
        }

        /// <remarks>
        /// Checks if the projCode already exists in the project's DB
        /// </remarks>
        public override bool ProjCodeExists(Guid projGID, string projCode)
        {
            // The project's own GID is left out, so a project keeps its own code when it is
            // edited.
            DataTable dt = Datastore.CreateAndLoadDatatable("Proj", String.Format("Select ProjGID From alcPMProjects Where (ProjGID <> '{0}') and (ProjCode = N'{1}')", projGID, SqlText(projCode)));
            // True only when exactly one other project already has the code.
            return dt.Rows.Count == 1;
        }

        public override Guid ProjCodeId(string projCode)
        {
            // The DataTable is disposed after reading. If several projects share the code, the
            // first row returned wins.
            using (DataTable dt = Datastore.CreateAndLoadDatatable("Proj", String.Format("Select ProjGID From alcPMProjects Where (ProjCode = N'{0}')", SqlText(projCode))))
            {
                if (dt.Rows.Count >= 1)
                    return new Guid(dt.Rows[0]["ProjGID"].ToString());
            }

            return Guid.Empty;
        }

        public override void UpdateProjectFlags(string ProjGID, string ProjFlags)
        {
            Datastore.ExecScript(String.Format("Update alcPMProjects Set ProjFlags = '{0}' Where ProjGID = '{1}'", SqlText(ProjFlags), SqlText(ProjGID)));
        }


        /// <remarks>
        /// Checks if the drawing already exists in the project's DB - when a drawing is being imported into the project
        /// </remarks>
        public override bool DrawingExistsInProject(string DRNGGID, string DRNGTitle)
        {
            // Matches drawings with the same title in the current project, leaves out the drawing
            // itself by its GID, and counts only rows whose DRNGDrawingGID equals
            // Guid.Empty.ToString().
            string qry =
                String.Format(
                       "Select DRNGGID From alcPMDrawings Where (DRNGGID <> '{0}') " +
                                                        "and (DRNGTitle = '{1}') " +
                                                        "and (DRNGProjGID = '{2}') " +
                                                         "and (DRNGDrawingGID = '{3}')",
                       SqlText(DRNGGID),
                       DRNGTitle.Replace("'", "''"),
                       ProjGID,
                       Guid.Empty.ToString());

            DataTable dt = Datastore.CreateAndLoadDatatable("Drawings", qry);
            return dt.Rows.Count > 0;
        }

        #region Template Parameters

        /// <summary>
        /// Gets the stream containing the parameters associated with the project used to generate the measurement cuts
        /// </summary>
        public override System.IO.MemoryStream LoadTemplateParams()
        {
            // Reads and writes go through the same TemplateParamsCode key, so a saved stream is
            // the one loaded back.
            return LoadPMInfo(TemplateParamsCode);
        }

        /// <summary>
        /// Saves the stream containing the parameters associated with the project used to generate the measurement cuts
        /// </summary>
        public override void SaveTemplateParams(System.IO.MemoryStream ms)
        {
            SavePMInfo(ms, TemplateParamsCode);
        }

        public override bool ConnectionIsValid()
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // Reading Datastore here may build the datastore and create the database the first
                // time, so a failure in that step is also caught and reported as a connection
                // error.
                Datastore.CreateAndLoadDatatable("t", "Select * From alcDBStatus");
            }
            catch (Exception e)
            {
                Cursor.Current = Cursors.Default;
                XtraMessageBox.Show("Error connecting to data base \r\n" + e.Message);
                return false;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            return true;
        }
        #endregion

        #endregion

        #region HostServices.ProjectsService Overrides

        #region Select Project
        /// <summary>
        /// Selects a project
        /// </summary>
        public override Guid SelectProject(System.Guid operationId, string projSpec = null)
        {
            // A projSpec that is already a GUID is returned at once, with no query and no dialog.
            if (ilLIB.IsGuid(projSpec))
                return new Guid(projSpec);

            DataTable dt = Datastore.CreateAndLoadDatatable("Projects", "Select * From alcPMProjects Order by ProjCode");

            using (ilSelFromDT sfrm =
              new ilSelFromDT
              (Guid.Empty,
              dt,
              dt.TableName + "Sel",
              "ProjCode,ProjTitle",
              "ProjGID",
              ilStandardLIB.RsrcMngr.GetStrRsrc("SelectProject"),
              null,
              "FN_ProjCode=" + ilStandardLIB.RsrcMngr.GetStrRsrc("ProjectCode") + ";" +
                "FN_ProjTitle=" + ilStandardLIB.RsrcMngr.GetStrRsrc("Title")))
            {
                // Any result other than OK, such as cancel, falls through to Guid.Empty.
                if (sfrm.ShowDialog() == DialogResult.OK)
                    return new Guid(sfrm.Res);
            }

            return Guid.Empty;
        }
        #endregion

        #region Measurements
        /// <summary>
        /// A null prms loads the whole work-item tree with its measurements. Otherwise prms is
        /// taken as one measurement GID, and only that measurement's work-item links are returned
        /// as rows.
        /// </summary>
        public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null)
        {
            DataTable dt = null;

            if (prms == null)
                dt = LoadWBSMeasurementsTreeEx(operationId, prms, txn);
            else
            {
                // The project filters are added only when alcPMWP has WPProjGID, so the query also
                // runs on databases without that column.
                bool ColExsts = Datastore.ColumnExists("alcPMWP", "WPProjGID");

                string qry = "Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr, cast('' as nvarchar(10)) as WPUnit, cast('' as nvarchar(50)) as WPCode, " +
                            String.Format("cast (null as float) as WPPrice, WPGID as ObjParentGID, '00MM' as ObjType, {0} as ObjPos, Value as Qnt, ", m_MsrmntNoBase) +
                                      "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                             "From alcPMMeasurementWPs " +
                              "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) "+(!ColExsts ? "" : " and (alcPMMeasurementWPs.ProjGID = alcPMMeasurements.MSRMNTProjGID) ")+
                                      String.Format("Where (alcPMMeasurements.MSRMNTGID = '{0}') ", SqlText(prms)) + (!ColExsts ? "" : String.Format(" and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID));
                dt = Datastore.CreateAndLoadDatatable(DataItem.Temp.ToString(), qry, txn);
            }

            // Applies to both branches: only the MeasurementVisible, Qnt and WPDescr columns are
            // left editable.
            ilLIB.SetColumnsToEditable(dt, "MeasurementVisible;Qnt;WPDescr");

            return dt;
        }

        /// <summary>
        /// Builds two tables and merges them. The parents are the project's tree nodes whose
        /// ObjType contains "02" or "03", each joined to its alcPMWP row and given a Qnt summed
        /// from its measurement links, with null values counted as 0. The children are one row per
        /// measurement-to-work-item link.
        /// </summary>
        DataTable LoadWBSMeasurementsTreeEx(Guid operationId, object prms, object txn = null)
        {
            DataTable parentDt;
            bool ColExsts = Datastore.ColumnExists("alcPMWP", "WPProjGID");

            string qry =
                "Select alcPMWP.*,ObjParentGID,ObjType,ObjPos, " +

                       String.Format("(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Where (alcPMMeasurementWPs.WPGID = alcPMWP.WPGID) {0}) as Qnt ", (!ColExsts ? "" : String.Format("and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID))) +
                "From alcTMTrees " +
                 "Inner Join  alcPMWP On (alcTMTrees.ObjGID = alcPMWP.WPGID) " + (!ColExsts ? "" : String.Format("and (alcPMWP.WPProjGID = '{0}')", ProjGID)) +
                      String.Format("Where (alcTMTrees.ObjTreeRootGID = '{0}') and ((CharIndex('{1}', ObjType) > 0) or (CharIndex('{2}', ObjType) > 0))", ProjGID, "02", "03");
            parentDt = Datastore.CreateAndLoadDatatable(DataItem.Temp.ToString(), qry, txn);

            // Each child row gets a fresh NEWID() as its WPGID, the linked work item's GID as its
            // ObjParentGID, and type '00MM', so it hangs under its work item once the tables are
            // merged.
            qry =
              "Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr, alcPMMeasurements.MSRMNTUnit as WPUnit, alcPMMeasurementWPs.WPGID as ObjParentGID, '00MM' as ObjType, " +
                     String.Format("{0} as ObjPos, Value as Qnt, ", m_MsrmntNoBase) +
                       "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, " +
                              "alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
              "From alcPMMeasurementWPs " +
               String.Format("Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = '{0}') ", ProjGID) +
                      String.Format("Where (alcPMMeasurements.MSRMNTOwnerGID = '{0}') ", MSRMNTOwnerGID) + (!ColExsts ? "" : String.Format("and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID));

            // Only measurements whose owner is MSRMNTOwnerGID are included, on top of the project
            // filter.
            DataTable childDt = Datastore.CreateAndLoadDatatable("temp", qry, txn);

            return ilLIB.MergeTables(parentDt, childDt, true);
        }
        #endregion

        #region Project Setup
        
        public override bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn)
        {
            // Must run first, because ProjGID feeds both inserts below.
            SetProjGID(projGID);

            // The project's tree root node has type 'A001', Guid.Empty as its parent, and the
            // project's own GID as its tree root. The project row is inserted after it, in the
            // same batch and transaction.
            string qry =
              String.Format("Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) Values ('{0}','A001','{1}','{2}',1,1)", ProjGID, Guid.Empty.ToString(), ProjGID) + " GO\n" +

                String.Format("Insert Into alcPMProjects (ProjGID,ProjCode,ProjTitle,ProjType) Values ('{0}',N'{1}',N'{2}',0)", ProjGID, SqlText(code), SqlText(title));

            Datastore.ExecMultipleScripts(qry, txn);

            // Runs in the same transaction as the inserts, after the root node exists.
            base.AddFirstFolder(txn);
            return true;
        }



        /// <summary>
        /// Ignores the table and always returns the current ProjGID.
        /// </summary>
        public override object GetGroupParent(DataTable dt)
        {
            return ProjGID;
        }

        public override Guid WBSRootGID
        {
            get
            {
                // Returns Guid.Empty when no valid project GID is set, rather than letting the
                // Guid constructor throw.
                if (!ilLIB.IsGuid(ProjGID))
                    return Guid.Empty;
                else
                    return new Guid(ProjGID);
            }
        }
        #endregion
        #region MeasurementWPs
        /// <summary>
        /// Left empty as a hook that subclasses can override; it is passed to UpdateDB as the
        /// row-updated callback.
        /// </summary>
        protected virtual void RowUpdatedMeasurementWPs(System.Data.Common.RowUpdatedEventArgs e, object txn)
        {
        }

        /// <summary>
        /// Changes may affect the tree
        /// </summary>
        protected virtual void RowUpdatingMeasurementWPs(System.Data.Common.RowUpdatingEventArgs e, object txn)
        {
            // Runs only for updates. It checks that the row's WPGID, read with
            // DataRowVersion.Default, names exactly one node in the current project's tree, and
            // otherwise raises the MeasurementWorkItemNotFound resource message.
            if (e.StatementType == StatementType.Update)
            {
                DataTable dt = new DataTable("temp");
                Datastore.FillDataTable(txn, dt, String.Format("Select ObjId From alcTMTrees Where (ObjGID = '{0}') and (ObjTreeRootGID = '{1}')", SqlText(e.Row["WPGID", DataRowVersion.Default]), ProjGID));
                if (dt.Rows.Count != 1)
                    ilLIB.MessageExceptionRsrc("MeasurementWorkItemNotFound");
            }
        }

        /// <summary>
        /// Saves the measurement WPs
        /// </summary>
        public override void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            // The statements are passed in insert, update, delete order. A link is keyed by
            // ProjGID, MSRMNTGID and WPGID, and the update finds the row by @WPGID_OLD, so a link
            // can move to another work item.
            string[] qries =
            {
                "Insert Into alcPMMeasurementWPs (ProjGID,MSRMNTGID,WPGID,Func,Value,ConvertToWPUnit) Values (@ProjGID,@MSRMNTGID,@WPGID,@Func,@Value,@ConvertToWPUnit)",
                "Update alcPMMeasurementWPs Set WPGID = @WPGID, Func = @Func, Value = @Value, ConvertToWPUnit = @ConvertToWPUnit Where ProjGID = @ProjGID and MSRMNTGID = @MSRMNTGID and WPGID = @WPGID_OLD",
                "Delete From alcPMMeasurementWPs Where ProjGID = @ProjGID and MSRMNTGID = @MSRMNTGID and WPGID = @WPGID"
            };

            Datastore.UpdateDB(dt, "alcPMMeasurementWPs", qries, txn, RowUpdatingMeasurementWPs, RowUpdatedMeasurementWPs);
        }
        #endregion
        #region Duplicating Project

        /// <summary>
        /// Duplicates the current project into another project
        /// </summary>
        /// <remarks>
        /// The new project has to be already created.
        /// </remarks>
        public override void DuplicateProject(Guid CurrentProjectOperationId, Guid newProjectOperationId, Guid projGID, string newProjectCode, object extraPrms)
        {
            // The wait form is closed in finally, so it goes away even when loading or saving
            // throws.
            ilWaitMessageFrm frm = new ilWaitMessageFrm();
            try
            {
                frm.ShowWait("", "");

                DataSet ds = LoadProjectTables(CurrentProjectOperationId, projGID, Guid.NewGuid(), "DuplicatingProject");

                // Only the first project row is renamed; a null code keeps the current one.
                if (newProjectCode != null)
                    ds.Tables["alcPMProjects"].Rows[0]["ProjCode"] = newProjectCode;

                // Runs after any rename, so it works on the code that will be saved.
                AdjustProjCode(CurrentProjectOperationId, ds);

                SaveProjectTables(CurrentProjectOperationId, ds, "DuplicatingProject", extraPrms);
            }
            finally
            {
                frm.CloseWait();
            }
        }
        #endregion

        #region Database Update2

        protected override void dbUpdateV2_00_01()
        {
            // The drops are guarded with IF EXISTS, so they work whether or not the function and
            // foreign key are present.
            Datastore.ExecScript(String.Format("IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID('{0}')) DROP FUNCTION {0}", "[dbo].[alcFnTreeOfRoot]"));
            Datastore.ExecScript("IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID('FK_alcPMWP_alcTMTrees'))  ALTER TABLE [dbo].[alcPMWP] DROP CONSTRAINT [FK_alcPMWP_alcTMTrees]");

            // Existing drawings get the default of 0 from the NOT NULL column, and the next
            // statement sets 1 for those whose DRNGDrawingGID differs from the all-zero GUID.
            Datastore.ExecScript("Alter Table alcPMDrawings Add [DRNGOperationMode] [int] NOT NULL DEFAULT 0");
            Datastore.ExecScript("Update alcPMDrawings Set DRNGOperationMode = 1 Where DRNGDrawingGID <> '00000000-0000-0000-0000-000000000000'");
            
            Datastore.ExecScript("Alter Table alcPMMeasurements Add [MSRMNTStrcrlElmntLibId] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'");

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMFolders]", "GO"));

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcTMTreesEx]", "GO"));
            // Must come after alcTMTreesEx is created just above.
            BuildFoldersDrawingsMsrmntsTree(Guid.Empty);

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMsrmntParams]", "GO"));

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMsrmntFormulae]", "GO"));

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMsrmntRebarElements]", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATENONCLUSTEREDINDEX[alcPMMsrmntRebarElements_I01]ON[dbo].[alcPMMsrmntRebarElements]", "GO"));
            
            string triggerNames = "[dbo].[DeleteObjRelatedData];[dbo].[OnDeleteMeasurement];[dbo].[DeleteMeasurementWPs]";
            // StrUpToToken takes the next name off triggerNames at each ";", so the loop drops the
            // three triggers one at a time and stops once the string is empty.
            while (triggerNames != "")
            {
                string triggerName = ilStandardLIB.StrUpToToken(ref triggerNames, ";");
                string dropScript = String.Format("IF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID('{0}')) DROP TRIGGER {0} GO", triggerName);
                Datastore.ExecMultipleScripts(dropScript);
            }
        }

        #endregion

        #region Database Update3
        /// <remarks>
        /// Creates the index on the rebar elements table; errors are ignored
        /// </remarks>
        protected override void dbUpdateV2_01_02()
        {
            try
            {
                // This is the same index statement that dbUpdateV2_00_01 runs, so on a database
                // where that step already created the index this one fails, and the failure is
                // absorbed.
                Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATENONCLUSTEREDINDEX[alcPMMsrmntRebarElements_I01]ON[dbo].[alcPMMsrmntRebarElements]", "GO"));
            }
            catch
            {
            }
        }
        #endregion
        #endregion
    }
}
