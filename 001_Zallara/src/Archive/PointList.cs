/*
 * Reads a run of coordinate pairs into a list whose positions zone records later address by
 * offset, with capacity capped by bytes remaining.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Headers;

namespace Archive {
	class PointList : List<CoordinatePair> {

		public void ReadPoints(BinaryReader reader, int count) {


			if (count > 0) {
				var stream = reader.BaseStream;
				Capacity = stream.CanSeek ? (int)Math.Min(count, Math.Max(0L, stream.Length - stream.Position)) : 0;
			}

			for (var remaining = count; remaining > 0; remaining--) {
				Add(new CoordinatePair(reader));
			}
		}

	}
}
