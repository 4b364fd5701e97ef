namespace dwf.DwfManifest
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute("Property", Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class SimplePropertyContent : AllPropertyContent {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		[System.ComponentModel.DefaultValueAttribute(SimplePropertyType.@string)]
		public SimplePropertyType type;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string units;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string value;
		
		public SimplePropertyContent() {
			this.type = SimplePropertyType.@string;
		}
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(SimplePropertyContent))]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="DWF-Manifest:6.0")]
	public partial class AllPropertyContent {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string name;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string category;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Properties {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Property")]
		public SimplePropertyContent[] Items;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Manifest {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlArrayItemAttribute("Interface", IsNullable=false)]
		public Interface[] Interfaces;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlArrayItemAttribute("Property", typeof(SimplePropertyContent), IsNullable=false)]
		public AllPropertyContent[] Properties;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlArrayItemAttribute("Content", IsNullable=false)]
		public Content[] Contents;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlArrayItemAttribute("Section", IsNullable=false)]
		public Section[] Sections;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Dependencies")]
		public Dependencies[] Dependencies;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string version;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string objectId;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Interface {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string objectId;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string href;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string name;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Section {
		
		/// <remarks/>
		public Source Source;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlArrayItemAttribute("Resource", IsNullable=false)]
		public Resource[] Toc;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string name;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string type;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string title;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Content {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string objectId;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string mime;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string href;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Source {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string provider;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string href;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string objectId;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Resource {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string role;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string mime;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string href;
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Dependencies {
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("Dependency")]
		public Dependency[] Dependency;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public uint sectionIndex;
	}
}
