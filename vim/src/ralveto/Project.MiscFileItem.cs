/*
 * Extends the partial Project class with a serializable misc-file record and with database access
 * for sheets and viewpoints. MiscFileItem mirrors a vim.SMiscFileItem: a constructor copies one
 * in, from merges one in and reports whether a relevant field changed, and create writes one back
 * out, while private helpers compare nested viewpoint data with float tolerances. The Prj4_
 * lookups check the project's document cache first, then query document content and, failing that,
 * document-part content inside try_transaction_rollback, caching hits only when no explicit
 * revision was given. Adding a viewpoint writes a document or part row plus path and body content
 * rows through try_transaction_commit. The rest records mobile-copy fingerprints, regenerates row
 * uuids in bulk and adapts zip entries to ProjectEntry.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;   // Encoding
using System.IO;     // Path
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using amazon;
using amazon.lib;
using System.Xml.Serialization;

using LitJson;

using SQLite;

using ralveto;
using ralveto.db;
using ralveto.scene;

namespace ralveto {
 public partial class Project : IEnumerable< ProjectEntry > {
   /// <summary>
   /// Local record of one misc file (screenshot, track, sheet or view) that converts to and from
   /// vim.SMiscFileItem and can be merged with a newer copy through from.
   /// </summary>
   [System.Serializable]
   public class MiscFileItem {
    public MiscFileItem( ) {
      // Only the creation time is set here; the other fields keep their initializers, so id starts
      // at -1 and type at its default.
      dateCreated = DateTime.Now;
    }

    /// <summary>
    /// Copies every field of the incoming item, translating its type through getFileType;
    /// durationSec is stored into durationMS as is, with no unit scaling applied.
    /// </summary>
    public MiscFileItem( vim.SMiscFileItem sm ) {
       guid              = sm.Id;
       title             = sm.Title;
       type              = getFileType( sm.type );
       id                = sm.belbevik_id;
       previewImageLink  = sm.previewImageLink;
       fullImageLink     = sm.fullImageLink;
       soundLink         = sm.soundLink;
       dateCreated       = sm.created;
       durationMS        = sm.durationSec;
       firstFrame        = sm.firstFrame;
       viewpoint         = sm.viewpoint;
    }

    [ Hidden ]
    public DateTime  dateCreated   { get; private set; }
    [ Hidden ]
    public bool      hasSound      { get { return !string.IsNullOrEmpty( soundLink ); } }
    [ Hidden ]
    public string    Key           { get { return type == FileType.Views ? guid : title; } }

    /// <summary>
    /// Reports whether a preview link points off the local machine or into the project's local
    /// storage folder. An absolute URI with any scheme other than file (http, https) gives true at
    /// once; otherwise the link must begin with the storage path.
    /// </summary>
    public static bool IsCloudPreviewLink( string previewImageLink, Project project, FileType type )
    {
      if( string.IsNullOrEmpty( previewImageLink ) )
        return false;
      Uri uri;
      // Relative paths fail TryCreate and file URIs fail the scheme test, so both fall through to
      // the storage-path prefix check.
      if( Uri.TryCreate( previewImageLink, UriKind.Absolute, out uri ) )
      {
        if( uri.Scheme != Uri.UriSchemeFile )
          return true;
      }

      string path = project.Params.GetLocalStoragePath();
      if( !string.IsNullOrEmpty( path ) )
      {
        // Both strings are normalized to the platform separator first, so "C:/store/a.png" matches
        // a storage path of "C:\store" on Windows; the prefix comparison stays case-sensitive.
        path = path.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );
        string ps = previewImageLink.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );
        if( ps.StartsWith( path ) )
          return true;
      }
      return false;
    }

    /// <summary>
    /// Screenshots and views count as cloud items once they carry a non-negative id; the initial -1
    /// means no. Tracks and sheets qualify through their preview link or when the project lists
    /// their guid among its misc files of that type. Any other type gives false.
    /// </summary>
    public bool IsCloudItem( Project project )
    {
        if (type == FileType.Screenshot || type == FileType.Views)
        {
            return id >= 0;
        }
        else if (type == FileType.Track || type == FileType.Sheets )
        {
            if (IsCloudPreviewLink(previewImageLink, project, type))
                return true;
            return project.ContainsInMiscFiles( type, guid );
        }
        return false;
    }

    /// <summary>
    /// Absolute-difference test with a strict bound: with the default 0.0001, 1.00005 and 1.0 are
    /// equal but 1.0001 and 1.0 are not.
    /// </summary>
    private static bool floatEq( float a, float b, float eps = 0.0001f )
    {
      return Math.Abs( a - b ) < eps;
    }
    private static bool vec3Equals( vim.Vector3 a, vim.Vector3 b, float eps = 0.0001f )
    {
      return floatEq( a.x, b.x, eps ) && floatEq( a.y, b.y, eps ) && floatEq( a.z, b.z, eps );
    }
    /// <summary>
    /// Position uses the looser 0.01 tolerance while direction vectors, fov and scale use 0.0001;
    /// the camera type must match exactly.
    /// </summary>
    private static bool cam3Equals( vim.CameraTransform a, vim.CameraTransform b )
    {
      return vec3Equals( a.position, b.position, 0.01f ) && vec3Equals( a.forward, b.forward ) &&
             vec3Equals( a.up, b.up ) && floatEq( a.fov, b.fov ) && floatEq( a.viewToWorldScale, b.viewToWorldScale ) && a.type == b.type;
    }
    /// <summary>
    /// A null list and an empty list are treated as equal here. Otherwise both lists must have the
    /// same length and pairwise-equal groups in the same order, and the comparison recurses through
    /// visGroupEquals into each group's children.
    /// </summary>
    private static bool listVisGroupEquals( List< vim.VisGroup > a, List< vim.VisGroup > b )
    {
      if( a == b )
        return true;
      var empty_a = a == null || a.Count == 0;
      var empty_b = b == null || b.Count == 0;
      if( empty_a && empty_b )
        return true;

      if( a == null || b == null )
        return false;

      if( a.Count != b.Count )
        return false;

      // Order-sensitive: the same groups in a different order compare unequal.
      for( int i = 0; i < a.Count; ++i )
      {
        if( !visGroupEquals( a[ i ], b[ i ] ) )
          return false;
      }
      return true;
    }
    /// <summary>
    /// Two groups match when name (ordinal, case-sensitive), flags and type agree and their child
    /// lists match recursively; the same reference or two nulls match immediately.
    /// </summary>
    private static bool visGroupEquals( vim.VisGroup a, vim.VisGroup b )
    {
      if( a == b )
        return true;

      if( a == null || b == null )
        return false;

      return string.Equals( a.name, b.name ) && a.flags == b.flags &&
             listVisGroupEquals( a.childs, b.childs ) && a.type == b.type;
    }

    /// <summary>
    /// Planes match when their distances and normals agree within 0.0001; a null plane matches only
    /// another null.
    /// </summary>
    private static bool planesEquals( vim.SPlane a, vim.SPlane b )
    {
      if( a == b )
        return true;
      if( a == null || b == null )
        return false;

      return floatEq( a.dist, b.dist ) && vec3Equals( a.normal, b.normal );
    }

    /// <summary>
    /// Unlike listVisGroupEquals, the null test comes before the emptiness test, so a null list and
    /// an empty list compare unequal here; two non-null lists must agree plane by plane in order.
    /// </summary>
    private static bool planesListEquals( List< vim.SPlane > a, List< vim.SPlane > b )
    {
      if( a == b )
        return true;
      if( a == null || b == null )
        return false;

      var empty_a = a == null || a.Count == 0;
      var empty_b = b == null || b.Count == 0;
      if( empty_a && empty_b )
        return true;

      if( a.Count != b.Count )
        return false;

      for( int i = 0; i < a.Count; ++i )
        if( !planesEquals( a[ i ], b[ i ] ) )
          return false;

      return true;
    }

    /// <summary>
    /// Sections match when singleSectionToUse is equal and the plane lists match under
    /// planesListEquals.
    /// </summary>
    private static bool sectEquals( vim.SSections a, vim.SSections b )
    {
      if( a == b )
        return true;
      if( a == null || b == null )
        return false;

      return a.singleSectionToUse == b.singleSectionToUse && planesListEquals( a.planes, b.planes );
    }

    /// <summary>
    /// Field-by-field viewpoint comparison used by from to decide whether a viewpoint changed. Guid
    /// and name ignore case; camera, sheet position and camera height use the float tolerances
    /// above; the rest use ==.
    /// </summary>
    public static bool ViewpointsEqual( vim.SViewPoint a, vim.SViewPoint b )
    {
      if( a == b )
        return true;
      if( a == null || b == null )
        return false;

      return cam3Equals( a.camera, b.camera ) && string.Equals( a.guid, b.guid, StringComparison.OrdinalIgnoreCase ) &&
             string.Equals( a.name, b.name, StringComparison.OrdinalIgnoreCase ) && a.viewType == b.viewType &&
             visGroupEquals( a.visibilityRoot, b.visibilityRoot ) && a.itemPosition == b.itemPosition &&
             sectEquals( a.sections, b.sections ) &&
             a.changedByUser == b.changedByUser && a.walkMode == b.walkMode &&
             floatEq( a.cameraHeight, b.cameraHeight ) && a.sheetGuid == b.sheetGuid &&
             vec3Equals( a.sheetPosition, b.sheetPosition ) && a.sheetViewPortId == b.sheetViewPortId &&
             a.owningSourceId == b.owningSourceId;
    }

    /// <summary>
    /// Merges a server copy into this item and returns true only when a change the caller should
    /// act on occurred. Several fields are updated silently: link changes on sheets and tracks,
    /// date changes on views and sheets, and a viewpoint filled in for the first time.
    /// </summary>
    public bool from( vim.SMiscFileItem sm ) {
      bool          changed   = false;
      // wrong data
      if( type == FileType.Sheets && dateCreated >= sm.created )
        return false;

      // A guid is only filled in when this item has none; an existing guid is never replaced.
      if( !string.IsNullOrEmpty( sm.Id ) && string.IsNullOrEmpty( guid ) ) {
        guid    = sm.Id;
        changed = true;
      }
      // An empty incoming title never clears the local one.
      if( !string.IsNullOrEmpty( sm.Title ) && title != sm.Title ) {
        title   = sm.Title;
        changed = true;
      }
      // Type is overwritten without counting as a change, and every check below reads the new
      // type.
      type      = getFileType( sm.type );
      if( id != sm.belbevik_id ) {
        id      = sm.belbevik_id;
        changed = true;
      }

      // The link is always taken, but for sheets and tracks it does not by itself mark the item
      // changed.
      if( previewImageLink != sm.previewImageLink ) {
        previewImageLink   = sm.previewImageLink;
        if( type != FileType.Sheets && type != FileType.Track )
          changed     = true;
      }
      if( fullImageLink != sm.fullImageLink ) {
        fullImageLink   = sm.fullImageLink;
        if( type != FileType.Sheets && type != FileType.Track )
          changed     = true;
      }
      if( soundLink != sm.soundLink ) {
        soundLink = sm.soundLink;
        changed   = true;
      }
      // A new timestamp marks a change only for screenshots, tracks and other non-view, non-sheet
      // types.
      if( dateCreated != sm.created ) {
        dateCreated = sm.created;
        if( type != FileType.Views && type != FileType.Sheets )
          changed   = true;
      }

      if( durationMS != sm.durationSec ) {
        durationMS    = sm.durationSec;
        changed       = true;
      }

      if( firstFrame != sm.firstFrame ) {
        firstFrame    = sm.firstFrame;
        changed       = true;
      }

      // The new viewpoint is always stored when it differs, but only replacing an existing one
      // counts as a change; going from null to a value stays silent.
      if( !ViewpointsEqual( viewpoint, sm.viewpoint ) ) {
        if( viewpoint != null )
          changed = true;
        viewpoint   = sm.viewpoint;
      }

      return      changed;
    }

    /// <summary>
    /// Maps the local FileType to the wire enum, the reverse of getFileType; any type not listed
    /// becomes Unknown.
    /// </summary>
    private vim.SMiscFileItem.TypeEnum getSType( FileType type ) {
      switch( type ) {
        case FileType.Screenshot:   return vim.SMiscFileItem.TypeEnum.Screenshot;
        case FileType.Track:        return vim.SMiscFileItem.TypeEnum.Track;
        case FileType.Sheets:       return vim.SMiscFileItem.TypeEnum.Sheet;
        case FileType.Views:        return vim.SMiscFileItem.TypeEnum.Viewpoint;
        default:                    return vim.SMiscFileItem.TypeEnum.Unknown;
      }
    }

    /// <summary>
    /// Builds a fresh wire item from the current fields; the created time comes from the argument
    /// rather than dateCreated, so the caller picks the timestamp sent.
    /// </summary>
    public vim.SMiscFileItem create( DateTime created ) {
      vim.SMiscFileItem     sm  = new vim.SMiscFileItem();
      sm.type               = getSType( type );
      sm.Id                 = guid;
      sm.Title              = title;
      sm.belbevik_id         = id;
      sm.previewImageLink   = previewImageLink;
      sm.fullImageLink      = fullImageLink;
      sm.soundLink          = soundLink;
      sm.created            = created;
      sm.durationSec        = durationMS;
      sm.firstFrame         = firstFrame;
      sm.viewpoint          = viewpoint;
      return sm;
    }

    /// <summary>
    /// Views, and screenshots still at a negative id, are reduced to title, guid and id; every
    /// other item goes through JsonMapper whole.
    /// </summary>
    public string ToBriefJson() {
      if( type == FileType.Views || ( type == FileType.Screenshot && id < 0 ) ) {
        JsonData      json  = new JsonData();
        json[ "title" ]     = title;
        json[ "guid" ]      = guid;
        json[ "id" ]        = id;
        return JsonMapper.ToJson( json );
      }
      return JsonMapper.ToJson( this );
    }

    /// <summary>
    /// -1 marks an item without an assigned id; IsCloudItem and ToBriefJson test for negative
    /// values.
    /// </summary>
    public int      id      = -1;

    public string   guid;
    public string   title;
    public string   previewImageLink;   // превью картинка
    public string   fullImageLink;    // большая картинка
    public string   soundLink;    // F_MISC_FILES/X.3gp
    /// <summary>
    /// Filled from durationSec in both the constructor and from.
    /// </summary>
    public int      durationMS;   // length in msec. sound+video

    // thumbnail to screenshot
    public string   firstFrame;

    [Hidden]
    public FileType   type;       // no serialize
    [Hidden]
    public vim.SViewPoint viewpoint;  // no serialize

    /// <summary>
    /// Produces text such as "Views [abc] -1": type, guid in brackets, then id.
    /// </summary>
    public override string ToString() {
      return  string.Format( "{0} [{1}] {2}", type, guid, id );
    }
   }

   /// <summary>
   /// Returns the sheet for an external uuid, or null when no path or body content exists. Without
   /// a revision the current one is used and the cache is read and written; an explicit revision
   /// skips the cache both ways so older versions never replace cached current ones.
   /// </summary>
   public Sheet Prj4_GetSheet( string external_uuid, ProjectRev revision = null ) {
     ProjectRev                       rev = currentProjectRev;
     if( revision == null ) {
       // A cached document of another type yields null through the as cast, without falling back
       // to the database.
       IDocument                      doc = documentsCacheGet( external_uuid );
       if( doc != null )
         return  doc as Sheet;
     } else
       rev                        = revision;
     Sheet                          sheet = null;
     try_transaction_rollback( delegate( SQLiteConnection dbc ) {
       Responce                       ri    = queryDocumentContentExternal( external_uuid, DocumentContentType.path, rev );
       Responce                       bi    = null;
       // Document-level content is tried first; only when it has no path location does the lookup
       // move on to document-part content for the same uuid.
       if( ri != null && ri.location != null ) {
         bi    = queryDocumentContent( ri.id, DocumentContentType.body, rev );
       } else {
         ri    = queryDocumentPartContentExternal( external_uuid, DocumentContentType.path, rev );
         if( ri != null && ri.location != null )
           bi  = queryDocumentPartContent( ri.part_id, DocumentContentType.body, rev );
       }
       // A sheet is built only when a body with a location was found, from either the document or
       // the part branch.
       if( bi != null && bi.location != null ) {
         sheet = new Sheet( this, dbc, ri, bi );
         if( revision == null )
           documentsCacheAdd( external_uuid, sheet, false );
       }
       return  ResultInfo.Ok;
     } );
     return  sheet;
   }

   //
   // ключ - значение виджета Описание (Key - value of Description field)
   // значение - множество листов с таким значением (value - sheet collection with according value)
   //
   public IDictionary< string, HashSet< string > > Prj4_GetSheetGroups() {
     // Groups every sheet's description entries by key, each key mapping to the set of distinct
     // values seen. For example, two sheets with "Floor"="1" and "Floor"="2" plus a third with
     // "Floor"="1" give {"Floor": {"1","2"}}; keys come out sorted by SortedList's default string
     // order.
     List< Sheet >                                   lst     = Prj4_GetListSheets();
     SortedList< string, HashSet< string > >         groups  = new SortedList< string, HashSet< string > >();
     foreach( Sheet sh in lst) {
       vim.SSheet                   s   = sh.sheet;
       // Sheets without a parsed sheet or description data are skipped rather than failing the
       // whole grouping.
       if( s == null || s.desc == null || s.desc.descriptions == null )
         continue;
       foreach( var kv in s.GetDesc() ) {
         addSheetDesc( groups, kv.Key, kv.Value, s.id );
       }
     }
     return  groups;
   }

   /// <summary>
   /// Creates the value set the first time a key appears; the HashSet then drops repeated values.
   /// </summary>
   private void addSheetDesc( IDictionary< string, HashSet< string > > groups, string desc_key, string desc_value, int sheet_id ) {
     HashSet< string >    values;
     if( !groups.TryGetValue( desc_key, out values ) ) {
       values          = new HashSet< string >();
       groups.Add( desc_key, values );
     }
     values.Add( desc_value );
   }

   /// <summary>
   /// Collects every viewpoint stored as a whole document and then every one stored as a document
   /// part, within one try_transaction_rollback call. Cached entries are reused as is; new ones are
   /// added to the list and cache only when a body with a location exists.
   /// </summary>
   public List< ViewPoint> Prj4_GetViewPoints() {
     List< ViewPoint >    lst     = new List< ViewPoint>();
     try_transaction_rollback( delegate( SQLiteConnection dbc ) {
       List<Responce>     res     = queryDocuments( DocumentType.view, DocumentContentType.path, null );
       if( res != null ) {
         foreach( Responce r in res ) {
           if( r.location != null ) {
             // Document-level views are cached under external_uuid, part-level ones below under
             // part_external_uuid.
             IDocument      doc     = documentsCacheGet( r.external_uuid );
             if( doc != null )
               lst.Add( doc as ViewPoint );
             else {
               ViewPoint        vp      = new ViewPoint( this, r );
               Responce         body    = queryDocumentContent( vp.id, DocumentContentType.body );
               if( body != null && body.location != null ) {
                 vp.body_responce      = body;
                 vp.setLink( queryDocumentContent( vp.id, DocumentContentType.link ) );
                 lst.Add( vp );
                 documentsCacheAdd( r.external_uuid, vp, false );
               }
             }
           }
         }
       }
       // Part-level views come from second queries, so a view present both ways appears twice in
       // the result.
       res     = queryDocumentParts( DocumentPartType.view, DocumentContentType.path );
       if( res != null ) {
         foreach( Responce r in res ) {
           if( r.location != null ) {
             IDocument      doc     = documentsCacheGet( r.part_external_uuid );
             if( doc != null )
               lst.Add( doc as ViewPoint );
             else {
               ViewPoint        vp      = new ViewPoint( this, r );
               Responce         body    = queryDocumentPartContent( vp.part_id, DocumentContentType.body );
               if( body != null && body.location != null ) {
                 vp.body_responce      = body;
                 vp.setLink( queryDocumentContent( vp.id, DocumentContentType.link ) );
                 lst.Add( vp );
                 documentsCacheAdd( r.part_external_uuid, vp, false );
               }
             }
           }
         }
       }
       return  ResultInfo.Ok;
     } );
     return  lst;
   }

   /// <summary>
   /// Same lookup order as Prj4_GetSheet: cache for the current revision, then document content,
   /// then document-part content. The early return inside the first branch means the part lookup
   /// runs only when the document path or its body is missing.
   /// </summary>
   public ViewPoint Prj4_GetViewPoint( string external_uuid, ProjectRev revision = null ) {
     ProjectRev           rev     = currentProjectRev;
     if( revision == null ) {
       IDocument            doc     = documentsCacheGet( external_uuid );
       if( doc != null )
         return  doc as ViewPoint;
     } else
       rev                        = revision;
     ViewPoint            result  = null;
     try_transaction_rollback( delegate( SQLiteConnection dbc ) {
       Responce           r       = queryDocumentContentExternal( external_uuid, DocumentContentType.path, rev );
       if( r != null && r.location != null ) {
         ViewPoint            vp      = new ViewPoint( this, r );
         // возможно, что следует взять из этой же версии проекта, но из-за проблемы с пересекающимися
         // временными метками можно появиться проблемы
         Responce             body    = queryDocumentContent( vp.id, DocumentContentType.body, rev );
         if( body != null && body.location != null ) {
           vp.body_responce      = body;
           // The link is queried without the revision argument, unlike path and body.
           vp.setLink( queryDocumentContent( vp.id, DocumentContentType.link ) );
           result                = vp;
           if( revision == null )
             documentsCacheAdd( r.external_uuid, vp, false );
           return     ResultInfo.Ok;
         }
       }
       // Reached when no document-level path or body was found; part content is looked up by the
       // same external uuid.
       r     = queryDocumentPartContentExternal( external_uuid, DocumentContentType.path, rev );
       if( r != null && r.location != null ) {
         ViewPoint            vp      = new ViewPoint( this, r );
         Responce             body    = queryDocumentPartContent( vp.part_id, DocumentContentType.body, rev );
         if( body != null && body.location != null ) {
           vp.body_responce      = body;
           vp.setLink( queryDocumentContent( vp.id, DocumentContentType.link ) );
           result                = vp;
           if( revision == null )
             documentsCacheAdd( r.part_external_uuid, vp, false );
         }
       }
       return     ResultInfo.Ok;
     } );
     return  result;
   }

   /// <summary>
   /// Reads the uuid straight from the current revision row, which may be null or empty when no
   /// home view is set.
   /// </summary>
   public string Prj4_HomeViewPointUUID { get { return currentProjectRev.home_viewpoint_uuid; } }

   /// <summary>
   /// The getter resolves the stored uuid through Prj4_GetViewPoint, so it uses the cache and
   /// returns null when none is set or none is found.
   /// </summary>
   public ViewPoint Prj4_HomeViewPoint {
     get {
       ProjectRev     pr  = currentProjectRev;
       if( !string.IsNullOrEmpty( pr.home_viewpoint_uuid ) )
         return  Prj4_GetViewPoint( pr.home_viewpoint_uuid );
       return  null;
     }
     set {
       // Assigning null clears the home view. The property flag and the change notification fire
       // only when prj4_HomeViewPointSet actually persisted a change.
       if( prj4_HomeViewPointSet( value != null ? value.UUID : null ) ) {
         Prj4_PropSet( ProjectPropType.home_viewpoint_changed, true );
         opHomeViewPointChanged( true );
       }
     }
   }

   /// <summary>
   /// Persists a new home viewpoint uuid on the current revision and returns true only when a row
   /// was written. Clearing an already empty value, setting the same uuid (ordinal comparison) and
   /// any change while the current revision is the main one all return false without touching the
   /// database.
   /// </summary>
   protected bool prj4_HomeViewPointSet( string uuid ) {
     ProjectRev                 cur     = currentProjectRev;
     if( uuid == null ) {
       if( string.IsNullOrEmpty( cur.home_viewpoint_uuid ) )
         return  false;
     } else {
       if( string.Equals( cur.home_viewpoint_uuid, uuid ) )
         return  false;
     }
     if( Prj4_currentProjectRevIsMain() )
       return  false;
     ResultInfo                 ri      = try_transaction_commit( delegate( SQLiteConnection dbc ) {
       // The in-memory revision object is updated before the row is written, so later reads of
       // currentProjectRev see the new uuid.
       cur.home_viewpoint_uuid = uuid;
       dbc.Update( cur );
       return  ResultInfo.Ok;
     } );
     return  ri.res == Result.Ok;
   }

   /// <summary>
   /// Records a CAD-sourced viewpoint under the current document. It throws when no current
   /// document is set, and returns an UnexpectedError result, without writing, for a missing view
   /// guid, an empty path or a revision that is not an import branch.
   /// </summary>
   public ResultInfo Prj4_AddCadViewPoint( List< string > path, vim.SViewPoint view ) {
     if( data == null || data.CurrentDocumentId == 0 )
       throw new InvalidOperationException( "Invalid data or CurrentDocumentId" );
     return  try_transaction_commit( delegate( SQLiteConnection dbc ) {
       ResultInfo              ri      = new ResultInfo( Result.UnexpectedError );
       // Добавлять эскизы видов не нужно, т.к. они должны быть прочитаны из проэкта
       if( view == null || string.IsNullOrEmpty( view.guid ) )
         return  ri;


       // делать проверку из-за того, что виды могут приходить с разных источников (источник - документ DWG)
       // [ожидаем исправление ошибки в соф-те]
       if( path == null || path.Count == 0 )
         return  ri;
       // Only import branches accept CAD viewpoints; other branch types end here with the error
       // result.
       if( currentProjectRev.branch_type != ProjectBranchType.import )
         return  ri;

       // An existing part with the same document and view guid is reused, so repeated imports add
       // new content rows to one part instead of duplicate parts.
       int                       partId      = 0;
       // При дублирующей точке вида из того же источника (путь), НЕ добавляем нового вида, т.к. вид был добавлен во время
       // чтения списка видов.
       Responce                  rPath       = queryDocumentPartContentExternal( data.CurrentDocumentId,
                                                                                 view.guid, DocumentContentType.path );
       if( rPath != null ) {
         partId                              = rPath.part_id;
       }
       else {
         db.DocumentPart          docPart = new db.DocumentPart() { 
           uuid = Guid.NewGuid().ToString( "N" ), 
                                external_uuid = view.guid,
                                type = ralveto.db.DocumentPartType.view,
                                document_id = data.CurrentDocumentId, 
                                created_project_revision_id = currentProjectRev.id };
         // partId is read from docPart after the insert, so it depends on the insert filling in
         // the new row's key.
         dbc.Insert( docPart );
         partId                              = docPart.id;
       }
       // Each call writes a new path row and a new body row for the current revision, even when
       // the part already existed.
       DocumentPartContent           pContent  = new DocumentPartContent() { uuid = Guid.NewGuid().ToString( "N" ), 
                                                                        document_part_id = partId, 
                                                                        project_revision_id = currentProjectRev.id, 
                                                                        type = DocumentContentType.path, 
                                                                        location = vim.PathLocation.SerializeToBytes(
                                                                          new vim.PathLocation() { items = path }
                                                                        ) };

       dbc.Insert( pContent );

       DocumentPartContent           bContent  = new DocumentPartContent() { uuid = Guid.NewGuid().ToString( "N" ),
                                                                        document_part_id = partId, 
                                                                        project_revision_id = currentProjectRev.id, 
                                                                        type = DocumentContentType.body, 
                                                                        location = vim.SViewPoint.SerializeToBytes( view )
                                                                      };

       dbc.Insert( bContent );

       return  ResultInfo.Ok;
     } );
   }

   /// <summary>
   /// Creates a user viewpoint as a standalone document with path and body content for the current
   /// revision. It returns null without writing for a missing guid, an empty path or the main
   /// revision.
   /// </summary>
   public ViewPoint Prj4_AddUserViewPoint( List< string > path, vim.SViewPoint sViewPoint ) {
     if( sViewPoint == null || string.IsNullOrEmpty( sViewPoint.guid ) )
       return  null;
     if( path == null || path.Count == 0 )
       return  null;
     if( Prj4_currentProjectRevIsMain() )
       return  null;
     // Rows are built before the transaction opens; prj4_AddViewPoint inserts them inside it.
     db.Document             doc     = new db.Document() {
                                        uuid = Guid.NewGuid().ToString( "N" ),
                                        external_uuid = sViewPoint.guid,
                                        type = ralveto.db.DocumentType.view,
                                        created_project_revision_id = currentProjectRev.id
                                      };
     DocumentContent         path_content  = new DocumentContent() { uuid = Guid.NewGuid().ToString( "N" ),
                                                                    project_revision_id = currentProjectRev.id,
                                                                    type = DocumentContentType.path,
                                                                    location = vim.PathLocation.SerializeToBytes(
                                                                      new vim.PathLocation() { items = path } ) };
     DocumentContent         body_content  = new DocumentContent() { uuid = Guid.NewGuid().ToString( "N" ),
                                                                    project_revision_id = currentProjectRev.id,
                                                                    type = DocumentContentType.body,
                                                                    location = vim.SViewPoint.SerializeToBytes( sViewPoint ) };
     ViewPoint               vp      = null;
     ResultInfo              ri      = try_transaction_commit( delegate( SQLiteConnection dbc ) {
       ResultInfo            res     = prj4_AddViewPoint( dbc, doc, path_content, body_content );
       vp                            = new ViewPoint( this, doc, path_content, body_content );
       return  res;
     } );
     // The new viewpoint enters the cache only when the commit reports Ok.
     if( ri.res == Result.Ok ) {
       if( !string.IsNullOrEmpty( doc.external_uuid ) && vp != null )
         documentsCacheAdd( doc.external_uuid, vp, true );
     }
     return  vp;
   }

   //
   // static
   //
   public static bool IsVimEntry( string entryName ) {
     // The extension comparison is exact and includes the dot, so "a.vim" and "b.vimed" match
     // while "a.VIM" does not.
     string ext = Path.GetExtension( entryName );
     return ( ext == ".vim" || ext == ".vimed");
   }

   /// <summary>
   /// Pairs a file path with its CRC value.
   /// </summary>
   private struct FileData {
    public string      path;
    public long        crc;
    public FileData( string path, long crc ) {
      this.path   = path;
      this.crc    = crc;
    }
   }

   /// <summary>
   /// Holds two lists of vim file names, one for the local copy and one for the project.
   /// </summary>
   public class DiffInfo {
     public List< string >       localCopyVims;
     public List< string >       projectVims;
   }

   //
   // добавляем также объекты для проверки изменения данных с мобильных устройств
   //
   private static void
   recordMobileCopyFingerprints( SQLiteConnection dbc, IContent content ) {
    // For each content location flagged as a mobile copy, hashes the cloud path and makes sure a
    // matching CloudContent row exists. A new path inserts a CloudContent and a
    // CloudFileFingerprint; a path already stored with a different fingerprint throws.
    if( content == null )
      return;
    int           len = content.Pathes();
    for( int i = 0; i < len; ++i ) {
      vim.ItemLocation    il  = content.GetLocation( i );
      if( il != null && ( il.cloud_flags & vim.ItemLocation.FLAG_MOBILE_COPY ) != 0 ) {
        string          cp  = content.CloudPathByIndex( i );
        // cloud_fingerprint and cloud_param are computed from the lowercased path, but fingerprint
        // from the path as written, so "Docs/A.png" and "docs/a.png" share a lookup hash yet
        // differ in fingerprint and trigger the exception below.
        string          csp = cp.ToLowerInvariant();
        Fingerprint     fp  = new Fingerprint();
        fp.cloud_fingerprint
                        = (long)vim.Hash.Long( csp );
        fp.cloud_param      = (long)vim.Hash.Long1( csp );
        fp.fingerprint      = (long)vim.Hash.Long( cp );
        // The hashes are computed before this test, but rows are only looked up or written for a
        // non-empty cloud path.
        if( !string.IsNullOrEmpty( cp ) ) {
          CloudContent  cc  = dbc.Table< CloudContent >().Where( row => row.hash == fp.cloud_fingerprint 
                                                                     ).OrderBy( row => row.id ).FirstOrDefault();
          if( cc == null ) {
            vim.ItemLocation  ml  = new vim.ItemLocation( true ) {
                                                              file_name = cp, 
                                                              cloud_flags = il.cloud_flags,
                                                              cloud_hash = il.cloud_hash, 
                                                              cloud_size = il.cloud_size, hash = il.hash, size = il.size };
            CloudContent      ccc  = new CloudContent() { 
                                                              hash = fp.cloud_fingerprint, 
                                                              fingerprint = fp.fingerprint,
                                                              cloud_param = fp.cloud_param, 
                                                              location = vim.ItemLocation.SerializeToBytes( ml ) };
            dbc.Insert( ccc );
            CloudFileFingerprint      cff   = new CloudFileFingerprint( fp );
            // CreateTable runs before the insert so the fingerprint table exists the first time a
            // mobile copy is recorded.
            dbc.CreateTable< CloudFileFingerprint >();
            dbc.Insert( cff );
          } else if( cc.fingerprint != fp.fingerprint  ) {
            // Aborts the enclosing operation; the message carries both fingerprints and both path
            // forms.
            throw new InvalidOperationException( "fingerprint != " + cc.fingerprint + "Different size metrics on cloud: "+ fp.fingerprint + " at " + cp + " - " + csp );
          }
        }
      }
    }
   }

   // также одноразовая операция для того, чтобы устранить проблему с неправильной нумерацией таблиц в первых версиях
   // enviro плагина
   //  должны касаться всех типов ревизий проекта, но, возможно, не всех версиях плагина
   //
   private ResultInfo renameGuids( SQLiteConnection dbc ) {
     //
     // ревизия проекта
     //
     var                  projqry = from row in dbc.Table< ProjectRev >() select row;

     // Gives every revision, content, document, document-content, part and part-content row a
     // fresh 32-hex uuid ("N" format). Integer ids are untouched, so links between rows by id stay
     // valid.
     foreach( ProjectRev p in projqry ) {
       p.uuid                      = Guid.NewGuid().ToString( "N" );
       dbc.Update( p );
     }
     //
     // Content
     //
     var                  conqry   = from row in dbc.Table< db.Content >() select row;

     foreach( db.Content p in conqry ) {
       p.uuid                      = Guid.NewGuid().ToString( "N" );
       dbc.Update( p );
     }
     //
     // Document
     //
     var                  docqry   = from row in dbc.Table< db.Document >() select row;

     foreach( db.Document p in docqry ) {
       p.uuid                      = Guid.NewGuid().ToString( "N" );
       dbc.Update( p );
     }
     //
     // DocumentContent
     //
     var                  dcqry   = dbc.Table< DocumentContent >();

     foreach( DocumentContent p in dcqry ) {
       p.uuid                      = Guid.NewGuid().ToString( "N" );
       dbc.Update( p );
     }
     //
     // DocumentPart
     //
     var                  dcpart   = from row in dbc.Table< db.DocumentPart >() select row;

     foreach( db.DocumentPart p in dcpart ) {
       p.uuid                      = Guid.NewGuid().ToString( "N" );
       dbc.Update( p );
     }
     //
     // DocumentPartContent
     //
     var                  dpcqry   = from row in dbc.Table< DocumentPartContent >() select row;

     foreach( DocumentPartContent p in dpcqry ) {
       p.uuid                      = Guid.NewGuid().ToString( "N" );
       dbc.Update( p );
     }
     

     // The cached current revision is reloaded from its row so it carries the uuid just written
     // rather than the old one.
     if( __currentProjectRev != null ) {
       __currentProjectRev         = ( from row in dbc.Table< ProjectRev >()
                                       where row.id == __currentProjectRev.id
                                     select row ).First();
     }
     // Always reports Ok; any database exception propagates to the caller instead.
     return  new ResultInfo( Result.Ok );
   }

        /// <summary>
        /// Adapts the zip storage's entry enumerator to ProjectEntry, with MoveNext, Reset and
        /// Dispose passed straight through.
        /// </summary>
        private class ZipEnumerator : IEnumerator<ProjectEntry>
        {
            private IEnumerator<ZipEntry> zipEnumerator;

            public ZipEnumerator(ZipStorage zf)
            {
                zipEnumerator = zf.zipManager.GetEnumerator();
            }

            #region IEnumerator<ProjectEntry> Members

            void IDisposable.Dispose()
            {
                zipEnumerator.Dispose();
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return zipEnumerator.MoveNext();
            }

            public void Reset()
            {
                zipEnumerator.Reset();
            }

            public ProjectEntry Current
            {
                get
                {
                    // Each read of Current builds a new ProjectEntry, and IsFile is set to true
                    // for every entry; a null zip entry gives null.
                    ZipEntry ze = zipEnumerator.Current;
                    if (ze == null) return null;

                    ProjectEntry me = new ProjectEntry();
                    me.Name = ze.Name;
                    me.Crc = ze.Crc;
                    me.DateTime = ze.DateTime;
                    me.IsFile = true;
                    return me;
                }
            }

            #endregion
        }

        /// <summary>
        /// Read-only description of an item kind: its type, directory, extensions, change flag, and
        /// whether it is a misc file and needs a thumbnail.
        /// </summary>
        protected struct ItemInfo
        {
            public readonly FileType Type;
            public readonly string Dir;
            public readonly bool IsMiscFile;
            public readonly bool NeedThumbnail;
            public readonly ChangesFlags changesFlag;
            public readonly string thumbExt;
            public readonly string Ext;

            public ItemInfo(FileType type, string dir, bool isMiscFile, bool needThumbnail, ChangesFlags changesFlag, string ext, string thumbExt)
            {
                Type = type;
                Dir = dir;
                IsMiscFile = isMiscFile;
                NeedThumbnail = needThumbnail;
                this.changesFlag = changesFlag;
                this.thumbExt = thumbExt;
                Ext = ext;
            }
        }

        /// <summary>
        /// Orders JSON-serialized MiscFileItems by title, parsing both strings on every comparison.
        /// string.Compare is culture-sensitive and sorts a null title first; malformed JSON throws
        /// from JsonMapper.
        /// </summary>
        public class ScreenshotComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                return string.Compare(JsonMapper.ToObject<MiscFileItem>( x ).title, JsonMapper.ToObject<MiscFileItem>( y ).title);
            }
        }
 }
}
