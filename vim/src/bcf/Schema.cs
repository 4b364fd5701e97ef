/*
 * Plain data classes that XmlSerializer maps to and from XML, where each public field becomes a
 * child element named after the field unless an attribute renames it or turns it into an XML
 * attribute. Project wraps ProjectInfo under a ProjectExtension root. Markup gathers header files,
 * one Topic, comments and viewpoint entries. Each comment points back to a topic through
 * TopicRef.Guid. VisualizationInfo holds cameras, lines, clipping planes and a bitmap, built from
 * Point and Direction values.
 */
namespace bcf {
    using System;
    using System.Xml.Serialization;

    // BCF 1.0 (BIM Collaboration Format) files of a topic folder: project.bcfp (Project), markup.bcf (Markup) and
    // *.bcfv (VisualizationInfo), read and written by BCFFile with XmlSerializer.

    [XmlRoot("ProjectExtension")]
    public class Project {
        /// <summary>
        /// The root is ProjectExtension, so the project data sits in a nested Project element.
        /// </summary>
        [XmlElement("Project")]
        public ProjectInfo Info;

        public string ExtensionSchema;
    }

    public class ProjectInfo {
        [XmlAttribute]
        public string ProjectId;

        public string Name;
    }

    public class Markup {
        /// <summary>
        /// XmlArrayItem keeps a wrapping Header element with one File child per entry.
        /// </summary>
        [XmlArrayItem("File")]
        public HeaderFile[] Header;

        public Topic Topic;

        /// <summary>
        /// XmlElement on an array drops the wrapper, so each comment is a repeated Comment element
        /// directly under Markup.
        /// </summary>
        [XmlElement("Comment")]
        public Comment[] Comment;

        [XmlElement("Viewpoints")]
        public ViewPoint[] Viewpoints;
    }

    public class HeaderFile {
        [XmlAttribute]
        public string IfcProject;

        /// <summary>
        /// If the attribute is missing on read, the field keeps this initializer value of true.
        /// </summary>
        [XmlAttribute]
        public bool isExternal = true;

        public string Filename;

        /// <summary>
        /// DateTime cannot be null, so it is always written, and an unset value gives
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Date;

        public string Reference;
    }

    public class Topic {
        [XmlAttribute]
        public string Guid;

        public string ReferenceLink;

        public string Title;
    }

    public class Comment {
        [XmlAttribute]
        public string Guid;

        public string VerbalStatus;

        public string Status;

        public DateTime Date;

        public string Author;

        /// <summary>
        /// The text goes into a Comment element nested inside each Comment element.
        /// </summary>
        [XmlElement("Comment")]
        public string Text;

        public TopicRef Topic;
    }

    public class TopicRef {
        [XmlAttribute]
        public string Guid;
    }

    public class ViewPoint {
        [XmlAttribute]
        public string Guid;

        public string Viewpoint;

        public string Snapshot;
    }

    public class Point {
        public double X;
        public double Y;
        public double Z;
    }

    public class VisualizationInfo {
        [XmlAttribute]
        public string Guid;

        public OrthogonalCamera OrthogonalCamera;

        public PerspectiveCamera PerspectiveCamera;

        [XmlArrayItem("Line")]
        public Line[] Lines;

        [XmlArrayItem("ClippingPlane")]
        public ClippingPlane[] ClippingPlanes;

        public VisualizationInfoBitmap Bitmap;
    }

    public class OrthogonalCamera {
        public Point CameraViewPoint;
        public Direction CameraDirection;
        public Direction CameraUpVector;
        public double ViewToWorldScale;
    }

    public class PerspectiveCamera {
        public Point CameraViewPoint;
        public Direction CameraDirection;
        public Direction CameraUpVector;
        public double FieldOfView;
    }

    public class Line {
        public Point StartPoint;
        public Point EndPoint;
    }

    public class ClippingPlane {
        public Point Location;
        public Direction Direction;
    }

    /// <summary>A bitmap placed in the view; the picture is the folder file named Reference.</summary>
    public class VisualizationInfoBitmap {
        /// <summary>
        /// The Format field is written as a Bitmap element.
        /// </summary>
        [XmlElement("Bitmap")]
        public BitmapFormat Format;
        public string Reference;
        public Point Location;
        public Direction Normal;
        public Direction Up;
        public double Height;
    }
}
