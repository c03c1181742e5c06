// Stand-in for QuestPDF (the package is not to be used): the fluent calls of the report sections.
// Each call puts an element of the layout tree into the container it is called on and, where there
// is more to say, returns the slot inside that element.
using System;
using PdfSharp.Drawing;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class ColumnDescriptor
    {
        private readonly ColumnElement _column;

        internal ColumnDescriptor(ColumnElement column)
        {
            _column = column;
        }

        public void Spacing(float value)
        {
            _column.Spacing = value;
        }

        public IContainer Item()
        {
            var item = new Element();
            _column.Items.Add(item);
            return item;
        }
    }

    public class TextSpanDescriptor
    {
        private readonly TextElement _text;

        internal TextSpanDescriptor(TextElement text)
        {
            _text = text;
        }

        public TextSpanDescriptor FontSize(float value)
        {
            _text.Size = value;
            return this;
        }

        public TextSpanDescriptor Medium()
        {
            _text.Weight = 500;
            return this;
        }

        public TextSpanDescriptor Bold()
        {
            _text.Weight = 700;
            return this;
        }

        public TextSpanDescriptor FontColor(string color)
        {
            _text.Color = ColorParser.Parse(color);
            return this;
        }
    }

    public static class ContainerExtensions
    {
        public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
        {
            handler(new ColumnDescriptor(Element.Of(element).Set(new ColumnElement())));
        }

        public static void PageBreak(this IContainer element)
        {
            Element.Of(element).Set(new PageBreakElement());
        }

        public static IContainer Padding(this IContainer element, float value)
            => Element.Of(element).Set(new PaddingElement { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer PaddingLeft(this IContainer element, float value)
            => Element.Of(element).Set(new PaddingElement { Left = value });

        public static IContainer PaddingVertical(this IContainer element, float value)
            => Element.Of(element).Set(new PaddingElement { Top = value, Bottom = value });

        public static IContainer Section(this IContainer element, string sectionName)
            => Element.Of(element).Set(new SectionElement { Name = sectionName });

        public static IContainer EnsureSpace(this IContainer element, float minHeight)
            => Element.Of(element).Set(new EnsureSpaceElement { MinHeight = minHeight });

        public static IContainer ShowIf(this IContainer element, bool condition)
            => Element.Of(element).Set(new ShowIfElement { Visible = condition });

        public static IContainer AlignCenter(this IContainer element)
            => Element.Of(element).Set(new AlignmentElement { Horizontal = XStringAlignment.Center });

        public static IContainer Width(this IContainer element, float value, Unit unit)
            => Element.Of(element).Set(new WidthElement { Points = XUnit.FromCentimeter(value).Point });

        public static void Image(this IContainer element, byte[] imageData, ImageScaling scaling)
        {
            Element.Of(element).Set(new ImageElement { Data = imageData, Scaling = scaling });
        }

        public static TextSpanDescriptor Text(this IContainer element, string text)
            => new TextSpanDescriptor(Element.Of(element).Set(new TextElement { Text = text }));
    }
}
