// Stand-in for the maker's ILVSLib: the application's flags and helpers (ilLIB) and its dialogs,
// real WinForms windows.
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ILStandardLIB;
using ILVSLib.Datastores;

namespace ILVSLib
{
    public class ApplicationFlags
    {
        public bool CommonDB;
        public string UserGID = "";
        public string AdminId;
        public string AdminPassword;
    }

    /// <summary>The host program's global object: a plain stand-in for the host; a host hands in its own.</summary>
    public class ApplicationGlobal
    {
        public virtual void PassDataFromLayerToMeasurement(DatastoreSpecBase dsSpec) { }
        public virtual void SetDrawingsTypes(DatastoreSpecBase dsSpec) { }
    }

    public static class ilLIB
    {
        public static ApplicationFlags AppFlags = new ApplicationFlags();
        public static ApplicationGlobal ApplicationGlobalObject = new ApplicationGlobal();
        /// <summary>The application's language, upper or lower case.</summary>
        public static string LanguageTwoLetters = "en";

        public static string ReadToken(string key, string str, string separator)
        {
            foreach (string part in str.Split(new[] { separator }, StringSplitOptions.None))
            {
                int i = part.IndexOf('=');
                if (i > 0 && part.Substring(0, i).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(i + 1);
            }
            return "";
        }

        public static string WriteToken(string key, string str, string value, string separator)
        {
            return String.Join(separator, str.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Where(part => !part.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                .Concat(new[] { key + "=" + value }));
        }

        public static string EncryptPassword(string password)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
        }

        public static bool IsGuid(string s)
        {
            Guid g;
            return s != null && Guid.TryParse(s, out g);
        }

        public static bool IsEqual(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static void MessageExceptionRsrc(string name)
        {
            throw new Exception(ilStandardLIB.RsrcMngr.GetStrRsrc(name));
        }

        public static void MsgBoxRsrc(string name)
        {
            MessageBox.Show(ilStandardLIB.RsrcMngr.GetStrRsrc(name));
        }

        /// <summary>Leaves the named columns (separated by ';') editable and the others read-only.</summary>
        public static void SetColumnsToEditable(DataTable dt, string columns)
        {
            string[] editable = columns.Split(';');
            foreach (DataColumn column in dt.Columns)
                column.ReadOnly = !editable.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Appends the child's rows to the parent, with the child's other columns when addColumns.</summary>
        public static DataTable MergeTables(DataTable parent, DataTable child, bool addColumns)
        {
            foreach (DataColumn column in child.Columns)
                if (addColumns && !parent.Columns.Contains(column.ColumnName))
                    parent.Columns.Add(column.ColumnName, column.DataType);
            foreach (DataRow row in child.Rows)
            {
                DataRow merged = parent.NewRow();
                foreach (DataColumn column in child.Columns)
                    if (parent.Columns.Contains(column.ColumnName))
                        merged[column.ColumnName] = row[column];
                parent.Rows.Add(merged);
            }
            return parent;
        }
    }

    /// <summary>Lists the table's named columns under their captions; OK returns the chosen row's key in Res.</summary>
    public class ilSelFromDT : Form
    {
        public string Res;

        public ilSelFromDT(Guid operationId, DataTable dt, string name, string fields, string keyField, string caption, object prms, string captions)
        {
            Name = name;
            Text = caption;
            string[] names = fields.Split(',');
            var list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
            foreach (string field in names)
            {
                string header = ilLIB.ReadToken("FN_" + field, captions ?? "", ";");
                list.Columns.Add(header == "" ? field : header, 150);
            }
            foreach (DataRow row in dt.Rows)
                list.Items.Add(new ListViewItem(names.Select(field => row[field].ToString()).ToArray()) { Tag = row[keyField].ToString() });
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            ok.Click += (s, e) =>
            {
                if (list.SelectedItems.Count != 1)
                    return;
                Res = (string)list.SelectedItems[0].Tag;
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { list, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    /// <summary>A window that shows a wait message while work goes on.</summary>
    public class ilWaitMessageFrm : Form
    {
        readonly Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public ilWaitMessageFrm()
        {
            Controls.Add(label);
            Size = new Size(300, 100);
            StartPosition = FormStartPosition.CenterScreen;
        }

        public void ShowWait(string caption, string message)
        {
            Text = caption;
            label.Text = message == "" ? ilStandardLIB.RsrcMngr.GetStrRsrc("PleaseWait") : message;
            Show();
            Application.DoEvents();
        }

        public void CloseWait()
        {
            Close();
        }
    }
}
