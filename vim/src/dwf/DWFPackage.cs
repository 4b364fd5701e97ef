/*
 * Opens a package file, checks which of two container headers it starts with, deserializes the
 * manifest and collects three lists of zip entry names from it; ParseAllObjectDefinitions then
 * streams those entries through three readers into a caller-supplied handler. The constructor must
 * finish first, because it fills the name lists and leaves the ZipFile open over the file stream
 * for the later GetInputStream calls. When the first header matches, the manifest is read from a
 * fixed entry name; otherwise its name is found by following two relationship files. Object
 * definitions are processed before global content, and global content before section content.
 */
using dwf.DwfManifest;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace dwf
{
    public class DWFPackage
    {
        /// <summary>
        /// Compared with the first bytes of the file; a match selects the fixed-name manifest path
        /// and sets zipped.
        /// </summary>
        static byte[] headerDWF = new byte[] { 0x28, 0x44, 0x57, 0x46, 0x20, 0x56 };
        /// <summary>
        /// Checked only when the first header does not match; a file matching neither header is
        /// rejected.
        /// </summary>
        static byte[] headerZIP = new byte[] { 0x50, 0x4B, 0x03, 0x04 };

        /// <summary>
        /// Set once by ReadManifest; a null deserialization result is rejected there.
        /// </summary>
        Manifest manifest;
        ZipFile zipPackage;

        /// <summary>
        /// Filled by ReadManifest in manifest order with normalized hrefs; duplicates are kept, so
        /// an href listed twice is read twice.
        /// </summary>
        List<string> objectDefinitionEntryNames = new List<string>();
        /// <summary>
        /// Taken from the manifest's top-level Contents, regardless of role.
        /// </summary>
        List<string> globalContentEntryNames = new List<string>();
        /// <summary>
        /// Taken from section TOC resources whose role is section content or content definition.
        /// </summary>
        List<string> sectionContentEntryNames = new List<string>();

        /// <summary>
        /// Throws instead of returning null for an unknown name, so an href with no matching entry
        /// aborts the rest of ParseAllObjectDefinitions.
        /// </summary>
        Stream GetZipStreamForEntry(string entryName)
        {
            var entry = zipPackage.GetEntry(entryName);
            if (entry == null)
            {
                throw new Exception("Missing specified entry");
            }
            return zipPackage.GetInputStream(entry);
        }

        /// <summary>
        /// Turns a manifest href into a zip entry name by dropping leading slashes and backslashes
        /// and turning remaining backslashes into forward slashes, e.g. "\a\b.xml" and "/a/b.xml"
        /// both become "a/b.xml".
        /// </summary>
        string FixHRef(string src)
        {
            var trimChars = new[] { '/', '\\' };
            return src.TrimStart(trimChars).Replace('\\', '/');
        }

        /// <summary>
        /// Deserializes the manifest entry and appends its hrefs to the three name lists, which are
        /// not cleared here; a null Contents, Sections or Toc collection is skipped rather than
        /// treated as an error.
        /// </summary>
        void ReadManifest(string entryName)
        {
            // A relationship target such as "/m.xml" needs its leading slash removed before the
            // entry lookup.
            entryName = FixHRef(entryName);

            var manifestEntry = zipPackage.GetEntry(entryName);
            if (manifestEntry == null)
            {
                throw new Exception("Missing manifest file");
            }

            using (var manifestStream = zipPackage.GetInputStream(manifestEntry))
            {
                var serializer = new XmlSerializer(typeof(Manifest));
                manifest = serializer.Deserialize(manifestStream) as Manifest;
                if (manifest == null)
                {
                    throw new Exception("Invalid manifest file");
                }
            }

            if (manifest.Contents != null)
            {
                foreach (var content in manifest.Contents)
                {
                    globalContentEntryNames.Add(FixHRef(content.href));
                }
            }

            if (manifest.Sections != null)
            {
                foreach (var section in manifest.Sections)
                {
                    if (section.Toc != null)
                    {
                        foreach (var resource in section.Toc)
                        {
                            // Resources with any role other than the three checked here are
                            // ignored.
                            if (resource.role == DwfXml.RoleObjectDefinition)
                            {
                                objectDefinitionEntryNames.Add(FixHRef(resource.href));
                            }
                            if (
                                resource.role == DwfXml.RoleSectionContent
                                || resource.role == DwfXml.RoleContentDefinition
                            )
                            {
                                sectionContentEntryNames.Add(FixHRef(resource.href));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The stream opened here is not disposed on success, because zipPackage reads entries from
        /// it on demand later.
        /// </summary>
        public DWFPackage(string fileName)
        {
            try
            {
                var fstream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                var zipped = false;
                var header = new byte[headerDWF.Length];
                // The count returned by Read is not checked; a file shorter than the header leaves
                // trailing zero bytes in the buffer.
                fstream.Read(header, 0, headerDWF.Length);
                if (header.SequenceEqual(headerDWF))
                {
                    zipped = true;
                }
                else
                {
                    header = new byte[headerZIP.Length];
                    // Rewind, because the first read consumed more bytes than the second header
                    // needs.
                    fstream.Seek(0, SeekOrigin.Begin);
                    fstream.Read(header, 0, headerZIP.Length);
                    if (!header.SequenceEqual(headerZIP))
                    {
                        throw new Exception("Invalid or unsupported data format");
                    }
                }

                // The header bytes only select how the manifest is found; ZipFile parses the whole
                // stream either way.
                zipPackage = new ZipFile(fstream);

                if (zipped)
                {
                    ReadManifest(DwfXml.ManifestFileName);
                }
                else
                {
                    // The lambdas read values in the order of attrs, so values[0] is the Type and
                    // values[1] the Target of each matched element.
                    var targets = new[] { "Relationships", "Relationship" };
                    var attrs = new[] { "Type", "Target" };
                    string docSequenceEntry = null;
                    var manifestFileNameParser = new XMLElementPropertiesExtractor(targets, attrs)
                    {
                        onElementParsed = (values) =>
                            {
                                // Note this is the ONLY available source for
                                // a Master Manifest/Document Sequence file name
                                if (values[0] == DwfXml.RelationshipType_DocumentSequence)
                                {
                                    // If several relationships have this type, the last one read
                                    // is kept.
                                    docSequenceEntry = values[1];
                                }
                            }
                    };

                    // Package-level relationships file, the first of two hops toward the manifest
                    // name.
                    var relationshipsEntry = zipPackage.GetEntry("_rels/.rels");
                    if (relationshipsEntry == null)
                    {
                        throw new Exception("Missing relationships data");
                    }

                    using (var relationshipsStream = zipPackage.GetInputStream(relationshipsEntry))
                    {
                        manifestFileNameParser.Process(relationshipsStream);
                    }

                    if (string.IsNullOrEmpty(docSequenceEntry))
                    {
                        throw new Exception("Invalid relationships data");
                    }

                    string manifestEntry = null;
                    // The same parser is reused with a new callback for the second hop, so it
                    // matches the same element and attribute names.
                    manifestFileNameParser.onElementParsed = (values) =>
                    {
                        // Note this is the ONLY available source for
                        // a Master Manifest/Document Sequence file name
                        if (values[0] == DwfXml.RelationshipType_Document)
                        {
                            manifestEntry = values[1];
                        }
                    };

                    // Builds the relationships entry for the document sequence part: a target of
                    // "seq.xml" or "/seq.xml" both give "_rels/seq.xml.rels", and "d/seq.xml"
                    // gives "_rels/d/seq.xml.rels".
                    var docSequenceEntryFile = string.Format("_rels{0}.rels",
                        docSequenceEntry.StartsWith("/")
                        ? "" + docSequenceEntry : "/" + docSequenceEntry);

                    var docSequenceEntryResource = zipPackage.GetEntry(docSequenceEntryFile);
                    if (docSequenceEntryResource == null)
                    {
                        throw new Exception("Missing document sequence data");
                    }

                    using (var docSequenceStream = zipPackage.GetInputStream(docSequenceEntryResource))
                    {
                        manifestFileNameParser.Process(docSequenceStream);
                    }

                    if (string.IsNullOrEmpty(manifestEntry))
                    {
                        throw new Exception("Invalid document sequence data");
                    }

                    // A leading slash on this target is stripped by FixHRef inside ReadManifest.
                    ReadManifest(manifestEntry);
                }
            }
            catch (Exception ex)
            {
                // Failures are printed, then rethrown, so no half-built package reaches the caller.
                System.Console.Write(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Calls OnBegin, feeds each collected entry to the reader for its list, then calls OnEnd,
        /// printing the time of each stage. Each reader is created once and reused for every entry
        /// in its list, so any state it keeps carries over between entries. An exception, such as a
        /// missing entry, is printed and not rethrown: OnEnd is then skipped and the caller sees a
        /// normal return.
        /// </summary>
        public void ParseAllObjectDefinitions(IParseDWFWriteHandler dwfWriterHandler)
        {
            try
            {
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                dwfWriterHandler.OnBegin();
                sw.Stop();
                System.Console.Write("\nOpen DB completed in: {0} ms\n", sw.ElapsedMilliseconds);

                sw.Reset();
                sw.Start();
                var objDefReader = new DWFObjectDefinitionReader(dwfWriterHandler);
                foreach (var objDefName in objectDefinitionEntryNames)
                {
                    using (var stream = GetZipStreamForEntry(objDefName))
                    {
                        objDefReader.ProcessFile(stream);
                    }
                }

                var globContentReader = new DWFGlobalContentReader(dwfWriterHandler);
                foreach (var globContentName in globalContentEntryNames)
                {
                    using (var stream = GetZipStreamForEntry(globContentName))
                    {
                        globContentReader.ProcessFile(stream);
                    }
                }

                var secContentReader = new DWFSectionContentReader(dwfWriterHandler);
                foreach (var secContentName in sectionContentEntryNames)
                {
                    using (var stream = GetZipStreamForEntry(secContentName))
                    {
                        secContentReader.ProcessFile(stream);
                    }
                }

                // This time covers the three reading stages only, not OnBegin or OnEnd.
                sw.Stop();
                System.Console.Write("\nTotal elapsed time: {0} ms\n", sw.ElapsedMilliseconds);

                sw.Reset();
                sw.Start();
                dwfWriterHandler.OnEnd();
                sw.Stop();
                System.Console.Write("\nStore db completed in: {0} ms", sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                System.Console.Write(ex.ToString());
            }
        }
    }
}
