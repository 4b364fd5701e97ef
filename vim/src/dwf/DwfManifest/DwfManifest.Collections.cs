using System;
using System.Xml.Serialization;

namespace dwf.DwfManifest
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute("Dependency", Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Dependency {
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public uint sectionIndex;
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute("Sections", Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Sections {
		[System.Xml.Serialization.XmlElementAttribute("Section")]
		public Section[] Section;
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute("Toc", Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Toc {
		[System.Xml.Serialization.XmlElementAttribute("Resource")]
		public Resource[] Resource;
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DWF-Manifest:6.0")]
	[System.Xml.Serialization.XmlRootAttribute("Interfaces", Namespace="DWF-Manifest:6.0", IsNullable=false)]
	public partial class Interfaces {
		[System.Xml.Serialization.XmlElementAttribute("Interface")]
		public Interface[] Interface;
	}
}
