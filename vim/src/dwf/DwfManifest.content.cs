/*
 * Reads DWF XML content in one forward-only pass and passes what it finds either to a callback or
 * to an IParseDWFWriteHandler. XMLElementPropertiesExtractor walks a fixed chain of element names
 * and, for each element at the end of that chain, hands the requested attribute values to
 * onElementParsed. DWFObjectDefinitionReader and DWFGlobalContentReader override
 * NotifyStartElementImpl and NotifyEndElementImpl of SimpleXmlReader and switch on elementDepth.
 * Each builds a property set, object or instance on a start tag and reports it to writeHandler on
 * the matching end tag. All attribute scanning goes through Utils.parseAttributes, which leaves
 * the reader back on the element so that later reads continue from it.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace dwf
{

	/// <summary>
	/// Shared attribute walker used by the attribute parsers in this file.
	/// </summary>
	static class Utils
	{
		/// <summary>
		/// Invokes action once per attribute of the current element, with the reader positioned on
		/// that attribute, so action reads reader.Name or LocalName and reader.Value. An element
		/// with no attributes never invokes it. Afterwards the reader returns to the owning
		/// element. That return is what lets DefinedObjectInstance and DwfObject scan the same
		/// attributes a second time after their base class has done so.
		/// </summary>
		public static void parseAttributes(XmlReader reader, Action action)
		{
			while (reader.MoveToNextAttribute())
			{
				action();
			}

			// strangly it give back control without closing element after depleting attributes.
			reader.MoveToElement();
		}

	}

	/// <summary>
	/// Finds elements by a fixed chain of local names, one name per depth, and reports chosen
	/// attribute values of each element at the last depth.
	/// </summary>
	public class XMLElementPropertiesExtractor
	{
		/// <summary>
		/// NodePath[d] is the local name expected at depth d, starting with the root, and
		/// _properties lists the attribute local names to return, in the order the callback
		/// receives them. Example: path {"a","b"} with properties {"x"} reports x for every b
		/// directly under root a.
		/// </summary>
		public XMLElementPropertiesExtractor(string[] _nodePath, string[] _properties)
		{
			NodePath = _nodePath;
			Properties = _properties;
			// One slot per requested property; this single array is reused for every matched
			// element.
			values = new string[_properties.Length];
		}

		public string[] NodePath { get; private set; }
		public string[] Properties { get; private set; }

		/// <summary>
		/// Clears every slot to null first so that an attribute missing on this element is not
		/// carried over from the previous match. It then fills each slot whose property name equals
		/// an attribute's local name.
		/// </summary>
		void ParseAttributes(XmlReader reader)
		{
			int nCount = Properties.Length;
			for (int i = 0; i < nCount; ++i)
			{
				values[i] = null;
			}

			Utils.parseAttributes(reader, () => 
			{
				for (int i = 0; i < nCount; ++i)
				{
					if (Properties[i] == reader.LocalName)
						values[i] = reader.Value;
				}
			});
		}

		/// <summary>
		/// A missing file throws from File.Open, outside the try of the stream overload, so that
		/// error reaches the caller; the stream is closed when parsing returns.
		/// </summary>
		public void Process(string fileName)
		{
			using (Stream fstream = File.Open(fileName, FileMode.Open))
				Process(fstream);
		}

		/// <summary>
		/// Exceptions raised while reading are written to the console and not rethrown, so the
		/// caller sees only the callbacks made before the failure.
		/// </summary>
		public void Process(Stream fstream)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// Whitespace between elements is dropped so the loop does not have to step over
			// formatting nodes.
			settings.IgnoreWhitespace = true;

			try
			{
				using (XmlReader reader = XmlReader.Create(fstream, settings))
				{
					// Moves to the first node, which may be the XML declaration; in that case the
					// else branch below searches forward among siblings for NodePath[0].
					reader.Read();

					// Each pass does one of three things: descends one path step, reports a leaf,
					// or moves to the next sibling with the expected name. ReadEndElement climbs
					// out of elements whose children are exhausted, and the loop ends only when no
					// matching sibling remains at depth 0.
					while (true)
					{
						if (reader.LocalName == NodePath[reader.Depth])
						{
							// Last path step: report this element, then Skip its whole subtree,
							// landing on its next sibling or its parent's end tag for the next
							// pass.
							if (reader.Depth == NodePath.Length - 1)
							{
								ParseAttributes(reader);
								if (onElementParsed != null)
									onElementParsed(values);

								reader.Skip();
							}
							else
							{
								// Descends to the next path name. When no such descendant exists,
								// the reader sits on this element's end tag, which ReadEndElement
								// consumes.
								if (!reader.ReadToDescendant(NodePath[reader.Depth+1]))
									reader.ReadEndElement();
							}
						}
						else
						{
							// The name does not match at this depth, so look for a later sibling
							// with the expected name. If there is none, the reader is on the
							// parent's end tag and ReadEndElement climbs out, except at depth 0,
							// where the document is finished.
							if (!reader.ReadToNextSibling(NodePath[reader.Depth]))
							{
								if (reader.Depth == 0)
									break;
								reader.ReadEndElement();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.Write(e.ToString());
			}
		}

		// call signature : void onElementParsed(string[] value per properties)
		public Action<string[]> onElementParsed;
		/// <summary>
		/// Shared by ParseAttributes and the callback. A handler that keeps the array past its call
		/// must copy it, because the next matched element overwrites it.
		/// </summary>
		string[] values;
	}

	/// <summary>
	/// One name, value and category attribute set, plus a vim.Hash.Int hash of each string.
	/// Attributes absent from the element stay null, with hash 0.
	/// </summary>
	sealed class DwfProperty : IDefinedProperty
	{
		public DwfProperty()
		{
			Name = null;
			Value = null;
			Category = null;
			HashName = 0;
			HashValue = 0;
			HashCategory = 0;
		}

		public string Name { get; set; }
		public string Value { get; set; }
		public string Category { get; set; }
		public uint HashName { get; set; }
		public uint HashValue { get; set; }
		public uint HashCategory { get; set; }

		/// <summary>
		/// Takes only the first attribute matching each of the name, value and category constants,
		/// tracked by bits 1, 2 and 16 of nFound. Other attributes leave the property unchanged
		/// whatever bIgnoreCustomizeAttribute is.
		/// </summary>
		public void ParseAttributes(XmlReader reader, bool bIgnoreCustomizeAttribute = false)
		{
			UInt32 nFound = 0;

			Utils.parseAttributes(reader, () =>
			{
				if ((nFound &1) == 0 && reader.Name == DwfXml.Attribute_Name)
				{
					nFound |= 1;
					Name = reader.Value;
					HashName = vim.Hash.Int(Name);
				}
				else if ((nFound & 2) == 0 &&reader.Name == DwfXml.Attribute_Value)
				{
					nFound |= 2;
					Value = reader.Value;
					HashValue = vim.Hash.Int(Value);
				}
				else if ((nFound & 16) == 0 && reader.Name == DwfXml.Attribute_Category)
				{
					nFound |= 16;
					Category = reader.Value;
					HashCategory = vim.Hash.Int(Category);
				}
				else if(!bIgnoreCustomizeAttribute)
				{
				}
			});
		}
	}

	/// <summary>
	/// Turns an object definition document into writeHandler calls. Property collections sit at
	/// depth 1, objects and instances at depth 2, and each object's property refs and inline
	/// properties at depths 3 and 4.
	/// </summary>
	sealed class DWFObjectDefinitionReader : SimpleXmlReader
	{
		/// <summary>
		/// Bit mask of what this reader collects. eProvideElements is 14 (properties, objects,
		/// instances), and eProvideAll is 0xFF, which also includes eProvideCustomizeAttributes.
		/// </summary>
		[Flags]
		enum ProviderType
		{
			eProvideNone			= 0,
			eProvideVersion			= 1 << 0,
			eProvideProperties		= 1 << 1,
			eProvideObjects			= 1 << 2,
			eProvideInstances		= 1 << 3,

			eProvideAttributes		= eProvideVersion,
			eProvideElements		= eProvideProperties | eProvideObjects | eProvideInstances,
			eProvideCustomizeAttributes = 1 << 4,

			eProvideAll				= 0xFF
		};

		/// <summary>
		/// Starts with every bit set. It is cleared to eProvideNone if the root is not one of the
		/// four definition kinds, which stops all later collection in this reader.
		/// </summary>
		ProviderType providerFlags = ProviderType.eProvideAll;
		/// <summary>
		/// Which depth-1 collection is open; depth-2 children are read according to it.
		/// </summary>
		ProviderType currentCollectionProvider;

		/// <summary>
		/// Counts instances across the whole document and is pre-incremented, so the first instance
		/// gets sequence 1.
		/// </summary>
		UInt32 instanceSequence = 0;
		/// <summary>
		/// The open Properties collection's id, refs and items, and the open object; each is
		/// cleared after it is reported.
		/// </summary>
		string currentID = null;
		DefinedObject currentObject = null;
		string currentRefs = null;
		List<IDefinedProperty> currentProperties = null;


		public DWFObjectDefinitionReader(IParseDWFWriteHandler _writeHandler) :
			base(_writeHandler)
		{
		}

		protected override void NotifyStartElementImpl()
		{
			string localName = reader.LocalName;

			switch (elementDepth)
			{
			case 0:
				if (localName == DwfXml.Element_PageObjectDefinition ||
					localName == DwfXml.Element_SpaceObjectDefinition ||
					localName == DwfXml.Element_ObjectDefinition ||
					localName == DwfXml.Element_GlobalObjectDefinition)
				{
					// Reads the root's version attribute into version, keeping the first match.
					if ((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion)
					{
						ProviderType nFound = ProviderType.eProvideNone;
						Utils.parseAttributes(reader, () => {
							if ((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion &&
								(nFound & ProviderType.eProvideVersion) != ProviderType.eProvideVersion &&
								reader.Name == DwfXml.Attribute_Version)
							{
								nFound |= ProviderType.eProvideVersion;
								version = reader.Value;
							}
						});
					}
				}
				else
				{
					providerFlags = ProviderType.eProvideNone;
				}
				break;

			case 1:
				// A top-level Properties element opens a collection whose id and refs are kept
				// until its end tag.
				if ((providerFlags & ProviderType.eProvideProperties) == ProviderType.eProvideProperties && localName == DwfXml.Element_Properties)
				{
					Utils.parseAttributes(reader, () =>
					{
						if (reader.Name == DwfXml.Attribute_ID) {
							currentID = reader.Value;
						} else if (reader.Name == DwfXml.Attribute_Refs) {
							currentRefs = reader.Value;
						}
					});

					currentCollectionProvider = ProviderType.eProvideProperties;
					currentProperties = new List<IDefinedProperty>();
				}
				else if ((providerFlags & ProviderType.eProvideObjects) == ProviderType.eProvideObjects && localName == DwfXml.Element_Objects)
				{
					currentCollectionProvider = ProviderType.eProvideObjects;
				}
				else if ((providerFlags & ProviderType.eProvideInstances) == ProviderType.eProvideInstances && localName == DwfXml.Element_Instances)
				{
					currentCollectionProvider = ProviderType.eProvideInstances;
				}
				else
				{
					// Any other depth-1 element makes its children ignored.
					currentCollectionProvider = ProviderType.eProvideNone;
				}
				break;

			case 2:
				if (currentCollectionProvider == ProviderType.eProvideProperties && localName == DwfXml.Element_Property)
				{
					var prop = new DwfProperty();
					// Passes true, meaning ignore customized attributes, only when
					// eProvideCustomizeAttributes is clear. With the initial flags it is set, so
					// false is passed.
					prop.ParseAttributes(reader, (providerFlags & ProviderType.eProvideCustomizeAttributes) == 0);
					currentProperties.Add(prop);
				}
				else if (currentCollectionProvider == ProviderType.eProvideObjects && localName == DwfXml.Element_Object)
				{
					currentObject = new DefinedObject();
					currentObject.ParseAttributes(reader);
				}
				else if (currentCollectionProvider == ProviderType.eProvideInstances && localName == DwfXml.Element_Instance)
				{
					currentObject = new DefinedObjectInstance(++instanceSequence);
					currentObject.ParseAttributes(reader);
				}
				break;

			case 3:
				// Properties under an object carry a refs attribute, which is appended to the
				// object's Refs; no other attribute is read here.
				if (currentObject != null && (providerFlags & ProviderType.eProvideProperties) == ProviderType.eProvideProperties && localName == DwfXml.Element_Properties)
				{
					Utils.parseAttributes(reader, () => 
					{
						if (reader.Name == DwfXml.Attribute_Refs)
						{
							currentObject.AddDefinedPropertyRefs(reader.Value);
						}
					});
				}
				break;

			case 4:
				// Inline properties of the open object. providerFlags is not rechecked, because
				// currentObject exists only when the flags allowed objects or instances.
				if (currentObject != null && localName == DwfXml.Element_Property)
				{
					var prop = new DwfProperty();
					prop.ParseAttributes(reader, (providerFlags & ProviderType.eProvideCustomizeAttributes) == 0);
					currentObject.AddDefinedProperty(prop);
				}
				break;
			}
		}

		protected override void NotifyEndElementImpl()
		{
			switch (elementDepth) {

			case 1:
				if (currentCollectionProvider == ProviderType.eProvideProperties)
				{
					// Reports the collection even when it had no Property children, passing the
					// empty list created at its start tag.
					writeHandler.OnProperties(currentID, currentRefs, currentProperties);
					currentID = null;
					currentRefs = null;
					currentProperties = null;
				}
                // Reset on every depth-1 end, so depth-2 elements outside a collection are
                // ignored.
                currentCollectionProvider = ProviderType.eProvideNone;
				break;

			case 2:
				if (currentCollectionProvider == ProviderType.eProvideProperties)
				{
					// property finished
				}
				else if (currentCollectionProvider == ProviderType.eProvideObjects && currentObject != null)
				{
					// The object passes to the handler. The field is cleared so that depth 3 and 4
					// elements after it are ignored until the next object starts.
					writeHandler.OnObject(currentObject);
					currentObject = null;
				}
				else if (currentCollectionProvider == ProviderType.eProvideInstances && currentObject != null)
				{
					writeHandler.OnObjectInstance(currentObject);
					currentObject = null;
				}
				break;
			}
		}

		/// <summary>
		/// Object with an id, inline properties and property ref strings. Instance-only members
		/// read as 0 or null here, and their setters discard values.
		/// </summary>
		class DefinedObject : IDefinedObject
		{
			public DefinedObject()
			{
				Id = null;
				Properties = new List<IDefinedProperty>();
				Refs = new List<string>();
			}

			public string Id
			{
				get;
				set;
			}

			public List<IDefinedProperty> Properties
			{
				get;
				set;
			}
			public List<string> Refs
			{
				get;
				set;
			}

			virtual public UInt32 InstanceSequence
			{
				get { return 0; }
				set { ; }
			}
			virtual public UInt32 InstanceObjectId
			{
				get { return 0; }
				set { ; }
			}
			virtual public string InstanceChildrenId
			{
				get { return null; }
				set { ; }
			}
			

			public void AddDefinedProperty(IDefinedProperty property)
			{
				Properties.Add(property);
			}

			public void AddDefinedPropertyRefs(string refs)
			{
				Refs.Add(refs);
			}

			/// <summary>
			/// Keeps the first ID attribute; Id stays null when the element has none.
			/// </summary>
			public virtual void ParseAttributes(XmlReader reader, bool bIgnoreCustomizeAttribute = false)
			{
				UInt32 nFound = 0;
				Utils.parseAttributes(reader, () =>
				{
					if ((nFound & 1) == 0 && reader.Name == DwfXml.Attribute_ID)
					{
						nFound |= 1;
						Id = reader.Value;
					}
				});
			}


		}

		/// <summary>
		/// Instance that also records its document sequence, the hashed object it refers to, and a
		/// children id.
		/// </summary>
		class DefinedObjectInstance : DefinedObject
		{
			public DefinedObjectInstance(UInt32 nSequence)
			{
				InstanceSequence = nSequence;
				InstanceObjectId = 0;
				InstanceChildrenId = null;
			}

			public override UInt32 InstanceSequence 
			{ 
				get; 
				set; 
			}
			public override UInt32 InstanceObjectId
			{
				get; 
				set; 
			}
			public override string InstanceChildrenId
			{
				get; 
				set; 
			}


			/// <summary>
			/// Runs the base ID scan, then makes a second pass over the same attributes for the
			/// object and children values, the object value hashed with vim.Hash.Int. A missing or
			/// empty ID is replaced by a new GUID string, so every reported instance has a
			/// non-empty Id.
			/// </summary>
			public override void ParseAttributes(XmlReader reader, bool bIgnoreCustomizeAttribute = false)
			{
				base.ParseAttributes(reader, bIgnoreCustomizeAttribute);
				UInt32 nFound = 0;
				Utils.parseAttributes(reader, () =>
				{
					if ((nFound & 1) == 0 && reader.Name == DwfXml.Attribute_Object)
					{
						nFound |= 1;
						InstanceObjectId = vim.Hash.Int(reader.Value);
					}
					else if ((nFound & 4) == 0 && reader.Name == DwfXml.Attribute_Children)
					{
						nFound |= 4;
						InstanceChildrenId = reader.Value;
					}
				});

				if (string.IsNullOrEmpty(Id))
					Id = Guid.NewGuid().ToString();
			}
		}
	}

	/// <summary>
	/// Reads a global content document and reports entities, objects and shared property sets
	/// through writeHandler, including objects and property sets nested to any depth.
	/// </summary>
	sealed class DWFGlobalContentReader : SimpleXmlReader
	{
		enum RefType
		{
			BaseClasses,
			ChildEntities,
			Classes,
			ContentElements,
			Entity,
			Features,
			PropertySets,
		};
		/// <summary>
		/// Bit mask of collected sections. Version lies in the 0xF00 attribute range, and
		/// eProvideCustomizeAttributes sits outside both the element and attribute ranges.
		/// </summary>
		[Flags]
		enum ProviderType
		{
			eProvideNone				= 0,
			eProvideClasses				= 1 << 0,
			eProvideFeatures			= 1 << 1,
			eProvideEntities			= 1 << 2,
			eProvideObjects				= 1 << 3,
			eProvideGroups				= 1 << 4,
			eProvideSharedProperties	= 1 << 5,
			eProvideVersion				= 1 << 8,

			eProvideElements			= 0xFF,
			eProvideAttributes			= 0xF00,
			eProvideCustomizeAttributes	= 1 << 12,

			eProvideAll					= 0xFFFF
		};

		/// <summary>
		/// Initial value 0xF2C covers entities, objects, shared properties and all attribute bits.
		/// Classes, features and groups are not set, so those elements fall to eProvideNone.
		/// </summary>
		ProviderType providerFlags = ProviderType.eProvideEntities | ProviderType.eProvideObjects | ProviderType.eProvideSharedProperties | ProviderType.eProvideAttributes;
		ProviderType currentCollectionProvider;

		/// <summary>
		/// Parallel stacks: each container start tag pushes one refs string and one container, and
		/// each report pops both, so both tops always belong to the innermost open container.
		/// </summary>
		Stack<string> unresolveds = new Stack<string>();
		Stack<DwfPropertyContainer> propertyContainer = new Stack<DwfPropertyContainer>();
		List<DwfEntity> entities = new List<DwfEntity>();
		List<DwfObject> objects = new List<DwfObject>();

		public DWFGlobalContentReader(IParseDWFWriteHandler _writeHandler) :
			base(_writeHandler)
		{
		}

		protected override void NotifyStartElementImpl()
		{
			string localName = reader.LocalName;

			switch (elementDepth)
			{
			case 0:
				if (localName == DwfXml.Element_Content)
				{
					// Requires every bit in 0xF00, not only eProvideVersion, before reading the
					// version attribute.
					if ((providerFlags & ProviderType.eProvideAttributes) == ProviderType.eProvideAttributes)
					{
						ProviderType nFound = ProviderType.eProvideNone;
						Utils.parseAttributes(reader, () => {
							if ((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion &&
								(nFound & ProviderType.eProvideVersion) != ProviderType.eProvideVersion &&
								reader.Name == DwfXml.Attribute_Version)
							{
								nFound |= ProviderType.eProvideVersion;
								version = reader.Value;
							}
						});
					}
				}
				else
				{
					providerFlags = ProviderType.eProvideNone;
				}
				break;

			case 1:
				if ((providerFlags & ProviderType.eProvideClasses) == ProviderType.eProvideClasses && localName == DwfXml.Element_Classes)
				{
					throw new NotImplementedException("Unsupported data type");
				}
				else if ((providerFlags & ProviderType.eProvideFeatures) == ProviderType.eProvideFeatures && localName == DwfXml.Element_Features)
				{
					throw new NotImplementedException("Unsupported data type");
				}
				else if ((providerFlags & ProviderType.eProvideEntities) == ProviderType.eProvideEntities && localName == DwfXml.Element_Entities)
				{
					currentCollectionProvider = ProviderType.eProvideEntities;
				}
				else if ((providerFlags & ProviderType.eProvideObjects) == ProviderType.eProvideObjects && localName == DwfXml.Element_Objects)
				{
					currentCollectionProvider = ProviderType.eProvideObjects;
				}
				else if ((providerFlags & ProviderType.eProvideGroups) == ProviderType.eProvideGroups && localName == DwfXml.Element_Groups)
				{
					throw new NotImplementedException("Unsupported data type");
				}
				else if ((providerFlags & ProviderType.eProvideSharedProperties) == ProviderType.eProvideSharedProperties && localName == DwfXml.Element_SharedProperties)
				{
					currentCollectionProvider = ProviderType.eProvideSharedProperties;
				}
				else
				{
					currentCollectionProvider = ProviderType.eProvideNone;
				}
				break;

			case 2:
				if (currentCollectionProvider == ProviderType.eProvideEntities && localName == DwfXml.Element_Entity)
				{
					var ent = new DwfEntity();
					// A missing Refs attribute becomes an empty string, so a stack entry always
					// exists to pair with the container.
					unresolveds.Push(reader.GetAttribute(DwfXml.Attribute_Refs) ?? string.Empty);
					ent.ParseAttributes(reader, unresolveds.Peek());
					propertyContainer.Push(ent);
				}
				else if (currentCollectionProvider == ProviderType.eProvideObjects && localName == DwfXml.Element_Object)
				{
					var obj = new DwfObject();
					unresolveds.Push(reader.GetAttribute(DwfXml.Attribute_Refs) ?? string.Empty);
					obj.ParseAttributes(reader, unresolveds.Peek());
					propertyContainer.Push(obj);
				}
				else if (currentCollectionProvider == ProviderType.eProvideSharedProperties && localName == DwfXml.Element_Properties)
				{
					var prop = new DwfPropertySet();
					unresolveds.Push(reader.GetAttribute(DwfXml.Attribute_Refs) ?? string.Empty);
					prop.ParseAttributes(reader, unresolveds.Peek());
					propertyContainer.Push(prop);
				}
				break;

			default:
				// Below depth 2, objects nest inside objects, and Properties and Property may
				// appear under any open container.
				if (currentCollectionProvider == ProviderType.eProvideObjects && localName == DwfXml.Element_Object)
				{
					var obj = new DwfObject();
					unresolveds.Push(reader.GetAttribute(DwfXml.Attribute_Refs) ?? string.Empty);
					obj.ParseAttributes(reader, unresolveds.Peek());
					propertyContainer.Push(obj);
				}
				else if (localName == DwfXml.Element_Properties)
				{
					var prop = new DwfPropertySet();
					unresolveds.Push(reader.GetAttribute(DwfXml.Attribute_Refs) ?? string.Empty);
					prop.ParseAttributes(reader, unresolveds.Peek());
					propertyContainer.Push(prop);
				}
				else if (localName == DwfXml.Element_Property)
				{
					var prop = new DwfProperty();
					prop.ParseAttributes(reader, (providerFlags & ProviderType.eProvideCustomizeAttributes) == 0);
					// Attaches to the innermost open container, the top of propertyContainer.
					propertyContainer.Peek().AddProperty(prop);
				}
				break;
			}
		}

		protected override void NotifyEndElementImpl()
		{
			string localName = reader.LocalName;

			switch (elementDepth) {

			// At document end, anything left on both stacks is dropped so that state does not
			// outlive the document.
			case 0:
				currentCollectionProvider = ProviderType.eProvideNone;
				while(propertyContainer.Count > 0)
					propertyContainer.Pop();
				while (unresolveds.Count > 0)
					unresolveds.Pop();
				break;

			case 1:
				currentCollectionProvider = ProviderType.eProvideNone;
				break;

			case 2:
				// Top-level items end here. Entities and shared property sets go through Provide
				// and objects through ProvideObject; their parent stays 0 because nothing encloses
				// them.
				if (currentCollectionProvider == ProviderType.eProvideClasses)
				{
				}
				else if (currentCollectionProvider == ProviderType.eProvideFeatures)
				{
				}
				else if (currentCollectionProvider == ProviderType.eProvideEntities)
				{
					Provide();
				}
				else if (currentCollectionProvider == ProviderType.eProvideObjects)
				{
					ProvideObject();
				}
				else if (currentCollectionProvider == ProviderType.eProvideGroups)
				{
				}
				else if (currentCollectionProvider == ProviderType.eProvideSharedProperties)
				{
					Provide();
				}
				break;

			default:
				// A nested object ends. Its parent becomes vim.Hash.Int of the id of the container
				// now on top; for example, an object inside object P gets vim.Hash.Int(P), or 0
				// when the stack is empty.
				if (currentCollectionProvider == ProviderType.eProvideObjects && localName == DwfXml.Element_Object)
				{
					if (propertyContainer.Count == 0 || unresolveds.Count == 0)
						throw new Exception("Malformed DWF Contents");

					var obj = (DwfObject)propertyContainer.Peek();
					propertyContainer.Pop();
					
					obj.parent = (UInt32)(propertyContainer.Count > 0 ? vim.Hash.Int(propertyContainer.Peek().id) : 0);

					writeHandler.OnObject(obj.id, unresolveds.Peek(), obj.properties, obj.hashEntity, obj.parent);

					unresolveds.Pop();
				}
				else if (localName == DwfXml.Element_Properties)
				{
					// Nested property sets, unlike top-level shared ones, are reported with the
					// hashes of the property sets that ended inside them.
					if (propertyContainer.Count == 0 || unresolveds.Count == 0)
						throw new Exception("Malformed DWF Contents");

					var props = (DwfPropertySet)propertyContainer.Peek();
					propertyContainer.Pop();

					// A nested property set is registered with its enclosing container by id hash
					// before it is reported, when an enclosing container is on the stack.
					if (propertyContainer.Count > 0)
						propertyContainer.Peek().AddContainer(vim.Hash.Int(props.id));

					writeHandler.OnProperties(props.id, unresolveds.Peek(), props.properties, props.containers);

					unresolveds.Pop();
				}
				break;
			}
		}

		/// <summary>
		/// Reports the innermost container as a property set, without its containers list, and pops
		/// it together with its refs. It throws when either stack is empty, which means an end tag
		/// arrived without a matching start.
		/// </summary>
		void Provide()
		{
			if (propertyContainer.Count == 0 || unresolveds.Count == 0)
				throw new Exception("Malformed DWF Contents");

			var container = propertyContainer.Peek();

			writeHandler.OnProperties(container.id, unresolveds.Peek(), container.properties);
			
			propertyContainer.Pop();
			unresolveds.Pop();
		}

		/// <summary>
		/// Like Provide, but for a top-level DwfObject, also passing its entity hash and parent.
		/// </summary>
		void ProvideObject()
		{
			if (propertyContainer.Count == 0 || unresolveds.Count == 0)
				throw new Exception("Malformed DWF Contents");

			var container = (DwfObject)propertyContainer.Peek();

			writeHandler.OnObject(container.id, unresolveds.Peek(), container.properties, container.hashEntity, container.parent);
			
			propertyContainer.Pop();
			unresolveds.Pop();
		}

		/// <summary>
		/// Base for everything pushed on propertyContainer. properties and containers stay null
		/// until the first item is added, so handlers can receive null for an empty set.
		/// </summary>
		class DwfPropertyContainer
		{
			public List<IDefinedProperty> properties;
			public string id;
			public List<uint> containers;

			public void AddProperty(DwfProperty property)
			{
				if (properties == null)
					properties = new List<IDefinedProperty>();
				properties.Add(property);
			}

			public void AddContainer(uint containerId)
			{
				if (containers == null)
					containers = new List<uint>();
				containers.Add(containerId);
			}
		}
		class DwfContentElement : DwfPropertySet
		{
			
		}

		class DwfRenderable : DwfContentElement
		{

		}
		class DwfPropertySet : DwfPropertyContainer
		{
			bool closed = false;
			string label;
			
			public bool IsClosed {get{ return closed;}}

			/// <summary>
			/// Keeps the first id, label and closed attribute. closed is true only for the exact
			/// text "true", so "True" or "1" leaves it false.
			/// </summary>
			public virtual void ParseAttributes(XmlReader reader, string unresolved)
			{
				UInt32 nFound = 0;
				Utils.parseAttributes(reader, () =>
				{
					if ((nFound & 1) == 0 && reader.Name == DwfXml.Attribute_ID)
					{
						nFound |= 1;
						id = reader.Value;
					}
					else if ((nFound & 2) == 0 && reader.Name == DwfXml.Attribute_Label)
					{
						nFound |= 2;
						label = reader.Value;
					}
					else if ((nFound & 16) == 0 && reader.Name == DwfXml.Attribute_Closed)
					{
						nFound |= 16;
						closed = reader.Value == "true";
					}
					else if ((nFound & 32) == 0 && reader.Name == DwfXml.Attribute_Refs)
					{
						nFound |= 32;
						unresolved = reader.Value;
					}
				});
			}
		}

		class DwfEntity : DwfContentElement
		{
			public override void ParseAttributes(XmlReader reader, string unresolved)
			{
				base.ParseAttributes(reader, unresolved);
			}
		}

		/// <summary>
		/// Property set that also records the hashed entity reference and, when reported as a
		/// nested object, the hashed id of its parent.
		/// </summary>
		class DwfObject : DwfRenderable
		{
			public UInt32 parent;
			public UInt32 hashEntity;

			/// <summary>
			/// A second pass over the attributes, after the base one, hashes the entity reference
			/// with vim.Hash.Int; hashEntity stays 0 when that attribute is absent.
			/// </summary>
			public override void ParseAttributes(XmlReader reader, string unresolved)
			{
				base.ParseAttributes(reader, unresolved);
				UInt32 nFound = 0;
				Utils.parseAttributes(reader, () =>
				{
					if ((nFound & 1) == 0 && reader.Name == DwfXml.Attribute_EntityRef)
					{
						nFound |= 1;
						hashEntity = vim.Hash.Int(reader.Value);
					}
				});
			}

		}

	};
}
