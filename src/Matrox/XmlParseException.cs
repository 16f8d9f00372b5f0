using System;

namespace Matrox
{
    /// <summary>
    ///  XmlParseException derives from Exception.
    ///  Used to indicate an error while parsing an Xml file.
    /// </summary>
    public class XmlParseException : Exception
    {
        /// <summary>
        /// Set only by the three-argument constructor; null otherwise.
        /// </summary>
        string _sourceFile;

        public string SourceFile => _sourceFile;

        public XmlParseException(string message) : base(message)
        { }

        public XmlParseException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// fileName is the XML file being parsed when the error occurred.
        /// </summary>
        public XmlParseException(string message, string fileName, Exception innerException)
            : base(message, innerException)
        {
           _sourceFile = fileName;
        }
    }
}
