/*
 * Holds the editable settings for a PDF report: title, footer and watermark switches, client,
 * project, address, attribution text, logo path, paper size, orientation and margin. Each setter
 * goes through setValue. Most properties carry CacheAttribute, several with a literal argument.
 * Paper sizes are kept in centimetres as portrait width and height. PageDimensionsCm swaps them
 * for landscape, and the page and content sizes are derived from it and the margin, so the size,
 * orientation and margin setters also pass those derived property names. HeadingStyle and
 * ErrorStyle apply fixed QuestPDF text formats.
 */
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using QuestPDF.Fluent;
using System;
using System.IO;
using System.Windows;

namespace WelveRix.Models
{
    public class PdfMeta : CommonLib.HelperCode.NotifyPropertyChanged
    {
        /// <summary>
        /// PDF points per centimetre, which is 72 points per inch divided by 2.54 cm per inch.
        /// </summary>
        public const float POINTS_PER_CM = 28.346457f;

        private string _title;
        private bool _showFooter;
        private bool _showWatermark;
        private string _watermark;
        private string _logoFilename;
        private string _lastSavedToDirectory;
        private bool _fitWidth;

        [CommonLib.HelperCode.CacheAttribute]
        public string Title { get => _title; set => setValue(ref _title, value); }

        [CommonLib.HelperCode.CacheAttribute(true)]
        public bool ShowFooter { get => _showFooter; set => setValue(ref _showFooter, value); }

        [CommonLib.HelperCode.CacheAttribute]
        public string Description { get => _description; set => setValue(ref _description, value); }

        [CommonLib.HelperCode.CacheAttribute(false)]
        public bool ShowWatermark { get => _showWatermark; set => setValue(ref _showWatermark, value); }

        [CommonLib.HelperCode.CacheAttribute("DRAFT")]
        public string Watermark { get => _watermark; set => setValue(ref _watermark, value); }

        [CommonLib.HelperCode.CacheAttribute]
        public string Client { get => _client; set => setValue(ref _client, value); }

        [CommonLib.HelperCode.CacheAttribute]
        public string Project { get => _project; set => setValue(ref _project, value); }

        /// <summary>
        /// A path to a file that no longer exists is cleared to null inside the getter by writing
        /// the field directly, so setValue is not called; a null path also reads as null.
        /// </summary>
        [CommonLib.HelperCode.CacheAttribute]
        public string LogoFilename { get => File.Exists(_logoFilename) ? _logoFilename : _logoFilename = null; set => setValue(ref _logoFilename, value); }

        [CommonLib.HelperCode.CacheAttribute]
        public string Address { get => _address; set => setValue(ref _address, value); }

        [CommonLib.HelperCode.CacheAttribute]
        public string LastSavedToDirectory { get => _lastSavedToDirectory; set => setValue(ref _lastSavedToDirectory, value); }

        [CommonLib.HelperCode.CacheAttribute(false)]
        public bool FitWidth { get => _fitWidth; set => setValue(ref _fitWidth, value); }

        /// <summary>
        /// These text fields start as translated placeholder words rather than empty, while the
        /// address starts empty.
        /// </summary>
        private string _description = Translation._("Description");
        private string _client = Translation._("Client");
        private string _project = Translation._("Project");
        private string _address = string.Empty;

        /// <summary>
        /// Three label lines, each ending in a colon and a space, with the last line left open for
        /// a name.
        /// </summary>
        private string _attribution = Translation._("SURVEYED:") + " \n" + Translation._("DESIGNED") + ": \n" + Translation._("CHECKED:") + " ";

        public string Attribution { get => _attribution; set => setValue(ref _attribution, value); }

        /// <summary>
        /// Each paper size is portrait width then height in centimetres; A4 is 21 by 29.7.
        /// </summary>
        public static Point A0Cm { get; } = new Point(84.1, 118.9);
        public static Point A1Cm { get; } = new Point(59.4, 84.1);
        public static Point A2Cm { get; } = new Point(42, 59.4);
        public static Point A3Cm { get; } = new Point(29.7, 42);
        public static Point A4Cm { get; } = new Point(21, 29.7);
        public static Point A5Cm { get; } = new Point(14.8, 21);
        public static Point B4Cm { get; } = new Point(25, 35.3);
        public static Point B5Cm { get; } = new Point(17.6, 25);
        public static Point LetterCm { get; } = new Point(21.59, 27.94);
        public static Point LegalCm { get; } = new Point(21.59, 35.56);
        public static Point TabloidCm { get; } = new Point(27.94, 43.18);

