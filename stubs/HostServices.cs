// Stand-in for the maker's HostServices library: the base classes of the host services, doing the
// plainest real work that their callers need on the tables of the three scripts.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ILVSLib;
using ILVSLib.Datastores;

namespace HostServices
{
    public class DatastoreSpec : DatastoreSpecBase { }

    public enum ApplicationMode { Client, Server }
    public enum DataItem { Project, Temp }
    public enum DBTbl { btblUnitAliases }
    public delegate void bririzoDBUpdate();

    public class DBProjectTable
    {
        public readonly string TblName, ProjIdField;
        public DBProjectTable(string tblName, string projIdField) { TblName = tblName; ProjIdField = projIdField; }
    }

    /// <summary>Where the base classes find the host's services.</summary>
    public static class Services
    {
        public static ApplicationManagementService ApplicationManagement;

        /// <summary>The users that have the object in use.</summary>
        public static DataTable GetObjectUsage(DataItem item, string objGID)
        {
            return ApplicationManagement.Datastore.CreateAndLoadDatatable("ObjectsInUse", String.Format("Select * From alcObjectsInUse Where ObjType = '{0}' and ObjGID = '{1}'", item, objGID));
        }
    }

    public abstract class HostService
    {
        protected DatastoreSpec dsSpec;
        protected Datastore m_Datastore;

        protected HostService(DatastoreSpec dsSpec) { this.dsSpec = dsSpec; }

        public abstract Datastore Datastore { get; }
        protected abstract string DBScript { get; }
        protected abstract void CheckDB();

        /// <summary>Has the service bring its database up to date.</summary>
        public virtual void CheckDatabase() { CheckDB(); }
    }

    public abstract class ApplicationManagementService : HostService
    {
        protected const string UsersDB = "UsersDB";

        protected ApplicationManagementService(DatastoreSpec dsSpec) : base(dsSpec) { }

        protected Datastore ControlAccessDatastore { get { return Datastore; } }

        protected static string GuidToStr(string gid) { return "'" + gid + "'"; }

        public abstract void RegisterAdmin();
        public abstract void UserLogin(string userGID, bool checkUsersAllowed);
        public abstract void UserIsAlive();
        public abstract void UserLogout();
        public abstract void DeleteInactiveUsers();
        public abstract void UpdateUser(string updateStatement);
        public abstract void SaveSetting(string settingCode, object value);
        public abstract object ReadSetting(string settingCode);
        public abstract void DeleteSetting(string subkey);
        protected abstract object StartObjectsTrans(bool setGlobalLock);
        protected abstract void CommitObjectsTrans(object txn, bool removeGlobalLock);
        protected abstract void RollbackObjectsTrans(object txn, bool removeGlobalLock);

        static void Exec(object txn, string sql)
        {
            var t = (SqlTransaction)txn;
            using (var cmd = new SqlCommand(sql, t.Connection, t))
                cmd.ExecuteNonQuery();
        }

        protected void SetGlobalLock(object txn)
        {
            Exec(txn, String.Format("Insert Into alcGlobalLock (GLId, GLUserGID) Values (1, '{0}')", ilLIB.AppFlags.UserGID));
        }

        protected void RemoveGlobalLock(object txn)
        {
            Exec(txn, String.Format("Delete From alcGlobalLock Where GLUserGID = '{0}'", ilLIB.AppFlags.UserGID));
        }

        /// <summary>Marks the object as in use by AppFlags.UserGID, through the objects transaction.</summary>
        public void MarkObjectInUse(DataItem item, string objGID)
        {
            object txn = StartObjectsTrans(true);
            try
            {
                Exec(txn, String.Format("Insert Into alcObjectsInUse (UserId, ObjType, ObjGID) Values ('{0}', '{1}', '{2}')", ilLIB.AppFlags.UserGID, item, objGID));
            }
            catch
            {
                RollbackObjectsTrans(txn, true);
                throw;
            }
            CommitObjectsTrans(txn, true);
        }
    }

    public abstract class LibraryService : HostService
    {
        protected const string LibraryDB = "LibraryDB";

        protected LibraryService(DatastoreSpec dsSpec) : base(dsSpec) { }

        /// <summary>Loads the default rows of the tables given, or of all.</summary>
        protected void LoadDefaultData(HashSet<DBTbl> tables = null)
        {
            if (tables == null || tables.Contains(DBTbl.btblUnitAliases))
                Datastore.ExecScript("Insert Into alcLIBUnitAliases (Unit, UnitAlias) Values ('ft', 'LF'), ('sq ft', 'SF')");
        }
    }

    public abstract class ProjectsService : HostService
    {
        public const string ProjectsDB = "ProjectsDB";
        protected const string TemplateParamsCode = "TemplateParams";
        protected const int m_MsrmntNoBase = 100000;
        public static bool CheckDBAtStart;

