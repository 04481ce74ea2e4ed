namespace ixroVio
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class bririzoServerResources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal bririzoServerResources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ixroVio.bririzoServerResources", typeof(bririzoServerResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string LibraryDB {
            get {
                return ResourceManager.GetString("LibraryDB", resourceCulture);
            }
        }

        internal static string ProjectsDB {
            get {
                return ResourceManager.GetString("ProjectsDB", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;IX_alcUL_UserType&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1)
        ///		drop index [dbo].[alcUL].[IX_alcUL_UserType]
        ///IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;ixUpdUserLogged&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1)
        ///		drop procedure [dbo].[ixUpdUserLogged]
        ///IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;ixSetGlobalLock&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1)
        ///		drop procedure [dbo].[ixSetGlobalLock]+
        ///IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;ixRemoveGlobalLock&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1)
        ///		drop procedure [dbo].[ixRemoveGlobalLock]+
        ///IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;ixDeleteInactiveUsers&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1)
        ///		drop procedure [dbo].[ixDeleteInactiveUsers]+
        ///IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;ixUD_alcObjectsInUse&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1)
        ///		drop procedure [dbo].[ixUD_alcObjectsInUse]+
        ///IF EXISTS(SELECT * FROM
        ///	dbo.SysObjects
        ///	where (name = N&apos;ixUD_alcObjectsInUse&apos;) and ObjectProperty(id, N&apos;IsProcedure&apos;) = 1) [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string UsersDB {
            get {
                return ResourceManager.GetString("UsersDB", resourceCulture);
            }
        }
    }
}
