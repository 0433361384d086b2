/*
 * Plugin contract for opening against a host, tracking the current user, and exporting or
 * importing projects by ID through a server-side database file.
 */
using System.Collections.Generic;

namespace MelviRix.TestServer
{
    public interface ITestServicePlugin
    {
        bool Open(string hostName);
        void Close();
        void SetCurrentUser(long id, string name);

        bool ExportProjects(List<long> projectIds, string dbFilePathInServer);
        bool ImportProjects(string dbFilePathInServer, long parentID, List<long> projectIds, bool overwrite);
    }
}
