/*
 * Reads one picture entry from a binary stream and, once Initialize supplies the shared tables,
 * exposes its title, storage location, options, fields, zones and overlays. The constructor stores
 * raw offsets and sizes; Initialize resolves the title, derives a file name, looks up the location
 * through the name map and collects related records by picture number. Options and Zones return
 * null until Initialize has run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Zallara.GalsaRen.Dom;
using Zallara.GalsaRen.Dom.Filtering;
using Annotations;
using Zallara.GalsaRen.Dom.Reader;
using Zallara.GalsaRen.Common.Collections;
using Zallara.GalsaRen.Dom.Zones;
using Zallara.GalsaRen.Exceptions;
using System.Globalization;
using Zallara.GalsaRen.Provider.Content.File;
using EmbeddedData;
using App.Installer;
using FieldListReaders;

namespace FilterReaders {
	class PictureRecord : IPictureReader, IDomReader  {

		int number;
		string title;
		int titleOffset;
		int width;
		int height;
		int scale;
		string location;
		int overlayCount;
		List<Option> options;
		List<KeyValuePair<string, Zone>> zones;
		List<OverlayReader> overlays = new List<OverlayReader>();
		List<Field> fields = new List<Field>();

		public PictureRecord(BinaryReader content, int recordLength, int version, int pictureIndex) {

			//Number
			number = pictureIndex + 1;

			switch (version) {
				// Version 1 takes 18 bytes, including skipped ones, and has no scale field, so
				// scale is fixed at 256, meaning 1.0.
				case 1:					

					//DataLocation
					this.titleOffset = content.ReadUInt16();
					content.BaseStream.Seek(2, SeekOrigin.Current);

					//OverlayCount
					this.overlayCount = content.ReadUInt16();
					content.BaseStream.Seek(4, SeekOrigin.Current);

					//Width
					width = content.ReadInt16();

					//Height
					this.height = content.ReadInt16();

					//Reserved1
					content.BaseStream.Seek(4, SeekOrigin.Current);

					//Scale
					this.scale = 256;

					break;
				default:
					//DataLocation
					this.titleOffset = content.ReadInt32();
					content.BaseStream.Seek(2, SeekOrigin.Current);

					//OverlayCount
					this.overlayCount = content.ReadUInt16();

					//Width
					width = content.ReadInt16();

					//Height
					this.height = content.ReadInt16();

					//Scale
					this.scale = (recordLength <= 12) ? 0x0100 : content.ReadInt16();

					break;
			}



		}

		//IObject
		public Picture DomPicture {
			get { return new Picture(this); }
		}

		public void Initialize(  CatalogIndex index, Annotations.RecordList optionRecords, 	EmbeddedData.RecordList fieldRecords, ZoneList zoneList, 	NameMapList nameMap, string baseName) {
			title = index.GetString(this.titleOffset);         
			string name = baseName;
			// Numbers 1 to 26 append a letter, 1 giving 'a' and 26 giving 'z'; 27 and above append
			// an underscore and the number, such as '_27'.
			if (number > 26) name += "_" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
			else name += new string((char)(96 + number), 1);
			location = nameMap.Lookup(name);
			// Options are looked up by the zero-based index, while zones and fields use the
			// 1-based number.
			options = new List<Option>(  optionRecords.OptionsFor(OptionReader.ReferenceKind.Picture, number - 1));
			zones = new List<KeyValuePair<string, Zone>>(  zoneList.ZonesFor(number));
			foreach (var field in fieldRecords.Filter( GeneralStringClassType.PictureField, number.ToString(System.Globalization.CultureInfo.InvariantCulture), true)) fields .Add( field.DomField);
			// Overlays are numbered from 1 up to the count read from the record.
			for (var overlay = 1; overlay <= overlayCount; overlay++) overlays.Add(new OverlayReader(overlay, number, name, nameMap, optionRecords));
		}



		//IPictureReader
		public int Number { get { return number; } }
		public string Title { get { return title; } }
		public string Location { get { return location; } }
		/// <summary>
		/// Scale is 8.8 fixed point, so 384 gives 1.5; negative values are returned unscaled.
		/// </summary>
		public double Scale { get { return (scale < 0) ? scale : ((double)scale) / 0x0100; } }
		public int Width { get { return width; } }
		public int Height { get { return height; } }
		public IEnumerable<Option> Options { get { return options; } }
		public IEnumerable<Field> Fields { get { return fields; } }
		public IEnumerable<KeyValuePair<string, Zone>> Zones { get { return zones; } }
		public IEnumerable<Overlay> Overlays { get { foreach (var overlay in overlays) yield return overlay.DomOverlay; } }


		//IDomReader
		public IEnumerable<BaseException> Errors { get { return CollectionsHelper.ZeroElementEnumerable<BaseException>(); } }
	}
}
