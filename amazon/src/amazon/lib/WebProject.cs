/*
 * A Project subclass that refuses item saving and screenshot or track listing. Its static export
 * packages a project for a browser player. The export cleans the name, then creates a zip project
 * with cloned params and copies in the settings and current scene. After committing the zip, it
 * writes an HTML page from a template and hands off to BelbevikProject.ExportSceneToWebFolder. Any
 * exception along the way is logged and reported as UnexpectedError.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;    // Regex for project name parsing
using amazon.lib.db;
using ralveto;

namespace amazon.lib
{
    public class WebProject: Project
    {

        protected WebProject(string path) : base(path) { }

        /// <summary>
        /// Loads local revision params right away. On any failure the half-built project is
        /// disposed before the exception is rethrown, so callers never receive it.
        /// </summary>
        public static WebProject Create(Stream stream, string path)
        {
            WebProject project = new WebProject(path);
            try
            {
                project.getRevisionParamsLocal();
            } 
            catch
            {
                project.Dispose();
                throw;
            }
            return project;
        }

        public override String SaveItem(
            String nameOrPath,
            System.IO.MemoryStream stream,
            FileType fileType = 0,
            DateTime? date = null,
            MemoryStream thumbnail = null,
            String thumbnailExt = null,
            bool disposeStream = false,
            Action<Result, MiscFileItem> answer = null)
        {
            // Saving items is not supported for this project type.
            throw new NotSupportedException();
        }

        protected override Result GetScreenshotsOrTracks(FileType fileType, out List<MiscFileItem> list)
        {
            list =  null;
            // Always returns UnexpectedError with a null list.
            return Result.UnexpectedError;
        }



        /// <summary>
        /// The template is found relative to the executing assembly's folder. The output path is
        /// plain concatenation of folder and pagename, so folder must end with a separator. In the
        /// regex pattern each '.' matches any character.
        /// </summary>
        static private void createHtmlPage(string templateFolder, string pagename, string folder, string projectFileName)
        {
            var dll_path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var templateFileName = Path.Combine(dll_path, templateFolder);
            templateFileName = Path.Combine(templateFileName, pagename);

            using (var templateFile = new System.IO.StreamReader(templateFileName))
            using (var page = new System.IO.StreamWriter(folder + pagename))
            {
                string uhtml = templateFile.ReadToEnd();
                uhtml = Regex.Replace(uhtml, @"vimproj.vimproj", projectFileName);
                page.Write(uhtml);
            }
        }

        internal static Result ExportProjectToWebFolder(Project project, string folder)
        {
            try
            {
                //Export html pages and javascripts
                String name = project.Name;
                // Uri.EscapeUriString leaves '#' and '&' as they are, and in a URL they would
                // start a fragment or query. They are therefore replaced before escaping.
                name = name.Replace("#", @"_");
                name = name.Replace("&", @"_");
                var encodedName = Uri.EscapeUriString(name);
                // The zip on disk uses the unescaped name, while the HTML page refers to the
                // escaped one.
                using (var projectOut = Project.Create(folder + name + ".zip", null, FileAccess.ReadWrite)) 
                {
                    projectOut.CreateZIPStorage(projectOut.ProjectPath);

                    // collect all form project params
                    var pp = project.getRevisionParamsLocal();
                    if (pp != null)
                    {
                        // Cloning keeps the source project's params unchanged while the bucket and
                        // misc files are cleared for the export.
                        pp = pp.Clone();
                        pp.bucketName = null;
                        pp.miscFiles = null;
                        pp.lastScene = project.GetSceneName();
                        projectOut.Params = pp;
                        projectOut.writeRevisionParamsLocal(DateTime.Now, false, true);
                    }
                    else
                    {
                        Log.Write("ExportProjectToWebFolder: missing local params");
                        // Returning here still disposes projectOut through the using block.
                        return Result.FileNotFound;
                    }

                    // replace settings to one with real current scene
                    DateTime date;
                    // The copied entry keeps the source file's date through the out parameter.
                    var settingsStream = project.GetItemStreamCopy(@".vzr/settings", out date);
                    if (settingsStream != null)
                        projectOut.ReplaceFileInZIP(@".vzr/settings", settingsStream, date, disposeStream: true);
                    else
                        Log.Write("No Settings file.");

                    // pp.lastScene was set from GetSceneName above. A missing scene is skipped
                    // without logging.
                    var sceneStream = project.GetItemStreamCopy(pp.lastScene, out date, FileType.Scene);
                    if (sceneStream != null)
                        projectOut.ReplaceFileInZIP(Project.MakePath(FileType.Scene, pp.lastScene), 
                            sceneStream, date, disposeStream: true);


                    // Commits the zip changes before projectOut is disposed at the end of the
                    // using block.
                    projectOut.CommitUpdates();
                }

                // The page is written only after the zip is closed, and it points at the escaped
                // zip name.
                createHtmlPage(@"../../templates/web/", @"WebPlayer.html", folder, encodedName + ".zip");

                return BelbevikProject.ExportSceneToWebFolder(project, name, folder);
            }
            catch (Exception e)
            {
                // Failures from reading the template or from the zip steps all end up here.
                Log.Write("ExportProjectToWebFolder: UnexpectedError: {0}", e.ToString());
                return Result.UnexpectedError;
            }
        }
    }
}
