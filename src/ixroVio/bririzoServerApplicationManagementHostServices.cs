/*
 * Manages a SQL Server users database and the login, lock and per-user settings tables reached
 * through ControlAccessDatastore. The Datastore property lazily connects and calls PrepareDB to
 * create the database and run the full DBScript when needed, while CheckDB applies guarded,
 * idempotent schema steps in version order. Login inserts a row in alcUL that UserIsAlive keeps
 * fresh and DeleteInactiveUsers purges after two idle minutes, with concurrent licences counted
 * against that table. Object transactions open their own connection, which CommitObjectsTrans or
 * RollbackObjectsTrans must close. Settings are stored as byte arrays keyed by user and a
 * setting-code id.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using Licensing;


namespace ixroVio
{
    public class bririzoServerApplicationManagementHostServices : HostServices.ApplicationManagementService
    {
        public bririzoServerApplicationManagementHostServices(DatastoreSpec dsSpec)
            : base(dsSpec)
        {

        }

        /// <summary>
        /// The DB script is read as an object from the resource manager under the UsersDB key; a
        /// non-string resource gives null.
        /// </summary>
        protected override string  DBScript
        {
 	        get
	        {
                return bririzoServerCommon.ResourceManager.GetObject(UsersDB) as string;
	        }
        }
 

        /// <summary>
        /// Adds the smallint ULFlag column to alcUL, which UserLogin writes and counts; the guard
        /// makes repeat runs do nothing.
        /// </summary>
        protected void Ver000To001()
        {
            if (ControlAccessDatastore.ColumnExists("alcUL", "ULFlag"))
                return;
            ControlAccessDatastore.ExecScript("Alter Table alcUL Add ULFlag [smallint]");
            ControlAccessDatastore.ClearSchemaTables();
        }

        private void Ver001To002()
        {
            if (ControlAccessDatastore.TableExists("alcGroups"))
                return;
            
            // Each call passes DBScript, a table marker and "GO" to GetScriptPart and runs the
            // result; all four run only when alcGroups is missing, so an existing alcGroups skips
            // the others too.
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcGroups]", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcSettingCodes]", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcUserGroups]", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcUserSettings]", "GO"));

            ControlAccessDatastore.ClearSchemaTables();
        }

        private void Ver002To003()
        {
            // A null row means the column is missing and nothing is changed; otherwise a UserId of
            // length 50 is widened to NVARCHAR(256), while 256 is left as is.
            DataRow column = ControlAccessDatastore.Column("alcAMUsers", "UserId");
            if (column == null)
                return;
            if (Convert.ToInt32(column["CHARACTER_MAXIMUM_LENGTH"]) == 256)
                return;
            Datastore.ExecScript("ALTER TABLE [dbo].[alcAMUsers] ALTER COLUMN UserId NVARCHAR(256) NOT NULL");
        }


        protected override void  CheckDB()
        {
 	        // Steps run oldest first, and each one checks the schema before changing it, so
 	        // CheckDB can run on every start.
 	        Ver000To001();
            Ver001To002();
            Ver002To003();
        }

        /// <summary>
        /// The users datastore.
        /// </summary>
        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    // The connection string is built from ConStr with the Initial catalog token
                    // set to UsersDataStoreName, and PrepareDB runs only on this first access,
                    // after m_Datastore is assigned, because it reads that field.
                    m_Datastore = Datastores.CreateDatastore(ilLIB.WriteToken("Initial catalog", ConStr, UsersDataStoreName, ";"), ConnectionType.SQLServer);
                    PrepareDB();
                }
                return m_Datastore;
     	    }
        }

        /// <summary>
        /// Creates the users database and its tables if they do not exist
        /// </summary>
        protected void PrepareDB()
        {
            // The database is created first so the alcAMUsers check below runs against an existing
            // catalog; the whole DBScript runs only when that table is absent.
            if (!m_Datastore.DBExists(UsersDataStoreName))
                m_Datastore.CreateDB();
            if (!m_Datastore.TableExists("alcAMUsers") )
            {
                m_Datastore.ExecMultipleScripts(DBScript, null);
                m_Datastore.ClearSchemaTables();
            }
        }

        protected virtual string UsersDataStoreName
        {
            // With the CommonDB flag the users tables live in the database named by dsSpec;
            // otherwise in a separate database named bririzoUsers.
            get { return ilLIB.AppFlags.CommonDB ? dsSpec.DBName : "bririzoUsers"; }
        }

        public string ConStr
        {
            get { return SQLServerDatastore.PrepareConnectionString(dsSpec); }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. it's becomes
        /// it''s; null stays null.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private void GetUserAvailableModules(string userGID)
        {
            // Expects a row for the user in alcAMUsers, since Rows[0] is read without a count
            // check.
            DataTable dtAMUsers = Datastore.CreateAndLoadDatatable("temp", String.Format("Select * From alcAMUsers Where UserGID = {0}", GuidToStr(userGID)));
            string sAvailModules = dtAMUsers.Rows[0]["Modules"].ToString();
            DataTable dtUL = ControlAccessDatastore.CreateAndLoadDatatable("temp", "Select ULModules From alcUL Where ULModules is not null");
            // The user's available modules and the ULModules of every alcUL row go to the licence
            // controller, and only a non-empty result is written to this user's alcUL row.
            string sULModules = LicenseController.LicCtrl.GetUserModules(sAvailModules, dtUL, userGID);
            if (!string.IsNullOrEmpty(sULModules))
            {
                string stmt = String.Format(
                    "Update alcUL Set ULModules = '{0}' Where ULGID = {1}", SqlQuote(sULModules), GuidToStr(userGID));
                ControlAccessDatastore.ExecScript(stmt);
            }
        }

        public override void UserLogin(string userGID, bool checkUsersAllowed)
        {
            // Stale sessions are purged first so their rows neither block this login nor count
            // toward the concurrent limit.
            DeleteInactiveUsers();
            bool isConcurrent = LicenseController.LicCtrl.PrdctInfo.IsConcurrent();
            // The insert runs only when no row exists for this user, so zero affected rows means
            // the user is already connected; ULFlag is 0 for concurrent licences and 1 otherwise.
            string sqlUserFlag = string.Format(
                "IF NOT EXISTS (SELECT * FROM alcUL WHERE ULGID = '{0}')", SqlQuote(userGID)) + "\r\n" +
                string.Format(
                "Insert Into alcUL (ULGID,ULLA,ULFlag) Values ('{0}',GETDATE(),{1})", SqlQuote(userGID), isConcurrent ? 0 : 1);
            if (!(ControlAccessDatastore.ExecScript(sqlUserFlag) > 0))
                ilLIB.MessageExceptionRsrc("UserAlreadyConnected");
            // Without a concurrent licence, or when no check is asked for, module assignment is
            // skipped too.
            if (!isConcurrent || !checkUsersAllowed)
                return;
            DataTable dtConUsers = ControlAccessDatastore.CreateAndLoadDatatable(
                "UsersLogged", "Select count(*) From alcUL Where ULFlag = 0");
            // The count already includes this user's new row: with a limit of 5, a sixth flag-0
            // row fails the login.
            if (Convert.ToInt32(dtConUsers.Rows[0][0]) > LicenseController.LicCtrl.PrdctInfo.GetConcurrentUsersNo())
            {
                try
                {
                    ilLIB.MessageExceptionRsrc("MaxUsersNoReached");
                }
                catch
                {
                    // The row inserted above is removed before rethrowing, so a refused login does
                    // not hold a slot.
                    ControlAccessDatastore.ExecScript(String.Format("Delete From alcUL Where ULGID = '{0}'", SqlQuote(userGID)));
                    throw;
                }
            }
            else
                GetUserAvailableModules(userGID);
        }

        public override void UserLogout()
        {
            // No user is logged in when the GID is empty or the empty Guid; GO separates the two
            // deletes for ExecMultipleScripts.
            if (ilLIB.AppFlags.UserGID == Guid.Empty.ToString() || ilLIB.AppFlags.UserGID == "")
                return;
            string sqlUserFlag = String.Format("Delete From alcUL Where ULGID = '{0}' GO\r Delete From alcObjectsInUse Where UserId = '{0}'", SqlQuote(ilLIB.AppFlags.UserGID));
            ControlAccessDatastore.ExecMultipleScripts(sqlUserFlag, null);
        }

        public override void UserIsAlive()
        {
            if (ilLIB.AppFlags.UserGID == Guid.Empty.ToString())
                return;
            // Refreshes ULLA, the last-activity time that DeleteInactiveUsers compares with the
            // two-minute limit.
            string sqlUserFlag = String.Format("Update alcUL Set ULLA = GETDATE() Where ULGID = '{0}'", SqlQuote(ilLIB.AppFlags.UserGID));
            ControlAccessDatastore.ExecScript(sqlUserFlag);
        }

        public override void RegisterAdmin()
        {
            // The admin is inserted only into an empty alcAMUsers table, with AdminId used as both
            // UserId and Name and the password stored encrypted.
            string sql = "IF NOT EXISTS (SELECT * FROM alcAMUsers)\r\n" +
                String.Format(
                "Insert Into alcAMUsers (UserGID,UserId,Name,Password) Values ('{0}','{1}','{1}','{2}')", ILStandardLIB.ilStandardLIB.AdminGID, SqlQuote(ilLIB.AppFlags.AdminId), SqlQuote(ilLIB.EncryptPassword(ilLIB.AppFlags.AdminPassword)));
            Datastore.ExecScript(sql);
        }

        public override void UpdateUser(string updateStatement)
        {
            Datastore.ExecScript(updateStatement);
        }

        protected override Object StartObjectsTrans(bool setGlobalLock)
        {
            SqlTransaction txn = null;
            SqlConnection connection = null;
            try
            {
                // Uses its own connection, not the datastore's, so the returned transaction owns
                // it until commit or rollback closes it.
                connection = new SqlConnection(ControlAccessDatastore.conString);
                connection.Open();
                txn = connection.BeginTransaction();
                if (setGlobalLock)
                    SetGlobalLock(txn);
            }
            catch
            {
                // On failure the partly opened transaction and connection are released before
                // rethrowing.
                if (txn != null)
                    txn.Rollback();
                if (connection != null)
                    connection.Close();
                throw;
            }
            return txn;
        }

        protected override void CommitObjectsTrans(Object txn, bool removeGlobalLock)
        {
            // Objects that are not a SqlTransaction are ignored.
            if (txn is SqlTransaction transaction)
            {
                try
                {
                    if (removeGlobalLock)
                        RemoveGlobalLock(txn);
                }
                finally
                {
                    // The connection is read before Commit because a finished SqlTransaction no
                    // longer reports its connection; the finally block commits and closes even if
                    // removing the lock throws.
                    SqlConnection connection = transaction.Connection;
                    transaction.Commit();
                    transaction.Dispose();
                    connection.Close();
                }
            }
        }

        protected override void RollbackObjectsTrans(Object txn, bool removeGlobalLock)
        {
            if (txn is SqlTransaction transaction)
            {
                try
                {
                    if (removeGlobalLock)
                        RemoveGlobalLock(txn);
                }
                finally
                {
                    // Same order as the commit path: capture the connection, end the transaction,
                    // then close.
                    SqlConnection connection = transaction.Connection;
                    transaction.Rollback();
                    transaction.Dispose();
                    connection.Close();
                }
            }
        }

        public override void DeleteInactiveUsers()
        {
            // Abs makes the two-minute gap count in either direction, and a null ULLA becomes 0,
            // the base date, so it is always stale; e.g. three idle minutes gives 3 > 2 and the
            // user is removed.
            string ssqlSelect = "Select ULGID From alcUL Where Abs(Datediff(MINUTE,IsNull(ULLA,0),GETDATE())) > 2";
            // alcObjectsInUse is cleared first because both deletes select users from alcUL;
            // removing alcUL rows first would leave their objects marked in use.
            string sqlDeleteUsers = String.Format(
                "Delete From alcObjectsInUse Where UserId in ({0}) GO\r Delete From alcUL Where ULGID in ({0})",ssqlSelect);
            ControlAccessDatastore.ExecMultipleScripts(sqlDeleteUsers, null);
        }

        private string GetSettingCodeId(string settingCode)
        {
            DataTable dtSetting = ControlAccessDatastore.CreateAndLoadDatatable("SettingCodes", String.Format(
                "Select * From alcSettingCodes Where Code = '{0}'", SqlQuote(settingCode)));
            string sCodeId = "";
            // Any count other than one, including none, inserts a new code with a fresh GUID id.
            if (dtSetting.Rows.Count == 1)
                sCodeId = dtSetting.Rows[0]["Id"].ToString();
            else
            {
                sCodeId = System.Guid.NewGuid().ToString();
                ControlAccessDatastore.ExecScript(String.Format("Insert Into alcSettingCodes (Id,Code) Values ('{0}', '{1}')", sCodeId, SqlQuote(settingCode)));
            }
            return sCodeId;
        }

        public override void SaveSetting(string settingCode, object value)
        {
            if (value == null)
                return;
            // Only MemoryStream values are stored; other types return without saving.
            MemoryStream ms = value as MemoryStream;
            if (ms == null)
                return;
            byte[] bValue = ms.ToArray();
            string sCodeId = GetSettingCodeId(settingCode);
            DataTable dtSetting = ControlAccessDatastore.CreateAndLoadDatatable("UserSetting", String.Format(
                "Select * From alcUserSettings Where (UserId = '{0}') and (SettingId = '{1}')", SqlQuote(ilLIB.AppFlags.UserGID), SqlQuote(sCodeId)));
            if (dtSetting.Rows.Count == 0)
            {
                DataRow newSetting = dtSetting.NewRow();
                newSetting["UserId"] = ilLIB.AppFlags.UserGID;
                newSetting["SettingId"] = sCodeId;
                newSetting["Value"] = bValue;
                dtSetting.Rows.Add(newSetting);
            }
            else
            {
                dtSetting.Rows[0]["Value"] = bValue;
            }
            string settingsTableName = "alcUserSettings";
            // Commands are built with UserId,SettingId as key columns, so UpdateDB inserts the new
            // row or updates the existing one.
            string[] settingsUpdateCmds = Datastore.GetCommands(dtSetting, settingsTableName, "UserId,SettingId", "", "");
            ControlAccessDatastore.UpdateDB(dtSetting, settingsTableName, settingsUpdateCmds);
        }

        public override object ReadSetting(string settingCode)
        {
            // Looking up an unknown code creates it as a side effect, even when no value is found.
            string sCodeId = GetSettingCodeId(settingCode);
            DataTable dtSetting = ControlAccessDatastore.CreateAndLoadDatatable("UserSetting", String.Format(
                "Select * From alcUserSettings Where (UserId = '{0}') and (SettingId = '{1}')", SqlQuote(ilLIB.AppFlags.UserGID), SqlQuote(sCodeId)));
            if (dtSetting.Rows.Count == 1)
            {
                byte[] bValue = (byte[])(dtSetting.Rows[0]["Value"]);
                return new MemoryStream(bValue);
            }
            else
                return null;
        }

        public override void DeleteSetting(string subkey)
        {
            // Matches codes by prefix, so subkey Grid removes Grid and GridLayout for the current
            // user only.
            string deleteStmt = String.Format("Delete From alcUserSettings "
                + " Where (UserId = '{0}') and (SettingId In (Select Id From alcSettingCodes Where Code like '{1}%'))", SqlQuote(ilLIB.AppFlags.UserGID), SqlQuote(subkey));
            ControlAccessDatastore.ExecScript(deleteStmt);
        }
    }
}