        /// <summary>
        /// Besides its own name, the setter passes the five derived size properties, since all of
        /// them depend on the page size.
        /// </summary>
        [CommonLib.HelperCode.CacheAttribute(PdfPageSize.A4)]
        public PdfPageSize PageSize { get => _pageSize; set => setValue(ref _pageSize, value, nameof(PageSize), [nameof(PageDimensionsCm), nameof(PageWidthCm), nameof(PageHeightCm), nameof(ContentHeightCm), nameof(ContentWidthCm)]); }
        private PdfPageSize _pageSize;

        /// <summary>
        /// Unlike most settings here, orientation carries no CacheAttribute; it passes the same
        /// derived names as PageSize.
        /// </summary>
        public bool Landscape { get => _landscape; set => setValue(ref _landscape, value, nameof(Landscape), [nameof(PageDimensionsCm), nameof(PageWidthCm), nameof(PageHeightCm), nameof(ContentHeightCm), nameof(ContentWidthCm)]); }
        private bool _landscape;



        /// <summary>
        /// Maps the selected paper to its size and swaps width and height for landscape; A4 in
        /// landscape gives (29.7, 21).
        /// </summary>
        public Point PageDimensionsCm
        {
            get
            {
                Point getOrientedSize(Point asPortrait)
                {
                    if (Landscape)
                        return new(asPortrait.Y, asPortrait.X);
                    return asPortrait;
                }

                switch (PageSize)
                {
                    case PdfPageSize.A4: return getOrientedSize(A4Cm);
                    case PdfPageSize.Letter: return getOrientedSize(LetterCm);
                    case PdfPageSize.Legal: return getOrientedSize(LegalCm);
                    case PdfPageSize.A3: return getOrientedSize(A3Cm);
                    case PdfPageSize.Tabloid: return getOrientedSize(TabloidCm);
                    case PdfPageSize.A2: return getOrientedSize(A2Cm);
                    case PdfPageSize.A1: return getOrientedSize(A1Cm);
                    case PdfPageSize.A0: return getOrientedSize(A0Cm);
                    case PdfPageSize.A5: return getOrientedSize(A5Cm);
                    case PdfPageSize.B5: return getOrientedSize(B5Cm);
                    case PdfPageSize.B4: return getOrientedSize(B4Cm);
                    // Any page size not listed above throws with a translated message naming the
                    // size.
                    default: throw new NotImplementedException(Translation._("This page size ({0}) is not fully supported. Please send an error report.", PageSize.Description()));
                }
            }
        }
        /// <summary>
        /// Narrowed to float for use with the float margin and content sizes.
        /// </summary>
        public float PageHeightCm => (float)PageDimensionsCm.Y;
        public float PageWidthCm => (float)PageDimensionsCm.X;

        [CommonLib.HelperCode.CacheAttribute((float)2.5)]
        public float MarginCm { get => _marginCm; set => setValue(ref _marginCm, value, nameof(MarginCm), [nameof(ContentHeightCm), nameof(ContentWidthCm)]); }
        private float _marginCm;

        /// <summary>
        /// The margin is taken off both sides; A4 portrait with a 2.5 margin leaves 16 wide by 24.7
        /// high.
        /// </summary>
        public float ContentHeightCm => PageHeightCm - 2 * MarginCm;
        public float ContentWidthCm => PageWidthCm - 2 * MarginCm;


        /// <summary>
        /// Levels 3 and 2 get their own sizes and greys; any other level, 1 included, gets the
        /// largest bold style.
        /// </summary>
        internal TextSpanDescriptor HeadingStyle(TextSpanDescriptor text, int level)
        {
            switch (level)
            {
                case 3: return text.FontSize(13.5f).Medium().FontColor("#757575");
                case 2: return text.FontSize(15).Medium().FontColor("#616161");
                default: return text.FontSize(18).Bold().FontColor("#424242");
            }
        }

        /// <summary>
        /// A large bold red style for error text.
        /// </summary>
        internal TextSpanDescriptor ErrorStyle(TextSpanDescriptor text)
        {
            return text.FontSize(26).Bold().FontColor("#ff1744");
        }
    }

}
