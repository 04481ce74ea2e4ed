// Stand-in for the maker's Licensing library: a licence that always refuses, a concurrent licence
// with no seats and no modules. No key, setting or start changes that.
using System.Data;

namespace Licensing
{
    public class ProductInfo
    {
        public bool IsConcurrent() { return true; }
        /// <summary>
        /// Tests replace static state (ilLIB.AppFlags, Services.ApplicationManagement), so they
        /// must never run in parallel.
        /// </summary>
        public int GetConcurrentUsersNo() { return 0; }
    }

    public class LicenseController
    {
        public static readonly LicenseController LicCtrl = new LicenseController();
        public readonly ProductInfo PrdctInfo = new ProductInfo();

        /// <summary>The modules licensed to the user: none.</summary>
        public string GetUserModules(string availableModules, DataTable usersLogged, string userGID) { return ""; }
    }
}
