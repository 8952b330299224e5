/*
 * Reads a count of zone records in sequence, giving each its list position, then resolves them all
 * against shared tables and returns one picture's zones keyed by item id. ZonesFor yields ItemId
 * values, so ResolveZones must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Archive;

namespace FieldListReaders {
	class ZoneList : List<ZoneRecord> { 	 

		public void ReadZones( BinaryReader reader, int count,  int version) {


			if (count > 0) {
				var stream = reader.BaseStream;
				Capacity = stream.CanSeek ? (int)Math.Min(count, Math.Max(0L, stream.Length - stream.Position)) : 0;
			}

			for (var zoneIndex = 0; zoneIndex < count; zoneIndex++) {
				Add(new ZoneRecord(reader, version, zoneIndex));
			}

		}

		public void ResolveZones(CatalogIndex index, PointList pointList, Annotations.RecordList optionRecords) {
			foreach (var zone in this) {
				zone.Resolve(index, pointList, optionRecords);
			}
		}

		public IEnumerable<KeyValuePair<string, Zallara.GalsaRen.Dom.Zones.Zone>> ZonesFor(int picture) {
			foreach (var zone in this) {
				if (zone.pictureNumber == picture)
					yield return new KeyValuePair<string, Zallara.GalsaRen.Dom.Zones.Zone>(zone.ItemId, zone.DomZone);
			}
		}
	}
}
