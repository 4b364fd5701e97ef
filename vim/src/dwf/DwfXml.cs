/*
 * Gathers the names used to read DWF XML: attribute and element names, the manifest file name,
 * namespace prefixes, package relationship types and resource role values. Every value is a public
 * static string field of one static class.
 */
namespace dwf
{
	public static class DwfXml
	{
		/// <summary>
		/// Attribute names, in lower camel case and alphabetical order.
		/// </summary>
		public static string Attribute_Category = "category";
		public static string Attribute_Children = "children";
		public static string Attribute_ClassRefs = "classRefs";
		public static string Attribute_Closed = "closed";
		public static string Attribute_ContentElementRefs = "contentElementRefs";
		public static string Attribute_EntityRef = "entityRef";
		public static string Attribute_EntityRefs = "entityRefs";
		public static string Attribute_FeatureRefs = "featureRefs";
		public static string Attribute_GeometricVariation = "geometricVariation";
		public static string Attribute_ID = "id";
		public static string Attribute_Label = "label";
		public static string Attribute_Name = "name";
		public static string Attribute_Node = "node";
		public static string Attribute_Object = "object";
		public static string Attribute_Refs = "refs";
		public static string Attribute_RenderableRef = "renderableRef";
		public static string Attribute_SchemaID = "schemaId";
		public static string Attribute_SetID = "setId";
		public static string Attribute_Transparent = "transparent";
		public static string Attribute_Type = "type";
		public static string Attribute_Units = "units";
		public static string Attribute_Value = "value";
		public static string Attribute_Version = "version";
		public static string Attribute_Visible = "visible";
		/// <summary>
		/// Element names, in Pascal case and alphabetical order.
		/// </summary>
		public static string Element_Class = "Class";
		public static string Element_Classes = "Classes";
		public static string Element_Content = "Content";
		public static string Element_ContentResource = "ContentResource";
		public static string Element_Entities = "Entities";
		public static string Element_Entity = "Entity";
		public static string Element_Feature = "Feature";
		public static string Element_Features = "Features";
		public static string Element_GlobalObjectDefinition = "GlobalObjectDefinition";
		public static string Element_Group = "Group";
		public static string Element_Groups = "Groups";
		public static string Element_Instance = "Instance";
		public static string Element_Instances = "Instances";
		public static string Element_Object = "Object";
		public static string Element_ObjectDefinition = "ObjectDefinition";
		public static string Element_Objects = "Objects";
		public static string Element_PageObjectDefinition = "PageObjectDefinition";
		public static string Element_Properties = "Properties";
		public static string Element_Property = "Property";
		public static string Element_SectionContent = "SectionContent";
		public static string Element_SharedProperties = "SharedProperties";
		public static string Element_SpaceObjectDefinition = "SpaceObjectDefinition";
		public static string ManifestFileName = "manifest.xml";
		/// <summary>
		/// Each prefix includes its trailing colon, so joining it with an element name gives a
		/// qualified name such as "dwf:Content" without adding a separator.
		/// </summary>
		public static string Namespace_DWF = "dwf:";
		public static string Namespace_ECommon = "eCommon:";
		public static string Namespace_EModel = "eModel:";
		public static string Namespace_EPlot = "ePlot:";
		/// <summary>
		/// Relationship types are full URI strings matched as a whole.
		/// </summary>
		public static string RelationshipType_DocumentSequence = "http://schemas.autodesk.com/dwfx/2007/relationships/documentsequence";
		public static string RelationshipType_Document = "http://schemas.autodesk.com/dwfx/2007/relationships/document";
		/// <summary>
		/// Role values contain spaces and are matched as whole phrases.
		/// </summary>
		public static string RoleObjectDefinition = "object definition";
		public static string RoleSectionContent = "section content";
		public static string RoleContentDefinition = "content definition";
	}
}
