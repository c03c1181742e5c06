using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using PropertyChanged;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImportExportLib
{
  /// <summary>
  /// The export class for exporting a "File"
  /// </summary>
  [AddINotifyPropertyChangedInterface]
  internal partial class ExampleExport : IExportSingleFile
  {
    /// <inheritdoc cref="IExportSingleFile.Extension"/>
    public string Extension => DefaultExtension;

    /// <inheritdoc cref="IExportSingleFile.FileDialogFilter"/>
    public string FileDialogFilter => DefaultFileDialogFilter;

    /// <inheritdoc cref="IExportSingleFile.SupportsRasters"/>
    public bool SupportsRasters => false;

    /// <inheritdoc cref="IExport.SupportedRasters"/>
    public IEnumerable<SurfaceLayerTypesV2> SupportedRasters => Enumerable.Empty<SurfaceLayerTypesV2>();

    /// <inheritdoc cref="IExportSingleFile.SupportsLinework"/>
    public bool SupportsLinework => false;

    /// <inheritdoc cref="IExportSingleFile.SupportsMarkers"/>
    public bool SupportsMarkers => false;

    /// <inheritdoc cref="IExportSingleFile.SupportsGuideLines"/>
    public bool SupportsGuideLines => false;

    /// <inheritdoc cref="IExport.SupportsImages"/>
    public bool SupportsImages => false;

    public bool SupportsSurvey => false;

    /// <inheritdoc cref="IExport.Warning"/>
    public string Warning { get; set; }

    /// <inheritdoc cref="IExport.Error"/>
    public string Error { get; set; }
  }
}
