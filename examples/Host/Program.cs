// The host's part, and no more: starts the SQL Server stand-in on the data folder (first argument),
// creates the three services for the projects database (second argument) as the maker's program
// does, has each check its database, then registers the admin and logs the admin in.
using System;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using SqlServerStandIn;
using ixroVio;

static class Program
{
    static void Main(string[] args)
    {
        SqlServer server = SqlServer.Start(args[0]);
        Console.WriteLine("SQL Server stand-in at " + server.Address + " on " + server.DataFolder);
        var spec = new DatastoreSpec { ServerName = server.Address, DBName = args[1] };
        ilLIB.AppFlags.AdminId = "admin";
        ilLIB.AppFlags.AdminPassword = "admin";
        ilLIB.AppFlags.UserGID = ilStandardLIB.AdminGID;

        var users = new bririzoServerApplicationManagementHostServices(spec);
        Services.ApplicationManagement = users;
        users.CheckDatabase();
        Console.WriteLine("Users database checked");
        new bririzoServerLibHostServices(spec).CheckDatabase();
        Console.WriteLine("Library database checked");
        new bririzoServerProjectsHostServices(spec).CheckDatabase();
        Console.WriteLine("Projects database " + args[1] + " checked");

        users.RegisterAdmin();
        Console.WriteLine("Admin registered");
        try
        {
            users.UserLogin(ilLIB.AppFlags.UserGID, true);
            Console.WriteLine("Admin logged in");
        }
        catch (Exception e)
        {
            Console.WriteLine("Log-in refused: " + e.Message);
        }
    }
}
