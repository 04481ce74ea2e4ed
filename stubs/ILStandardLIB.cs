// Stand-in for the maker's ILStandardLIB: the admin's GID, the resource strings (one small table)
// and a string helper.
using System.Collections.Generic;

namespace ILStandardLIB
{
    public class ResourceStrings
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "SelectProject", "Select a project" },
            { "ProjectCode", "Project code" },
            { "Title", "Title" },
            { "DeletionOfOpenProjectNotAllowed", "The project is open or in use and can't be deleted." },
            { "ProjectDeletionWarning", "Project {0} and all its data will be deleted. Go on?" },
            { "DeleteProjectCaption", "Delete project" },
            { "ConfirmDelete", "Are you sure?" },
            { "UserAlreadyConnected", "The user is already connected." },
            { "MaxUsersNoReached", "The licence's number of concurrent users is reached." },
            { "MeasurementWorkItemNotFound", "The measurement's work item is not in the project." },
            { "PleaseWait", "Please wait..." },
        };

        public string GetStrRsrc(string name)
        {
            string text;
            return strings.TryGetValue(name, out text) ? text : name;
        }
    }

    public static class ilStandardLIB
    {
        public const string AdminGID = "00000000-0000-0000-0000-000000000001";
        public static readonly ResourceStrings RsrcMngr = new ResourceStrings();

        /// <summary>Returns the text before the token and leaves what follows it in str.</summary>
        public static string StrUpToToken(ref string str, string token)
        {
            int i = str.IndexOf(token);
            string part = i < 0 ? str : str.Substring(0, i);
            str = i < 0 ? "" : str.Substring(i + token.Length);
            return part;
        }
    }
}
