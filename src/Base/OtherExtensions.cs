/*
 * Extensions for parsing XML text into a document and for joining a path segment onto a Uri with
 * one slash between them.
 */
using System;
using System.Xml;

namespace LEGO.Base
{
    public static class OtherExtensions
    {
        public static XmlDocument GetXmlDocument(this string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        /// <summary>
        /// Adds a path segment: http://host/a and "b" give http://host/a/b.
        /// </summary>
        public static Uri Append(this Uri uri, string segment)
        {
            // Slashes on both sides are trimmed, so "a/" and "/b" give "a/b"; a null segment
            // leaves a trailing slash.
            return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/" + (segment ?? String.Empty).TrimStart('/'));
        }
    }
}
