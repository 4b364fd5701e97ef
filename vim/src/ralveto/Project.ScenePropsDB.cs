using System;
using System.Collections;
using System.Collections.Generic;
using amazon;
using amazon.lib;
using vim;
using ralveto.db;
using SQLite;
using System.Linq.Expressions;
using System.Reflection.Emit;

using LocalPath=System.String;
using RemotePath=System.String;


using ContentId = System.Int32;
using Obj3DPropId=System.Int32;
using MergedId = System.Int32;
using MergedTable = System.Collections.Generic.Dictionary<System.Int32, System.String>;
using System.IO;

namespace ralveto
{
    public partial class Project : IEnumerable, IDisposable, IEnumerable<ProjectEntry>
    {
        /// <summary>
        /// use relative path as argument
        /// </summary>
        public partial class Scene
        {
            public string SceneDir {
                get {
                    return Path.Combine(prj.Prj4_currentBranchFolderPath(), SceneLocalDir);
                }
            }
            public string SceneLocalDir {
                get {
                    return Project.getCloudScenePath(sceneId,string.Empty);
                }
            }
            public void CreatePropsDB(string path)
            {
                // A null or empty path gets a new name of 32 hex digits with a .db extension
                // inside the scene folder; dbPath stays relative to the branch folder.
                dbPath = !string.IsNullOrEmpty(path) ? path : Path.Combine(SceneLocalDir, Path.ChangeExtension(Guid.NewGuid().ToString("N"), "db"));
                var props_db_path = Path.Combine(prj.Prj4_currentBranchFolderPath(), dbPath);

                Utils.EnsureDirectory(props_db_path);
                _dbProps = new SQLiteConnection(props_db_path, true);
                Log.Write(ralveto.Utils.GlobalConfig.LogFlag.Content, "Creating db : '{0}'", props_db_path);
                { var cmd = new SQLiteCommand(dbProps);
                cmd.CommandText = "PRAGMA page_size=4096";
                cmd.ExecuteNonQuery();
                }
                { var cmd = new SQLiteCommand(dbProps);
                cmd.CommandText = "PRAGMA synchronous=OFF";
                cmd.ExecuteNonQuery();
                }
                { var cmd = new SQLiteCommand(dbProps);
                cmd.CommandText = "PRAGMA temp_store=MEMORY";
                cmd.ExecuteNonQuery();
                }
                // The transaction is left open when the method returns; the tables are created and
                // emptied inside it, so they start empty even when the file already existed.
                dbProps.BeginTransaction();
                dbProps.CreateTable<ralveto.db.ObjectsInSceneHierarchy>();
                dbProps.CreateTable<ralveto.db.ObjectPropertiesHierarchy>();
                dbProps.CreateTable<ralveto.db.PropertyKeysValues>();
                dbProps.CreateTable<ralveto.db.StringsDictionary>();
                dbProps.DeleteAll<ralveto.db.ObjectsInSceneHierarchy>();
                dbProps.DeleteAll<ralveto.db.ObjectPropertiesHierarchy>();
                dbProps.DeleteAll<ralveto.db.PropertyKeysValues>();
                dbProps.DeleteAll<ralveto.db.StringsDictionary>();
            }

            public string CytatecPath {
                get {
                    return Path.Combine(SceneDir,CytatecName);
                }
            }
        }
    }
}
