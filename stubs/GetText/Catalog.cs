// Stand-in for the GetText.NET package (namespace GetText), which is not served here.
// This is a plain stand-in with only the members ColorMatch calls. It hands the work on to
// NGettext's Catalog (the library GetText.NET was forked from): NGettext parses the .mo file
// and evaluates the plural forms (from the catalog's Plural-Forms header when it has one).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NGettext.Loaders;

namespace GetText {
	public class Catalog {
		private readonly NGettext.Catalog catalog;

		/// <summary>
		/// Loads a catalog from a .mo stream. The stream is read whole into memory first;
		/// the culture is the current UI culture, as GetText.NET's Catalog(Stream) takes it.
		/// </summary>
		public Catalog(Stream moStream) {
			var memory = new MemoryStream();
			moStream.CopyTo(memory);
			memory.Position = 0;
			catalog = new NGettext.Catalog(new MoAstPluralLoader(memory), CultureInfo.CurrentUICulture);
		}

		/// <summary>Message id -> translations (one per plural form); the empty id holds the headers.</summary>
		public Dictionary<string, string[]> Translations {
			get { return catalog.Translations; }
		}

		public CultureInfo CultureInfo {
			get { return catalog.CultureInfo; }
		}

		/// <summary>The translation of the id, or defaultMessage (which may be null) when there is none.</summary>
		public virtual string GetStringDefault(string messageId, string defaultMessage) {
			return catalog.GetStringDefault(messageId, defaultMessage);
		}

		/// <summary>
		/// The translation of the id in the plural form the catalog's rule gives for n, or
		/// defaultMessage (n == 1) / defaultPluralMessage (otherwise) when there is none.
		/// </summary>
		public virtual string GetPluralStringDefault(string messageId, string defaultMessage, string defaultPluralMessage, long n) {
			return catalog.GetPluralStringDefault(messageId, defaultMessage, defaultPluralMessage, n);
		}
	}
}
