/*
 * Declares a constant environment variable name and a field-only class holding a path, a view id,
 * workset ids and two sync flags.
 */
using System.Collections.Generic;

namespace vim
{
    public class ExportNightEnvVariable
    {
        public const string Name = "EVVIREL_EXPORT_FILE";
    }

    public class ExportNightEnv
    {
        public string path;
        public string view_uuid;
        public List<string> worksetUUIDs;
        public bool sync_with_central;
        public bool sync_with_central_relinquish;
    }
}
