/*
 * Sets up the state every test needs and answers modal dialogs shown by the code under test. The
 * constructor starts a SqlServer on a new temporary folder and points a DatastoreSpec at it. It
 * then replaces the static ilLIB.AppFlags and Services.ApplicationManagement and creates the three
 * services, so a Host must exist before any service call. Because this state is static, the
 * assembly turns off parallel test runs. Tests call Answer, with actions from Press or Pick,
 * before the call that opens dialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HostServices;
using ILVSLib;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixroVio.Tests
{
    /// <summary>Does the host's part: a SQL Server stand-in on a new data folder, the flags, and the
    /// three services created and handed to Services as the host does.</summary>
    class Host
    {
        public readonly DatastoreSpec Spec;
        public readonly bririzoServerApplicationManagementHostServices Users;
        public readonly bririzoServerLibHostServices Library;
        public readonly bririzoServerProjectsHostServices Projects;

        public Host(bool commonDB = false)
        {
            SqlServer server = SqlServer.Start(Path.Combine(Path.GetTempPath(), "ixroVio-" + Guid.NewGuid()));
            Spec = new DatastoreSpec { ServerName = server.Address, DBName = "bririzoProjects" };
            // AdminId and AdminPassword are what RegisterAdmin uses; UserGID is new for each host,
            // so each test acts as a user of its own.
            ilLIB.AppFlags = new ApplicationFlags { CommonDB = commonDB, AdminId = "admin", AdminPassword = "secret", UserGID = Guid.NewGuid().ToString() };
            Services.ApplicationManagement = Users = new bririzoServerApplicationManagementHostServices(Spec);
            Library = new bririzoServerLibHostServices(Spec);
            Projects = new bririzoServerProjectsHostServices(Spec);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no rows.
        /// </summary>
        public static object Scalar(ILVSLib.Datastores.Datastore datastore, string sql)
        {
            var dt = datastore.CreateAndLoadDatatable("t", sql);
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        /// <summary>Answers the next dialogs, one action each, as a user would.</summary>
        public static void Answer(params Action<Form>[] answers)
        {
            int next = 0;
            Form last = null;
            // A Windows Forms timer ticks on the UI thread, so it keeps firing inside a modal
            // dialog's message loop and can act on that dialog.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // `last` skips the dialog just answered, which may still be open on the next tick;
                // each new dialog gets the next action in order.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && f != last);
                if (form == null)
                    return;
                last = form;
                answers[next++](form);
                if (next == answers.Length)
                    timer.Dispose();
            };
            timer.Start();
        }

        public static Action<Form> Press(string button)
        {
            // Only the form's direct child buttons are searched. '&' mnemonic markers are removed,
            // so "&OK" matches "OK"; First throws if no button matches.
            return form => form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        public static Action<Form> Pick(string text)
        {
            return form =>
            {
                // The form must have exactly one ListView holding exactly one item with that text;
                // the item is selected, then OK is pressed.
                form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text == text).Selected = true;
                Press("OK")(form);
            };
        }
    }
}
