// Stand-in for the viewer engine's picture zones (Zallara.GalsaRen.Dom.Zones): clickable areas of a
// picture (rectangles, circles, lines) linked to an item id.
using System;
using System.Collections.Generic;
using System.Drawing;
using Zallara.GalsaRen.Dom.Filtering;
using Zallara.GalsaRen.Dom.Reader;

namespace Zallara.GalsaRen.Dom.Zones
{
    /// <summary>Zone type as stored in the book (cast from the file's number).</summary>
    public enum ZoneType
    {
        None = 0
    }

    [Serializable]
    public abstract class Zone
    {
        protected Zone(IZoneReader reader)
        {
            ZoneClass = reader.ZoneClass;
            Left = reader.Left;
            Top = reader.Top;
            Right = reader.Right;
            Bottom = reader.Bottom;
            ItemId = reader.ItemId;
            ZoneType = reader.ZoneType;
            Options = Copy.List(reader.Options);
        }

        public int ZoneClass { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public string ItemId { get; private set; }
        public ZoneType ZoneType { get; private set; }
        public IList<Option> Options { get; private set; }
    }

    [Serializable]
    public abstract class ShapedZone : Zone
    {
        protected ShapedZone(IShapedZoneReader reader) : base(reader)
        {
            DisplayedItemId = reader.DisplayedItemId;
            TextAngle = reader.TextAngle;
        }

        public string DisplayedItemId { get; private set; }
        public int TextAngle { get; private set; }
    }

    [Serializable]
    public class RectangularZone : ShapedZone
    {
        public RectangularZone(IShapedZoneReader reader) : base(reader) { }
    }

    [Serializable]
    public class CircularZone : ShapedZone
    {
        public CircularZone(IShapedZoneReader reader) : base(reader) { }
    }

    [Serializable]
    public class LinearZone : Zone
    {
        public LinearZone(ILinearZoneReader reader) : base(reader)
        {
            Points = Copy.List(reader.Points);
            Thickness = reader.Thickness;
            Style = reader.Style;
        }

        public IList<Point> Points { get; private set; }
        public int Thickness { get; private set; }
        public int Style { get; private set; }
    }
}
