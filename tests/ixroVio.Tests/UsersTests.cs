/*
 * Covers the users service: registering the admin, logging in and out, keeping a user alive,
 * removing inactive users with their object marks, and per-user settings. Each test gets its own
 * Host. Several tests switch ilLIB.AppFlags.UserGID because the service acts for the user the
 * flags name.
 */
using System;
using System.IO;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using Xunit;

namespace ixroVio.Tests
{
    public class UsersTests
    {
        readonly Host host = new Host();

        object Scalar(string sql)
        {
            return Host.Scalar(host.Users.Datastore, sql);
        }

        [Fact]
        public void RegisterAdminAddsTheAdminOnceWithAHashedPassword()
        {
            host.Users.RegisterAdmin();
            // The second call must not add another row.
            host.Users.RegisterAdmin();

            Assert.Equal(1L, Scalar("Select count(*) From alcAMUsers"));
            Assert.Equal(ilStandardLIB.AdminGID, Scalar("Select UserGID From alcAMUsers Where UserId = 'admin'"));
            // The stored password equals ilLIB.EncryptPassword of the configured "secret", not the
            // plain text.
            Assert.Equal(ilLIB.EncryptPassword("secret"), Scalar("Select Password From alcAMUsers"));
            Assert.NotEqual("secret", Scalar("Select Password From alcAMUsers"));
        }

        [Fact]
        public void UserLoginAddsTheUserAndRefusesOneAlreadyConnected()
        {
            host.Users.UserLogin(ilLIB.AppFlags.UserGID, false);

            // A new login row has ULFlag 0; logging the same user in again throws
            // UserAlreadyConnected.
            Assert.Equal(0L, Convert.ToInt64(Scalar("Select ULFlag From alcUL Where ULGID = '" + ilLIB.AppFlags.UserGID + "'")));
            Exception e = Assert.Throws<Exception>(() => host.Users.UserLogin(ilLIB.AppFlags.UserGID, false));
            Assert.Equal(ilStandardLIB.RsrcMngr.GetStrRsrc("UserAlreadyConnected"), e.Message);
        }

        [Fact]
        public void TheLicenceRefusesALoginThatCountsUsers()
        {
            host.Users.RegisterAdmin();

            // The Licensing ProductInfo reports a concurrent licence with zero users. A login that
            // counts users is expected to fail with MaxUsersNoReached and leave alcUL empty.
            Exception e = Assert.Throws<Exception>(() => host.Users.UserLogin(ilStandardLIB.AdminGID, true));

            Assert.Equal(ilStandardLIB.RsrcMngr.GetStrRsrc("MaxUsersNoReached"), e.Message);
            Assert.Equal(0L, Scalar("Select count(*) From alcUL"));
        }

        [Fact]
        public void UserIsAliveRefreshesTheLastActivity()
        {
            host.Users.UserLogin(ilLIB.AppFlags.UserGID, false);
            // UpdateUser runs the SQL it is given; here it sets the last activity far back so the
            // refresh can be seen.
            host.Users.UpdateUser("Update alcUL Set ULLA = '2020-01-01 00:00:00'");

            host.Users.UserIsAlive();

            // Any time within a minute of now counts as refreshed.
            Assert.True(DateTime.Now - Convert.ToDateTime(Scalar("Select ULLA From alcUL")) < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void LogoutAndInactivityRemoveTheUserWithItsMarks()
        {
            string active = ilLIB.AppFlags.UserGID, inactive = Guid.NewGuid().ToString(), project = Guid.NewGuid().ToString();
            foreach (string user in new[] { active, inactive })
            {
                // MarkObjectInUse records AppFlags.UserGID, so the flag is switched before each
                // login and mark. Two different users may mark the same project.
                ilLIB.AppFlags.UserGID = user;
                host.Users.UserLogin(user, false);
                host.Users.MarkObjectInUse(DataItem.Project, project);
            }
            host.Users.UpdateUser("Update alcUL Set ULLA = '2020-01-01 00:00:00' Where ULGID = '" + inactive + "'");

            // Only the user whose ULLA was set back is removed, together with that user's mark.
            host.Users.DeleteInactiveUsers();

            Assert.Equal(active, Scalar("Select ULGID From alcUL"));
            Assert.Equal(active, Services.GetObjectUsage(DataItem.Project, project).Rows[0]["UserId"]);
            Assert.Equal(1, Services.GetObjectUsage(DataItem.Project, project).Rows.Count);

            // UserLogout acts for the flag's user, which is set back to the active one.
            ilLIB.AppFlags.UserGID = active;
            host.Users.UserLogout();
            Assert.Equal(0L, Scalar("Select count(*) From alcUL"));
            Assert.Equal(0, Services.GetObjectUsage(DataItem.Project, project).Rows.Count);
        }

        [Fact]
        public void SettingsAreSavedReplacedReadAndDeletedForTheUser()
        {
            host.Users.SaveSetting("Grid.Layout", new MemoryStream(new byte[] { 1, 2 }));
            // Saving a name again replaces its bytes; a value that is not a stream cannot be read
            // back afterwards.
            host.Users.SaveSetting("Grid.Layout", new MemoryStream(new byte[] { 3, 4, 5 }));
            host.Users.SaveSetting("Grid.Ignored", "not a stream");
            host.Users.SaveSetting("Other", new MemoryStream(new byte[] { 6 }));
            string user = ilLIB.AppFlags.UserGID;
            // A second user saves the same name. DeleteSetting("Grid") then removes that user's
            // Grid.Layout and leaves the first user's settings untouched.
            ilLIB.AppFlags.UserGID = Guid.NewGuid().ToString();
            host.Users.SaveSetting("Grid.Layout", new MemoryStream(new byte[] { 9 }));

            host.Users.DeleteSetting("Grid");

            Assert.Null(host.Users.ReadSetting("Grid.Layout"));
            ilLIB.AppFlags.UserGID = user;
            Assert.Equal(new byte[] { 3, 4, 5 }, ((MemoryStream)host.Users.ReadSetting("Grid.Layout")).ToArray());
            Assert.Equal(new byte[] { 6 }, ((MemoryStream)host.Users.ReadSetting("Other")).ToArray());
            Assert.Null(host.Users.ReadSetting("Grid.Ignored"));
        }
    }
}
