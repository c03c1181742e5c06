/*
 * Shares GDI+ pens and brushes across all conversions, keyed by colour (and by width for pens), so
 * repeated symbol styles reuse one object instead of creating one per shape. Both dictionaries
 * count toward one total. Once the total reaches MaxObjects, each new object removes and
 * disposes the first entry of its own dictionary, if it has one. The cache owns every object it hands out:
 * callers must not dispose them, and an object returned earlier may later be disposed by an
 * eviction or by Dispose.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace GeoImageLib.Vec2Image
{
    static class GDIObjectCache
    {
        private const int MAX_GDI_OBJECTS = 8000;

        private static readonly Dictionary<long, Pen> PENS = new Dictionary<long, Pen>();
        private static readonly Dictionary<long, Brush> BRUSHES = new Dictionary<long, Brush>();
        private static int _count = 0;
        private static int _maxObjects = MAX_GDI_OBJECTS;

        /// <summary>
        /// Gets the pen with the given ARGB colour and width from the cache, creates one if necessary
        /// </summary>
        /// <param name="argb">pen colour integer</param>
        /// <param name="width">pen width</param>
        public static Pen GetPen(int argb, int width)
        {
            long key = width;
            // Width goes in the upper 32 bits and colour in the lower 32. Casting argb to uint
            // first stops a colour with alpha of 128 or more from sign-extending over the width
            // bits. Example: width 2 and argb 0xFF000000 give key 0x00000002FF000000.
            key = (key << 32) | ((uint)argb); // change semantics to long instead of int and combine the 2

            Pen pen;

            if (!PENS.TryGetValue(key, out pen))
            {
                pen = new Pen(Color.FromArgb(argb), width);

                // _count is shared with GetBrush, so this limit applies to pens and brushes
                // together.
                if (_count < _maxObjects || PENS.Count == 0)
                {
                    PENS.Add(key, pen);
                    ++_count;
                }
                else
                {
                    // clear space for one GDI object
                    PENS.First().Value.Dispose(); 
                    PENS.Remove(PENS.First().Key);

                    PENS.Add(key, pen);
                }
            }

            return pen;
        }

        /// <summary>
        /// Gets the brush with the given ARGB colour from the cache, creates one if necessary
        /// </summary>
        /// <param name="argb">brush ARGB colour</param>
        public static Brush GetBrush(int argb)
        {
            // Brushes are keyed by colour alone. Widening int to long keeps the value, so
            // different colours always get different keys.
            long key = argb; // convert to long

            Brush brush;

            if (!BRUSHES.TryGetValue(key, out brush))
            {
                brush = new SolidBrush(Color.FromArgb(argb));

                if (_count < _maxObjects || BRUSHES.Count == 0)
                {
                    BRUSHES.Add(key, brush);
                    ++_count;
                }
                else
                {
                    // clear space for one GDI object
                    BRUSHES.First().Value.Dispose();
                    BRUSHES.Remove(BRUSHES.First().Key);

                    BRUSHES.Add(key, brush);
                }
            }

            return brush;
        }

        /// <summary>
        /// Gets or sets the maximum number of GDI objects that can exist in the cache
        /// </summary>
        public static int MaxObjects
        {
            get { return _maxObjects; }
            set
            {
                // Values outside 0 to MAX_GDI_OBJECTS fall back to MAX_GDI_OBJECTS instead of
                // throwing.
                if (value < 0 || value > MAX_GDI_OBJECTS)
                {
                    _maxObjects = MAX_GDI_OBJECTS;
                }
                else
                {
                    _maxObjects = value;
                }
            }
        }

        /// <summary>
        /// Disposes all cached GDI objects
        /// </summary>
        public static void Dispose()
        {
            // Disposes every cached object and resets the shared count. Pens and brushes handed
            // out before this call must no longer be used, and later Get calls create new ones.
            foreach (Pen pen in PENS.Values)
            {
                pen.Dispose();
            }

            PENS.Clear();

            foreach (Brush brush in BRUSHES.Values)
            {
                brush.Dispose();
            }

            BRUSHES.Clear();
            _count = 0;
        }
    }
}
