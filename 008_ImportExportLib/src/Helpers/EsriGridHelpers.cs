/*
 * Declares an internal helper class that has no fields, methods or other members.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using System.Windows;

namespace ImportExportLib.Helpers
{
    class EsrigridHelpers
    {
    }
}
