/*
 * Decodes one zone entry from a binary record stream and later fills in its strings, options and
 * line points from shared tables. The constructor reads a shorter layout for version 1 and a
 * longer, shape-tagged layout otherwise, storing only offsets and counts. Resolve must then be
 * called with the catalog index, point list and option records before ItemId, DisplayedItemId,
 * Options or Points return data. DomZone wraps the record in a zone object chosen by its shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Dom.Zones;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Exceptions;
using EmbeddedData;
using FieldListReaders;

namespace Archive {
	class ZoneRecord : IShapedZoneReader, ILinearZoneReader {
		
		/// <summary>
		/// Position of this zone in its list; it is matched against option references of kind Zone.
		/// </summary>
		int zoneIndex;
		string itemId;
		int itemIdOffset;
		int zoneType;
		int zoneClass;
		int left;
		int top;
		int right;
		int bottom;
		List<Point> points = new List<Point>();
		string displayedItemId;
		int displayedItemIdOffset;
		int textAngle;
		/// <summary>
		/// Start index into the shared point list and number of points to take from it; both stay
		/// zero for shapes other than Line.
		/// </summary>
		int pointOffset;
		int pointCount;
		int thickness;
		int style;

		IEnumerable<Option> options;

		public enum ZoneShape : int { 	Rectangle, 		Circle, 		Line }

		public ZoneRecord(BinaryReader content, int version, int zoneIndex) {

			//ChunkIndex
			this.zoneIndex = zoneIndex;

			switch (version) {
				// Version 1 reads seven 16-bit values, 14 bytes in all, and every zone is a
				// rectangle with no displayed-item offset.
				case 1:					

					//ZoneType
					zoneType = content.ReadInt16();

					//PictureNumber
					pictureNumber = content.ReadUInt16();

					//DataLocation
					this.itemIdOffset = content.ReadUInt16();

					//Left
					left = content.ReadInt16();

					//Top
					top = content.ReadInt16();

					//Right
					right = content.ReadInt16();

					//Bottom
					bottom = content.ReadInt16();

					//Kind
					shape = ZoneShape.Rectangle;

					//DisplayedItemId
					displayedItemIdOffset = -1;

					break;
				// Other versions read a 20-byte common part, then 10 shape-specific bytes, so each
				// record takes 30 bytes whichever inner branch runs.
				default:				
					//DataLocation
					this.itemIdOffset = content.ReadInt32();

					//ZoneType
					zoneType = content.ReadInt16();

					//PictureNumber
					pictureNumber = content.ReadUInt16();

					//DisplayedItemKind
					shape = (ZoneShape)content.ReadInt16();

					//Class
					zoneClass = content.ReadInt16();

					//Left
					left = content.ReadInt16();

					//Top
					top = content.ReadInt16();

					//Right
					right = content.ReadInt16();

					//Bottom
					bottom = content.ReadInt16();

					switch (shape) {
						case ZoneShape.Rectangle:
							//DisplayedItemIdOffset
							displayedItemIdOffset = content.ReadInt32();

							//TextAngle
							textAngle = content.ReadInt16();

							//Reserved4
							//Reserved5
							content.BaseStream.Seek(4, SeekOrigin.Current);

							break;
						case ZoneShape.Circle:
							//DisplayedItemIdOffset
							displayedItemIdOffset = content.ReadInt32();

							//TextAngle
							textAngle = content.ReadInt16();				

							//Reserved6
							content.BaseStream.Seek(4, SeekOrigin.Current);							

							break;
						case ZoneShape.Line:
							//DisplayedItemIdOffset
							displayedItemIdOffset = -1;

							//LineCoordinateOffset
							pointOffset = content.ReadInt32();

							//LineCoordinateCount
							this.pointCount = content.ReadInt16();

							//LineThickness
							thickness = content.ReadInt16();

							//LineStyle
							style = content.ReadInt16();

							break;
						default:
							//DisplayedItemIdOffset
							displayedItemIdOffset = -1;

							// Unknown shape values skip the same 10 bytes so the next record still
							// starts in place.
							content.BaseStream.Seek(10, SeekOrigin.Current);

							break;
					}

					break;
			}
		}

		//IObject
		public Zone DomZone {
			get {
				switch (shape) {
					case ZoneShape.Rectangle: return new RectangularZone(this);
					case ZoneShape.Circle: return new CircularZone(this);
					case ZoneShape.Line: return new LinearZone(this);
					// Unrecognised shape values fall back to a circular zone.
					default: return new CircularZone(this);
				}				
			}
		}


		public void Resolve(  CatalogIndex index,  PointList pointList, Annotations.RecordList optionRecords) {


			//ItemId
			itemId = index.GetString(this.itemIdOffset);

			//DisplayedItemId
			displayedItemId = index.GetString(displayedItemIdOffset);

			//Options
			options = optionRecords.OptionsFor( OptionReader.ReferenceKind.Zone, zoneIndex);

			//GeodeticPoints
			for (var point = pointOffset; point < pointOffset + pointCount; point++)
				if (point < pointList.Count) { points.Add(new Point(pointList[point].X, pointList[point].Y)); }
		}	



		//IZoneReader
		public int ZoneClass { get { return zoneClass; } }
		public int Left { get { return left; } }
		public int Top { get { return top; } }
		public int Right { get { return right; } }
		public int Bottom { get { return bottom; } }
		public string ItemId { get { return itemId; } }
		public string DisplayedItemId { get { return displayedItemId; } }
		public int TextAngle { get { return textAngle; } }

		public IEnumerable<Option> Options { get { return options; } }
		/// <summary>
		/// Picture number read from the record; ZoneList.ZonesFor compares it with the 1-based
		/// picture number.
		/// </summary>
		public int pictureNumber;

		//ILinearZoneReader
		public ZoneType ZoneType { get { return (ZoneType)zoneType; } }
		public IEnumerable<Point> Points { get { return points; } }
		public int Thickness { get { return thickness; } }
		public int Style { get { return style; } }

		//IDomReader
		public IEnumerable<BaseException> Errors { get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); } }


		public ZoneShape shape;
	}
}
