/*
 * Loads an Open XML part as an XDocument cached on the part, and writes such a tree back over the
 * part.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace DocXConstructor
{
	public static class Extensions
	{
		public static XDocument GetXDocument(this OpenXmlPart part)
		{
			// A tree already loaded for this part is returned, so edits made through it carry over
			// between calls.
			XDocument partXDocument = part.Annotation<XDocument>();
			if (partXDocument != null)
				return partXDocument;
			using (Stream partStream = part.GetStream())
			using (XmlReader partXmlReader = XmlReader.Create(partStream))
				partXDocument = XDocument.Load(partXmlReader);
			part.AddAnnotation(partXDocument);
			return partXDocument;
		}

		public static void SaveXDocument(this OpenXmlPart part, XDocument partXDoc)
		{
			partXDoc.Save(new StreamWriter(part.GetStream(FileMode.Create)));
		}
	}
}
