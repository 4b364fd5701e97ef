/*
 * Adds fields that Serialize does not write, such as callbacks, the target project and an execute
 * flag, plus a view of type as Project.FileType.
 */
using System;
using System.Collections.Generic;
using ralveto;
using amazon.lib;

namespace vim
{
  public partial class SMiscFileOperation
  {                    
    /// <summary>
    /// Casts by underlying number both ways, so each member maps to the member with the same
    /// number.
    /// </summary>
    public Project.FileType fileType { get { return (Project.FileType)type; } set { type = (FileType)value; } }

    public override string ToString()
    {
      return string.Format("{0}.{1}", fileType, code);
    }

    public bool execute = false;
    public ProjectReference projectReference = null;
    public Action<Result, Project.MiscFileItem> answer = null;
    public Action<ResultInfo, List<Project.MiscFileItem>> answerBatch = null;
    public bool noInvokeListeners = false;
    public Project project;
    public SSheets sheets;
    public SViewPoint viewpoint;
  }
}
