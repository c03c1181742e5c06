// Stand-in for QuestPDF (the package is not to be used): the layout tree that the fluent calls build.
// Its values are PDFsharp's (colours, alignment, points), ready for PDFsharp to draw; no caller
// makes a document of it yet, so nothing here draws.
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing
{
    internal class Element : IContainer
    {
        internal Element Child;

        internal T Set<T>(T element) where T : Element
        {
            if (Child != null)
                throw new InvalidOperationException("This container already holds content.");
            Child = element;
            return element;
        }

        internal static Element Of(IContainer container)
            => container as Element ?? throw new ArgumentException("Not a container of this document.", nameof(container));
    }

    internal sealed class PaddingElement : Element
    {
        internal float Left, Top, Right, Bottom;
    }

    internal sealed class SectionElement : Element
    {
        internal string Name;
    }

    internal sealed class EnsureSpaceElement : Element
    {
        internal float MinHeight;
    }

    internal sealed class ShowIfElement : Element
    {
        internal bool Visible;
    }

    internal sealed class AlignmentElement : Element
    {
        internal XStringAlignment Horizontal;
    }

    internal sealed class WidthElement : Element
    {
        internal double Points;
    }

    internal sealed class ColumnElement : Element
    {
        internal readonly List<Element> Items = new List<Element>();
        internal float Spacing;
    }

    internal sealed class PageBreakElement : Element
    {
    }

    internal sealed class TextElement : Element
    {
        internal string Text;
        internal float Size = 12;
        internal int Weight = 400;
        internal XColor Color = XColors.Black;
    }

    internal sealed class ImageElement : Element
    {
        internal byte[] Data;
        internal ImageScaling Scaling;
    }
}