        public static class DBProjectInfo
        {
            public static readonly DBProjectTable[] DBTables =
            {
                new DBProjectTable("alcPMProjects", "ProjGID"),
                new DBProjectTable("alcTMTrees", "ObjTreeRootGID"),
                new DBProjectTable("alcTMTreesEx", "ObjTreeRootGID"),
                new DBProjectTable("alcPMFolders", "FLDRProjGID"),
                new DBProjectTable("alcPMWP", "WPProjGID"),
                new DBProjectTable("alcPMDrawings", "DRNGProjGID"),
                new DBProjectTable("alcPMMeasurements", "MSRMNTProjGID"),
                new DBProjectTable("alcPMMeasurementWPs", "ProjGID"),
                new DBProjectTable("alcPMInfo", "PMIProjGID"),
            };
        }

        protected string[] DBVersions;
        protected bririzoDBUpdate[] bririzoDBUpdateMethods;
        protected bool CheckingDB;
        protected bool fRefreshWPs;
        protected string ProjGID = Guid.Empty.ToString();
        /// <summary>The owner whose measurements LoadWBSMeasurementsTree lists; the host sets it.</summary>
        public string MSRMNTOwnerGID = Guid.Empty.ToString();

        protected ProjectsService(DatastoreSpec dsSpec) : base(dsSpec) { }

        public override void CheckDatabase()
        {
            CheckDB();
            CheckDBV2();
        }

