/*
 * Returns a SharpKml Folder for a start id, with its styles passed out separately.
 */
using SharpKml.Dom;
using System.Collections.Generic;

namespace ImportExportLib
{
    public interface IExportToKml
    {
        Folder GetKmlFeatures(int startId, out List<Style> styles);
    }
}
