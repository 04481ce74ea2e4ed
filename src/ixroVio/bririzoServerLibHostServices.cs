/*
 * Provides the library database for the host services. The Datastore getter lazily opens a SQL
 * Server datastore for the library catalog and prepares it, creating the database and running the
 * full embedded script plus default data when the marker table is missing. CheckDB brings an
 * existing database forward through ordered version steps. Each step checks for the column or
 * table it adds and returns early if it is already there, so running CheckDB again changes
 * nothing.
 */
using System;
using System.Linq;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using System.Collections.Generic;

namespace ixroVio
{
	public class bririzoServerLibHostServices : LibraryService
	{
		public bririzoServerLibHostServices(DatastoreSpec dsSpec)
			: base(dsSpec)
		{
		}

		public override Datastore Datastore
		{
			get
			{
				// The datastore is created once, and the field is assigned before PrepareDB runs
				// because PrepareDB works on m_Datastore directly.
				if (m_Datastore == null)
				{
					// Catalog yoksa açılsın diye
					m_Datastore = Datastores.CreateDatastore(ilLIB.WriteToken("Initial catalog", ConStr, LibraryDBName, ";"), ConnectionType.SQLServer);
					PrepareDB();
				}
				return m_Datastore;
			}
		}

		protected virtual string LibraryDBName
		{
			// When the CommonDB flag is set, the library lives in the datastore spec's own
			// database; otherwise it lives in a separate database named bririzoLIB.
			get { return ilLIB.AppFlags.CommonDB ? dsSpec.DBName : "bririzoLIB"; }
		}

		protected virtual string ConStr
		{
			get { return SQLServerDatastore.PrepareConnectionString(dsSpec); }
		}

		#region Structure
		protected override string DBScript
		{
			get { return (string)bririzoServerCommon.ResourceManager.GetObject(LibraryDB); }
		}

		protected void PrepareDB()
		{
			if (!m_Datastore.DBExists(LibraryDBName))
				m_Datastore.CreateDB();

			// alcLIBMeasurementsParams serves as the marker. If it is absent, the whole DBScript
			// is run and default data is loaded; if it is present, nothing here touches the
			// schema.
			if (!m_Datastore.TableExists("alcLIBMeasurementsParams"))
			{
				m_Datastore.ExecMultipleScripts(DBScript);
				m_Datastore.ClearSchemaTables();

				LoadDefaultData();
			}
		}

#pragma warning disable 0219

		private void Ver006To007()
		{
			if (Datastore.ColumnExists("alcLIBMeasurementsParams", "MPDescr"))
				return;

			// Only the letters of the upper-cased code are kept, so "tr" gives "TR" and the new
			// MPDescr column is filled from MPDescrTR.
			string lang = ilLIB.LanguageTwoLetters.ToUpper();
			lang = new string(lang.Where(char.IsLetter).ToArray());

			Datastore.ExecScript("Alter Table alcLIBMeasurementsParams Add MPDescr [nvarchar](100)");
			Datastore.ExecScript(string.Format("Update alcLIBMeasurementsParams Set MPDescr = MPDescr{0}", lang));

			// For languages other than TR and EN, any non-empty English description is appended in
			// parentheses.
			if ((lang != "TR") && (lang != "EN"))
				Datastore.ExecScript("Update alcLIBMeasurementsParams Set MPDescr = MPDescr + ' (' + MPDescrEN + ')' Where (MPDescrEN is not Null) and (MPDescrEN <> '')");

			Datastore.ExecScript("Alter Table alcLIBMeasurements Add [MSRMNTIsVisible] [int]");
			Datastore.ExecScript("Update alcLIBMeasurements Set MSRMNTIsVisible = 0");
			// Only measurements whose MSRMNTLocal equals the lower-case code become visible; all
			// the others stay at 0.
			Datastore.ExecScript(string.Format("Update alcLIBMeasurements Set MSRMNTIsVisible = 1 Where MSRMNTLocal = '{0}'", lang.ToLower()));
		}

		private void Ver007To008()
		{
			if (Datastore.TableExists("alcLIBUnitAliases"))
				return;

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBUnitAliases]", "GO"));
			Datastore.ClearSchemaTables();

			// Only the unit-alias table gets its default rows here.
			LoadDefaultData(new HashSet<DBTbl>() { DBTbl.btblUnitAliases });
		}

		private void Ver008To009()
		{
			if (Datastore.ColumnExists("alcLIBUnitAliases", "UnitAlias"))
				return;

			Datastore.ExecScript("Alter Table alcLIBUnitAliases Add UnitAlias [nvarchar](10)");
		}

		private void Ver009To010()
		{
			if (Datastore.TableExists("alcLIBShapes"))
				return;

			// Each piece is cut from DBScript between the given start marker and "GO". The
			// existence of alcLIBShapes alone guards all of the tables and indexes below.
			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBShapes]", "GO"));

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBShapeParams]", "GO"));
			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATENONCLUSTEREDINDEX[alcLIBShapeParams_I01]ON[dbo].[alcLIBShapeParams]", "GO"));

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBShapeFormulae]", "GO"));
			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEUNIQUENONCLUSTEREDINDEX[alcLIBShapeFormulae_I01]ON[dbo].[alcLIBShapeFormulae]", "GO"));

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBStrctrlElmnts]", "GO"));

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBRebarTypes]", "GO"));

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBShapesInStrctrlElmnts]", "GO"));
			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEUNIQUENONCLUSTEREDINDEX[alcLIBShapesInStrctrlElmnts_I01]ON[dbo].[alcLIBShapesInStrctrlElmnts]", "GO"));

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBRebarSizes]", "GO"));
		}

		private void Ver010To011()
		{
			if (Datastore.TableExists("alcLIBDocSpecs"))
				return;

			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcLIBDocSpecs]", "GO"));
			Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATEUNIQUENONCLUSTEREDINDEX[alcLIBDocSpecs_I01]ON[dbo].[alcLIBDocSpecs]", "GO"));
		}

		protected override void CheckDB()
		{
			// lib db structure

			Datastore.ClearSchemaTables();

			// The steps run in version order because Ver008To009 alters alcLIBUnitAliases, which
			// Ver007To008 creates.
			Ver006To007();
			Ver007To008();
			Ver008To009();
			Ver009To010();
			Ver010To011();

			Datastore.ClearSchemaTables();
		}

#pragma warning restore 0219
		#endregion
	}
}
