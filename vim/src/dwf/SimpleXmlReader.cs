/*
 * Base class that walks an XML stream node by node and turns start and end tags into calls to two
 * abstract hooks while tracking nesting depth. Subclasses read the current node through the
 * protected reader field, which is set only while ProcessFile runs, and send results to
 * writeHandler.
 */
using System;
using System.IO;
using System.Xml;
using ralveto.Extensions;

namespace dwf
{
    abstract class SimpleXmlReader
    {
        protected IParseDWFWriteHandler writeHandler;
        protected string version;
        /// <summary>
        /// Depth of the current element as seen by the hooks, 0 for the root; reset at the start of
        /// each ProcessFile call.
        /// </summary>
        protected uint elementDepth = 0;
        protected XmlReader reader;

        public SimpleXmlReader(IParseDWFWriteHandler _writeHandler)
        {
            if (_writeHandler == null)
            {
                throw new InvalidOperationException("Write handler must not be null");
            }
            writeHandler = _writeHandler;
        }

        public void ProcessFile(string fileName)
        {
            var fstream = File.Open(fileName, FileMode.Open);
            ProcessFile(fstream);
        }

        /// <summary>
        /// Any exception while parsing, including malformed XML, is printed and swallowed, so a
        /// caller looping over files goes on to the next one. Disposing the StreamReader also
        /// closes fstream.
        /// </summary>
        public void ProcessFile(Stream fstream)
        {
            elementDepth = 0;
            try
            {
                var settings = new XmlReaderSettings();
                settings.IgnoreWhitespace = true;
                var streamLength = fstream.Length;

                using (var sreader = new StreamReader(fstream))
                using (var freader = XmlReader.Create(sreader, settings))
                {
                    reader = freader;
                    long count = 0;
                    var sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            NotifyStartElement();
                            // A self-closing element yields no EndElement node, so the end hook is
                            // called here to keep the depth balanced.
                            if (reader.IsEmptyElement)
                            {
                                NotifyEndElement();
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            NotifyEndElement();
                        }

                        count++;
                        if (count % 1000 == 0)
                        {
                            var progress = reader.GetPosition(sreader) * 1000 / streamLength;
                        }
                    }
                    sw.Stop();
                    // Cleared once the document has been read, so the field does not keep the
                    // reader that the using block disposes.
                    reader = null;
                }
            }
            catch (Exception ex)
            {
                System.Console.Write(ex.ToString());
            }
        }

        protected abstract void NotifyStartElementImpl();

        protected abstract void NotifyEndElementImpl();

        /// <summary>
        /// The hook runs before the increment so it sees the element's own depth, e.g. 0 for the
        /// root; NotifyEndElement decrements first, so the end hook sees the same value.
        /// </summary>
        protected void NotifyStartElement()
        {
            NotifyStartElementImpl();
            elementDepth++;
        }

        protected void NotifyEndElement()
        {
            --elementDepth;
            NotifyEndElementImpl();
        }
    }
}
