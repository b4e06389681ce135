// Stand-in for the host framework's map types (LANNOLOR.Services.GIS.Maps): map source contract, layer info, style and geometry.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace LANNOLOR.Services.GIS.Maps
{
    public interface IMapSource
    {
        LayerInfo GetLayerInfo();

        Bitmap GetMap(MapStyle style, string crs, BoundingBox bbox, int width, int height, Parameters parameters);
    }

    public class LayerInfo
    {
        public LayerInfo(string title, string name, string type, BoundingBox bbox, string wkt, string @abstract)
        {
            Title = title;
            Name = name;
            Type = type;
            BoundingBox = bbox;
            Wkt = wkt;
            Abstract = @abstract;
        }

        public string Title { get; }
        public string Name { get; }
        public string Type { get; }
        public BoundingBox BoundingBox { get; }
        public string Wkt { get; }
        public string Abstract { get; }
        public List<string> KeywordList { get; } = new List<string>();
    }

    /// <summary>A colour band; it applies from its palette key up to the next key.</summary>
    public class MapStyleBand
    {
        public MapStyleBand(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public class MapStyle
    {
        private readonly Dictionary<double, MapStyleBand> _palette = new Dictionary<double, MapStyleBand>();

        /// <summary>Reads "value:#RRGGBB" (or "value:#AARRGGBB") pairs separated by commas, e.g. "0:#0000FF,1:#00FF00,2:#FF0000".</summary>
        public static MapStyle Parse(string palette)
        {
            var style = new MapStyle();
            foreach (var band in palette.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = band.Split(':');
                style._palette[double.Parse(parts[0], CultureInfo.InvariantCulture)] = new MapStyleBand(parts[1].ToColor());
            }
            return style;
        }

        public Dictionary<double, MapStyleBand> GetPalette()
        {
            return _palette;
        }
    }

    public class MapGraphicElement
    {
        public string Id { get; set; }
        /// <summary>Node ids in ring order.</summary>
        public List<string> NodeIds { get; } = new List<string>();
        public BoundingBox GoogleBoundingBox { get; set; }
    }

    public class MapGraphicNode
    {
        public string Id { get; set; }
        public Position LonLat { get; set; }
        public Position Google { get; set; }
    }
}
