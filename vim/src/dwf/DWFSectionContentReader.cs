/*
 * Reads section-content XML and reports each depth-two Instance element to the write handler as
 * its id plus a hash of its renderable reference. It relies on SimpleXmlReader calling the start
 * hook before the depth is raised and the end hook after it is lowered, so both hooks see the same
 * depth for one element, with the root at 0. The root element's version attribute is stored in the
 * inherited version field.
 */
using System;
using System.Xml;

namespace dwf
{
    sealed class DWFSectionContentReader : SimpleXmlReader
    {
        /// <summary>
        /// The low nibble flags attribute data and the high nibble element collections; the root
        /// test requires all four low bits, which eProvideAll (0xFF) meets and eProvideNone does
        /// not.
        /// </summary>
        [Flags]
        enum ProviderType
        {
              eProvideNone = 0
            , eProvideVersion = 1 << 0
            , eProvideInstances = 1 << 4

            , eProvideAttributes = 0x0F

            , eProvideElements = 0xF0

            , eProvideAll =
                  eProvideAttributes
                | eProvideElements
        }

        /// <summary>
        /// Kept across ProcessFile calls on the same reader, so once a file with another root name
        /// sets this to None, version is no longer read from any later file.
        /// </summary>
        private ProviderType providerFlags = ProviderType.eProvideAll;

        /// <summary>
        /// Holds one Instance element's attributes until its end tag; id stays null and
        /// hashRenderableRef stays 0 when the attribute is absent.
        /// </summary>
        class DwfElementInstance
        {
            public uint hashRenderableRef;
            public string id;
            public DwfElementInstance() { }

            public void ParseAttributes(XmlReader reader)
            {
                // Bits record which attributes are already taken, so once one is taken, later
                // attributes with the same name are ignored.
                uint nFound = 0;
                Utils.parseAttributes(reader, () =>
                    {
                        const uint fID = 1 << 0;
                        const uint fRenderableRef = 1 << 1;
                        if ((nFound & fID) == 0 && reader.Name == DwfXml.Attribute_ID)
                        {
                            nFound |= fID;
                            id = reader.Value;
                        }
                        if ((nFound & fRenderableRef) == 0 && reader.Name == DwfXml.Attribute_RenderableRef)
                        {
                            nFound |= fRenderableRef;
                            hashRenderableRef = vim.Hash.Int(reader.Value);
                        }
                    });
            }
        }

        private DwfElementInstance currentInstance;

        private ProviderType currentCollectionProvider;

        public DWFSectionContentReader(IParseDWFWriteHandler _writeHandler) : base(_writeHandler) { }

        protected override void NotifyStartElementImpl()
        {
            string elementName = reader.LocalName;
            switch (elementDepth)
            {
                case 0:
                    if (elementName == DwfXml.Element_SectionContent
                        || elementName == DwfXml.Element_ContentResource)
                    {
                        if ((providerFlags & ProviderType.eProvideAttributes)
                            == ProviderType.eProvideAttributes)
                        {
                            // Reuses the version flag as a found marker so only the first matching
                            // attribute sets version.
                            var nFound = ProviderType.eProvideNone;
                            Utils.parseAttributes(reader, () =>
                            {
                                if ((providerFlags & ProviderType.eProvideVersion)
                                        == ProviderType.eProvideVersion &&
                                    (nFound & ProviderType.eProvideVersion)
                                        != ProviderType.eProvideVersion
                                    && reader.Name == DwfXml.Attribute_Version)
                                {
                                    nFound |= ProviderType.eProvideVersion;
                                    version = reader.Value;
                                }
                            });
                        }
                    }
                    else
                    {
                        // Disables attribute reading for this reader from now on; depth-two
                        // instances are still reported.
                        providerFlags = ProviderType.eProvideNone;
                    }
                    break;

                case 1:
                    if (elementName == DwfXml.Element_Instances)
                    {
                        currentCollectionProvider = ProviderType.eProvideInstances;
                    }
                    break;

                case 2:
                    // Only the name is checked, so an Instance under any depth-one element, not
                    // just Instances, is reported.
                    if (elementName == DwfXml.Element_Instance)
                    {
                        currentInstance = new DwfElementInstance();
                        currentInstance.ParseAttributes(reader);
                    }
                    break;
            }
        }

        protected override void NotifyEndElementImpl()
        {
            switch (elementDepth)
            {
                case 0: currentCollectionProvider = ProviderType.eProvideNone; break;
                case 1: currentCollectionProvider = ProviderType.eProvideNone; break;
                // Runs for every depth-two end tag; currentInstance is non-null only after a
                // depth-two Instance start and is cleared so a following sibling of another kind
                // does not report it again.
                case 2:
                    if (currentInstance != null)
                        writeHandler.OnObjectInstance(currentInstance.id, currentInstance.hashRenderableRef);
                    currentInstance = null;
                    break;
            }
        }
    }
}
