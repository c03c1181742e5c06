// Stand-in for WkHtmlToXSharp (not served; it wraps the native wkhtmltopdf): turns HTML into a PDF
// with the served PDFsharp, plainly. The text is kept without its tags, in reading order, wrapped to
// the page: headings larger and bold, <b> bold, <pre> keeps its lines, <br>, <p>, <hr>, headings
// and table rows end lines, class 'break' (page-break-before) starts a new page. <img src> files
// are drawn scaled down to the page width. No CSS layout, tables or centring. Its fonts are the
// Segoe WP faces shipped with PDFsharp, so it needs no fonts of the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.WPFonts;

namespace WkHtmlToXSharp
{
    /// <summary>A set of native libraries for one platform.</summary>
    public interface INativeLibraryBundle
    {
    }

    public class Win32NativeBundle : INativeLibraryBundle
    {
    }

    public class Win64NativeBundle : INativeLibraryBundle
    {
    }

    /// <summary>Keeps the registered bundles; this stand-in needs no native library.</summary>
    public static class WkHtmlToXLibrariesManager
    {
        private static readonly List<INativeLibraryBundle> _bundles = new List<INativeLibraryBundle>();

        public static void Register(INativeLibraryBundle bundle)
        {
            lock (_bundles)
                _bundles.Add(bundle);
        }
    }

    public class PdfGlobalSettings
    {
        /// <summary>JPEG quality asked for; images go into the PDF as they are, so it changes nothing here.</summary>
        public int ImageQuality { get; set; } = 94;
    }

    public interface IHtmlToPdfConverter
    {
        PdfGlobalSettings GlobalSettings { get; }

        byte[] Convert(string html);
    }

    public class WkHtmlToPdfConverter : IHtmlToPdfConverter
    {
        private const double Margin = 40;
        private static readonly Regex _tokens = new Regex(@"<!--.*?-->|<(/?)([a-zA-Z0-9]+)([^>]*)>|[^<]+|<", RegexOptions.Singleline);

        public PdfGlobalSettings GlobalSettings { get; } = new PdfGlobalSettings();

        public byte[] Convert(string html)
        {
            useShippedFonts();
            using (var document = new PdfDocument())
            {
                new Layout(document).Write(html ?? string.Empty);
                using (var stream = new MemoryStream())
                {
                    document.Save(stream, false);
                    return stream.ToArray();
                }
            }
        }

        private static void useShippedFonts()
        {
            lock (_tokens)
            {
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new ShippedFontResolver();
            }
        }

        private sealed class ShippedFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
                => new FontResolverInfo(bold ? "SegoeWP-Bold" : "SegoeWP", false, italic);

            public byte[] GetFont(string faceName)
                => faceName == "SegoeWP-Bold" ? FontDataHelper.SegoeWPBold : FontDataHelper.SegoeWP;
        }

        /// <summary>Writes the tokens of the HTML down the pages.</summary>
        private sealed class Layout
        {
            private readonly PdfDocument _document;
            private XGraphics _graphics;
            private double _width;
            private double _bottom;
            private double _x;
            private double _y;
            private double _lineHeight;
            private int _skip;       // inside <head>, <style>, <script>, <title>
            private int _pre;
            private int _bold;
            private double _size = 11;

            public Layout(PdfDocument document)
            {
                _document = document;
            }

            public void Write(string html)
            {
                newPage();
                foreach (Match token in _tokens.Matches(html))
                {
                    if (token.Value.StartsWith("<!--"))
                        continue;
                    if (token.Groups[2].Success)
                        tag(token.Groups[2].Value.ToLowerInvariant(), token.Groups[1].Value == "/", token.Groups[3].Value);
                    else if (_skip == 0)
                        text(WebUtility.HtmlDecode(token.Value));
                }
                _graphics.Dispose();
            }

            private void tag(string name, bool closing, string attributes)
            {
                switch (name)
                {
                    case "head":
                    case "style":
                    case "script":
                    case "title":
                        _skip += closing ? -1 : 1;
                        return;
                    case "br":
                        newLine();
                        return;
                    case "hr":
                        newLine();
                        _graphics.DrawLine(XPens.Gray, Margin, _y + 2, Margin + _width, _y + 2);
                        _y += 6;
                        return;
                    case "b":
                    case "strong":
                        _bold += closing ? -1 : 1;
                        return;
                    case "pre":
                        _pre += closing ? -1 : 1;
                        newLine();
                        return;
                    case "img":
                        if (!closing)
                            image(attribute(attributes, "src"));
                        return;
                    case "p":
                    case "div":
                    case "tr":
                    case "table":
                    case "li":
                        newLine();
                        break;
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                        newLine();
                        _bold += closing ? -1 : 1;
                        _size = closing ? 11 : 20 - 2 * (name[1] - '0');
                        break;
                }
                if (!closing && Regex.IsMatch(attributes, @"class\s*=\s*['""]?break|page-break-before", RegexOptions.IgnoreCase))
                    newPage();
            }

            private static string attribute(string attributes, string name)
            {
                var m = Regex.Match(attributes, name + @"\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s>]+))", RegexOptions.IgnoreCase);
                return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            }

            private void text(string value)
            {
                var font = new XFont("Segoe WP", _size, _bold > 0 ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                if (_pre > 0)
                {
                    var lines = value.Replace("\r\n", "\n").Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                            newLine();
                        words(lines[i].Replace("\t", "    "), font, true);
                    }
                }
                else
                {
                    words(Regex.Replace(value, @"\s+", " "), font, false);
                }
            }

            private void words(string value, XFont font, bool keepSpaces)
            {
                var space = _graphics.MeasureString(" ", font).Width;
                _lineHeight = Math.Max(_lineHeight, font.GetHeight());
                foreach (var word in keepSpaces ? new[] { value } : value.Split(' '))
                {
                    if (word.Length == 0)
                    {
                        if (_x > 0)
                            _x += space;
                        continue;
                    }
                    var size = _graphics.MeasureString(word, font);
                    if (_x > 0 && _x + size.Width > _width)
                        newLine();
                    if (_y + _lineHeight > _bottom)
                        newPage();
                    _graphics.DrawString(word, font, XBrushes.Black, Margin + _x, _y, XStringFormats.TopLeft);
                    _x += size.Width + (keepSpaces ? 0 : space);
                    _lineHeight = Math.Max(_lineHeight, font.GetHeight());
                }
            }

            private void image(string source)
            {
                if (string.IsNullOrEmpty(source))
                    return;
                var path = source.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : source;
                if (!File.Exists(path))
                    return;
                using (var picture = XImage.FromFile(path))
                {
                    newLine();
                    double scale = Math.Min(1, Math.Min(_width / picture.PointWidth, (_bottom - Margin) / picture.PointHeight));
                    double w = picture.PointWidth * scale, h = picture.PointHeight * scale;
                    if (_y + h > _bottom)
                        newPage();
                    _graphics.DrawImage(picture, Margin, _y, w, h);
                    _y += h;
                }
            }

            private void newLine()
            {
                if (_x > 0 || _lineHeight > 0)
                    _y += _lineHeight > 0 ? _lineHeight : 14;
                _x = 0;
                _lineHeight = 0;
            }

            private void newPage()
            {
                if (_graphics != null && _y <= Margin && _x == 0)
                    return;
                _graphics?.Dispose();
                var page = _document.AddPage();
                _graphics = XGraphics.FromPdfPage(page);
                _width = page.Width.Point - 2 * Margin;
                _bottom = page.Height.Point - Margin;
                _x = 0;
                _y = Margin;
                _lineHeight = 0;
            }
        }
    }
}