        public abstract bool AllowScriptSave { get; }
        protected abstract ApplicationMode AppMode { get; }
        public abstract Guid WBSRootGID { get; }
        public abstract bool InitializeProjectsDatabase(Datastore dstr);
        protected abstract void SetDBUpdateInfo();
        protected abstract void dbUpdateV2_00_01();
        protected abstract void dbUpdateV2_01_02();
        public abstract bool ConnectionIsValid();
        public abstract bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn);
        public abstract Guid SelectProject(Guid operationId, string projSpec = null);
        public abstract Guid DeleteProject(string openProjGID);
        public abstract void DuplicateProject(Guid CurrentProjectOperationId, Guid newProjectOperationId, Guid projGID, string newProjectCode, object extraPrms);
        public abstract string ReturnFlagToHost();
        public abstract bool ProjCodeExists(Guid projGID, string projCode);
        public abstract Guid ProjCodeId(string projCode);
        public abstract void UpdateProjectFlags(string ProjGID, string ProjFlags);
        public abstract bool DrawingExistsInProject(string DRNGGID, string DRNGTitle);
        public abstract void SaveTemplateParams(MemoryStream ms);
        public abstract MemoryStream LoadTemplateParams();
        public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
        public abstract void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn);
        public abstract bool AllowMoveLeft(DataTable dt, object CurRowWPGID);
        public abstract object GetGroupParent(DataTable dt);

        protected void SetProjGID(Guid projGID)
        {
            ProjGID = projGID.ToString();
        }

        #region Versions
        bririzoDBUpdate[] V2Steps
        {
            get { return new bririzoDBUpdate[] { dbUpdateV2_00_01, dbUpdateV2_01_02 }; }
        }

        string Status(string field)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable("Status", "Select " + field + " From alcDBStatus");
            return dt.Rows.Count == 0 ? "" : dt.Rows[0][0].ToString();
        }

        static void SetStatus(Datastore dstr, string field, object value)
        {
            if (dstr.ExecScript(String.Format("Update alcDBStatus Set {0} = '{1}'", field, value)) == 0)
                dstr.ExecScript(String.Format("Insert Into alcDBStatus ({0}) Values ('{1}')", field, value));
        }

        /// <summary>Records a database just built from the script as current.</summary>
        protected void DBCreated(Datastore dstr)
        {
            SetDBUpdateInfo();
            SetStatus(dstr, "DBSVersion", DBVersions.Last());
            SetStatus(dstr, "DBSVersionV2", V2Steps.Length);
        }

        /// <summary>Runs each step of DBVersions newer than the recorded version and records it.</summary>
        protected bool DBUpdate()
        {
            SetDBUpdateInfo();
            string current = Status("DBSVersion");
            bool changed = false;
            for (int i = 0; i < DBVersions.Length; i++)
                if (String.CompareOrdinal(DBVersions[i], current) > 0)
                {
                    bririzoDBUpdateMethods[i]();
                    SetStatus(Datastore, "DBSVersion", DBVersions[i]);
                    changed = true;
                }
            return changed;
        }

        /// <summary>Runs each V2 step after the recorded one and records it.</summary>
        protected virtual void CheckDBV2()
        {
            int current;
            int.TryParse(Status("DBSVersionV2"), out current);
            bririzoDBUpdate[] steps = V2Steps;
            for (int i = current; i < steps.Length; i++)
            {
                steps[i]();
                SetStatus(Datastore, "DBSVersionV2", i + 1);
                Datastore.ClearSchemaTables();
            }
        }

        protected void UpdateMIDescr()
        {
            Datastore.ExecScript("Update alcPMMeasurementInstances Set MIDescr = (Select MSRMNTDescr From alcPMMeasurements Where MSRMNTGID = MIMSRMNTGID) Where MIDescr Is Null");
        }

        /// <summary>Puts each project's drawings under a first folder and its measurements under their drawings.</summary>
        protected void BuildFoldersDrawingsMsrmntsTree(Guid projGID)
        {
            string current = ProjGID;
            foreach (DataRow project in Datastore.CreateAndLoadDatatable("Projects", "Select ProjGID From alcPMProjects" + (projGID == Guid.Empty ? "" : String.Format(" Where ProjGID = '{0}'", projGID))).Rows)
            {
                ProjGID = project[0].ToString();
                string folderGID = AddFirstFolder(null);
                Datastore.ExecScript(String.Format("Insert Into alcTMTreesEx (ObjGID, ObjType, ObjParentGID, ObjTreeRootGID) Select DRNGGID, 'DRNG', '{0}', DRNGProjGID From alcPMDrawings Where DRNGProjGID = '{1}'", folderGID, ProjGID));
                Datastore.ExecScript(String.Format("Insert Into alcTMTreesEx (ObjGID, ObjType, ObjParentGID, ObjTreeRootGID) Select MSRMNTGID, 'MSRM', MSRMNTDRNGGID, MSRMNTProjGID From alcPMMeasurements Where MSRMNTProjGID = '{0}'", ProjGID));
            }
            ProjGID = current;
        }
        #endregion

        #region Projects
        /// <summary>Adds the current project's first folder; returns its GID.</summary>
        protected string AddFirstFolder(object txn)
        {
            string folderGID = Guid.NewGuid().ToString();
            Datastore.ExecScript(String.Format("Insert Into alcPMFolders (FLDRGID, FLDRProjGID, FLDRTitle) Values ('{0}', '{1}', 'Drawings')", folderGID, ProjGID), txn);
            Datastore.ExecScript(String.Format("Insert Into alcTMTreesEx (ObjGID, ObjType, ObjParentGID, ObjTreeRootGID) Values ('{0}', 'FLDR', '{1}', '{1}')", folderGID, ProjGID), txn);
            return folderGID;
        }

        protected MemoryStream LoadPMInfo(string code)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable("PMInfo", String.Format("Select PMIValue From alcPMInfo Where PMIProjGID = '{0}' and PMICode = '{1}'", ProjGID, code));
            return dt.Rows.Count == 0 ? null : new MemoryStream((byte[])dt.Rows[0][0]);
        }

        protected void SavePMInfo(MemoryStream ms, string code)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable("PMInfo", String.Format("Select * From alcPMInfo Where PMIProjGID = '{0}' and PMICode = '{1}'", ProjGID, code));
            DataRow row = dt.Rows.Count == 0 ? dt.Rows.Add(ProjGID, code) : dt.Rows[0];
            row["PMIValue"] = ms.ToArray();
            Datastore.UpdateDB(dt, "alcPMInfo", Datastore.GetCommands(dt, "alcPMInfo", "PMIProjGID,PMICode", "", ""));
        }

        /// <summary>The project's rows of every project table; as new rows of newProjGID when it isn't empty.</summary>
        protected DataSet LoadProjectTables(Guid operationId, Guid projGID, Guid newProjGID, string operation)
        {
            var ds = new DataSet();
            foreach (DBProjectTable table in DBProjectInfo.DBTables)
            {
                DataTable dt = Datastore.CreateAndLoadDatatable(table.TblName, String.Format("Select * From {0} Where {1} = '{2}'", table.TblName, table.ProjIdField, projGID));
                if (newProjGID != Guid.Empty)
                    foreach (DataRow row in dt.Rows)
                    {
                        row.SetAdded();
                        foreach (DataColumn column in dt.Columns)
                            if (ilLIB.IsEqual(row[column].ToString(), projGID.ToString()))
                                row[column] = newProjGID.ToString();
                    }
                ds.Tables.Add(dt);
            }
            return ds;
        }

        /// <summary>Gives the project of the tables a code that no other project has.</summary>
        protected void AdjustProjCode(Guid operationId, DataSet ds)
        {
            DataRow project = ds.Tables["alcPMProjects"].Rows[0];
            string code = project["ProjCode"].ToString();
            for (int n = 2; ProjCodeExists(new Guid(project["ProjGID"].ToString()), project["ProjCode"].ToString()); n++)
                project["ProjCode"] = code + " (" + n + ")";
        }

        /// <summary>Writes the changes of the project tables; work packages written have the host refresh them.</summary>
        protected void SaveProjectTables(Guid operationId, DataSet ds, string operation, object extraPrms)
        {
            foreach (DBProjectTable table in DBProjectInfo.DBTables)
            {
                DataTable dt = ds.Tables[table.TblName];
                if (dt == null || dt.GetChanges() == null)
                    continue;
                fRefreshWPs |= table.TblName == "alcPMWP";
                Datastore.UpdateDB(dt, table.TblName, Datastore.GetCommands(dt, table.TblName, table.ProjIdField, "", ""));
            }
        }
        #endregion
    }
}
