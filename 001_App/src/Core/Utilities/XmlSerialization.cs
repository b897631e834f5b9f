/*
 * Serializes an object of type T to an indented XML fragment, with no declaration and no namespace
 * attributes. It then edits the text with string replacements: one substitution, followed by
 * deleting every occurrence of each string in a fixed resource list. These edits are plain text,
 * not XML-aware, so they apply wherever the text appears, element content included.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nj;

namespace Core.Utilities {
  public static class XmlSerialization<T> where T : class {
    /// <summary>
    /// Converts an object instance to an Xml string
    /// </summary>
    /// <param name="obj">The typed object instance to serialize</param>
    /// <returns>Xml of the serialized object</returns>
    public static string ToXml(T obj) {
      // A null object yields an empty string, not null.
      var xml = string.Empty;
      if (obj == null) {
        return xml;
      }

      // NewLineOnAttributes puts each attribute on its own indented line. CheckCharacters false
      // writes characters that are invalid in XML instead of throwing.
      var xmlWriterSettings = new XmlWriterSettings {
        OmitXmlDeclaration = true, NewLineOnAttributes = true, Indent = true, CheckCharacters = false
      };

      var sb = new StringBuilder();
      using (var writer = XmlWriter.Create(sb, xmlWriterSettings)) {
        var noNamespace = new XmlSerializerNamespaces();
        // Mapping the empty prefix to the empty namespace stops the serializer from adding its
        // default xsi and xsd declarations.
        noNamespace.Add(string.Empty, string.Empty);
        var serializer = new XmlSerializer(typeof(T));
        serializer.Serialize(writer, obj, noNamespace);
        writer.Flush();
        // Flush comes before reading the builder so that all written text has reached sb.
        xml = sb.ToString();
        xml = xml.Replace(
          ResourceStrings.BU(),
          ResourceStrings.Bu()
        );

        // Entries are removed in list order, so an entry that contains or overlaps another may be
        // affected by earlier removals.
        var itemsToStrip = new List<string>() {
          ResourceStrings.BV(), ResourceStrings.Bv(), ResourceStrings.BW(),
          ResourceStrings.Bw(),
          ResourceStrings.BX(), ResourceStrings.Bx(), ResourceStrings.BY(),
          ResourceStrings.By(),
          ResourceStrings.BZ(), ResourceStrings.Bz(), ResourceStrings.bA(),
          ResourceStrings.ba(),
          ResourceStrings.bB(), ResourceStrings.bb(), ResourceStrings.bC(),
          ResourceStrings.bc(),
          ResourceStrings.bD(), ResourceStrings.bd(), ResourceStrings.bE(),
          ResourceStrings.be(),
          ResourceStrings.bF(), ResourceStrings.bf(), ResourceStrings.bG(),
          ResourceStrings.bg(),
          ResourceStrings.bH(), ResourceStrings.bh(), ResourceStrings.bI(),
          ResourceStrings.bi(),
          ResourceStrings.bJ(), ResourceStrings.bj(), ResourceStrings.bK(),
          ResourceStrings.bk(),
          ResourceStrings.bL(), ResourceStrings.bl(), ResourceStrings.bM(),
          ResourceStrings.bm(),
          ResourceStrings.bN(), ResourceStrings.bn(), ResourceStrings.bO(),
          ResourceStrings.bo(),
          ResourceStrings.bP(), ResourceStrings.bp(), ResourceStrings.bQ(),
          ResourceStrings.bq()
        };

        foreach (var item in itemsToStrip) {
          xml = xml.Replace(item, string.Empty);
        }

      }

      return xml;
    }
  }
}
