/*
 * Holds option records read back to back from a binary stream, resolves their strings against a
 * catalog index, and lazily picks those tied to a given kind and index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EmbeddedData;
using FieldListReaders;

namespace Annotations {
	class RecordList : List<OptionReader> {

		public void ReadRecords(BinaryReader reader, int count, int version) {
			if (count > 0) {
				var stream = reader.BaseStream;
				// Pre-sizes to the smaller of count and bytes left, assuming each record takes at
				// least one byte; an unseekable stream starts at zero.
				this.Capacity = stream.CanSeek ? (int)Math.Min(count, Math.Max(0L, stream.Length - stream.Position)) : 0;
			}

			for (var remaining = count; remaining > 0; remaining--) {
				Add(new OptionReader(reader, version));
			}
		}


		public void Resolve(CatalogIndex index) {
			foreach (OptionReader option in this) {
				option.ResolveStrings(index);
			}
		}


		public IEnumerable<Zallara.GalsaRen.Dom.Filtering.Option> OptionsFor(OptionReader.ReferenceKind kind, int number) {
			foreach (var option in this) {
				if (option.Kind == kind && option.Index == number)  yield return option.DomOption;
			}
		}

	}
}
