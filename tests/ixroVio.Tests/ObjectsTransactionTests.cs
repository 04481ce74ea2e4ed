/*
 * Checks that MarkObjectInUse writes its usage row inside a transaction guarded by alcGlobalLock.
 * A successful mark keeps its row and leaves the lock table empty. A failed second mark keeps one
 * row and also leaves no lock. xUnit creates a new instance, and so a new Host and project GID,
 * for each test.
 */
using System;
using HostServices;
using Xunit;

namespace ixroVio.Tests
{
    public class ObjectsTransactionTests
    {
        readonly Host host = new Host();
        readonly string project = Guid.NewGuid().ToString();

        [Fact]
        public void AMarkIsCommittedThroughTheTransactionAndReleasesTheLock()
        {
            host.Users.MarkObjectInUse(DataItem.Project, project);

            Assert.Equal(ILVSLib.ilLIB.AppFlags.UserGID, Services.GetObjectUsage(DataItem.Project, project).Rows[0]["UserId"]);
            Assert.Equal(0L, Host.Scalar(host.Users.Datastore, "Select count(*) From alcGlobalLock"));
        }

        [Fact]
        public void AMarkWhoseWriteFailsIsRolledBackWithItsLock()
        {
            host.Users.MarkObjectInUse(DataItem.Project, project);

            // Marking the same project again for the same user is expected to throw.
            Assert.ThrowsAny<Exception>(() => host.Users.MarkObjectInUse(DataItem.Project, project));

            Assert.Equal(1, Services.GetObjectUsage(DataItem.Project, project).Rows.Count);
            Assert.Equal(0L, Host.Scalar(host.Users.Datastore, "Select count(*) From alcGlobalLock"));
        }
    }
}
