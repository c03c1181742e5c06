/*
 * Defines report sections that render themselves into a QuestPDF document. The abstract base
 * stores the project, settings and page setup handed in through UpdateContext, and its Compose
 * decides whether to emit anything and whether to put a page break first before delegating to the
 * subclass's composeWorker. The raster section keeps its map overlays and statistics collections
 * in step with its raster type and re-raises Description whenever they change; at compose time it
 * paints the current raster plus enabled overlays into one bitmap and embeds it with an optional
 * colour bar legend. The activity log section prints each logged activity with its settings and
 * outcome. UpdateContext has to run before Compose, because both composeWorker implementations
 * read _setup and the activity log reads _project without a null check.
 */
using System;
using System.IO;
using System.Linq;
using WelveRix.Controls;
using WelveRix.Helpers;
using Xceed.Wpf.Toolkit;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.ComponentModel;
using System.Collections.Generic;
using TrackMap3D;
using System.Windows;
using System.Drawing;
using static NGettext.Wpf.Translation;
using System.Drawing.Imaging;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using MapLib;
using FileMode = System.IO.FileMode;
using AgGateway.ADAPT.Representation.UnitSystem;
using CommonWindows.Extensions;
using System.Windows.Media.Imaging;
using IContainer = QuestPDF.Infrastructure.IContainer;
using IComponent = QuestPDF.Infrastructure.IComponent;

namespace WelveRix.Models
{
  public abstract class Reportable : NotifyPropertyChanged, IComponent
  {
    /// <summary>
    /// Defaults to true, so a new section is rendered unless it is switched off.
    /// </summary>
    private bool _output = true;
    private bool _startOnNewPage = true;

    [JsonIgnore]
    protected LorvaLioProjectVariablesV2 _project;

    [JsonIgnore]
    protected LorvaLioSettings _settings;

    [JsonIgnore]
    protected PdfMeta _setup;
    /// <summary>
    /// When true, Compose leaves out the leading page break even if StartOnNewPage is set.
    /// </summary>
    private bool _isFirstContent;
    protected string _name;

    public abstract string Description { get; }

    protected abstract void composeWorker(IContainer container);

    /// <summary>
    /// Only stores the references; RasterReport overrides this to push the new context into its
    /// annotations and statistics.
    /// </summary>
    public virtual void UpdateContext(LorvaLioProjectVariablesV2 project, LorvaLioSettings settings, PdfMeta setup)
    {
      _project = project;
      _settings = settings;
      _setup = setup;
    }

    public bool Output { get => _output; set => setValue(ref _output, value); }

    public bool StartOnNewPage { get => _startOnNewPage; set => setValue(ref _startOnNewPage, value); }

    internal bool IsFirstContent { get => _isFirstContent; set => setValue(ref _isFirstContent, value); }

    /// <summary>
    /// With Output false nothing is written. Otherwise, when a page break is wanted and this is not
    /// the first content, the break and the content become two items of a new column; for example,
    /// a first section with StartOnNewPage true is written straight into the container, so the
    /// document does not open with a blank page.
    /// </summary>
    public void Compose(IContainer container)
    {
      if (Output)
      {
        if (StartOnNewPage && !IsFirstContent)
          container.Column(c =>
          {
            c.Item().PageBreak();
            composeWorker(c.Item());
          });
        else
          composeWorker(container);
      }
    }

    /// <summary>
    /// Description is built from Name, so a Name change also raises Description.
    /// </summary>
    public string Name { get => _name; set => setValue(ref _name, value, dependents: new string[] { "Description" }); }
  } // Reportable

  [Serializable]
  public class RasterReport : Reportable
  {
    /// <summary>
    /// The cache file's directory is created up front. _project is still null here, so the
    /// RasterType setter skips syncing and the possible annotations are added explicitly. The
    /// handlers are attached before AddAll so those first annotations get their subscriptions and
    /// the statistics list is filled.
    /// </summary>
    public RasterReport(string cachePath, SurfaceLayerTypesV2 rasterType)
    {
      RasterType = rasterType;
      _cachePath = System.IO.Path.Combine(cachePath, Name + ".png");
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_cachePath));
      Annotations.CollectionChanged += annotations_CollectionChanged;
      Statististics.CollectionChanged += statistics_CollectionChanged;
      Annotations.AddAll(MapAnnotation.PossibleAnnotations(RasterType));
    }

    /// <summary>
    /// Subscribes to each added annotation and unsubscribes each removed one listed in the event,
    /// then rebuilds Statististics from the current annotations, which in turn fires
    /// statistics_CollectionChanged.
    /// </summary>
    private void annotations_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      if (e.OldItems != null)
        foreach (MapAnnotation item in e.OldItems)
          item.PropertyChanged -= annotation_PropertyChanged;
      if (e.NewItems != null)
        foreach (MapAnnotation item in e.NewItems)
          item.PropertyChanged += annotation_PropertyChanged;
      Statististics.Clear();
      Statististics.AddAll(TextAnnotation2.PossibleAnnotations(Annotations));

      onPropertyChanged(nameof(Annotations), nameof(Description));
    }

    private void annotation_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      onPropertyChanged(nameof(Annotations), nameof(Description));
    }

    private void statistics_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      if (e.OldItems != null)
        foreach (TextAnnotation2 item in e.OldItems)
          item.PropertyChanged -= statistic_PropertyChanged;
      if (e.NewItems != null)
        foreach (TextAnnotation2 item in e.NewItems)
          item.PropertyChanged += statistic_PropertyChanged;
      onPropertyChanged(nameof(Statististics), nameof(Description));
    }

    private void statistic_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      onPropertyChanged(nameof(Statististics), nameof(Description));
    }

    /// <summary>
    /// Counts annotations that are both on and set. None adds nothing, because the null suffix
    /// concatenates as empty. When Name equals the raster type's description the type is not
    /// repeated. Example: type description "Elevation", Name "North field", two enabled overlays
    /// gives "[Elevation]North field +2 overlays".
    /// </summary>
    public override string Description
    {
      get
      {
        var enabledCount = Annotations.Count(a => a.IsOn && a.IsSet);
        string added = null;
        if (enabledCount > 1)
          added = $" +{Annotations.Count(a => a.IsOn && a.IsSet)} " + _("overlays");
        else if (enabledCount == 1)
          added = $" +{Annotations.Count(a => a.IsOn && a.IsSet)} " + _("overlay");

        if (RasterType.Description() == Name)
          return Name + added;

        return "[" + RasterType.Description() + "]" + Name?.Trim() + added;
      }
    }

    private SurfaceLayerTypesV2 _rasterType;
    private readonly string _cachePath;

    public SurfaceLayerTypesV2 RasterType
    {
      get => _rasterType;
      set
      {
        // Runs only when the value actually changed and a project is attached: aligns the
        // annotation list with the annotations possible for the new type, then refreshes every
        // annotation and statistic for it.
        if (setValue(ref _rasterType, value, dependents: new string[] { "Description" }))
        {
          if (_project is not null)
          {
            Annotations.SyncWith(MapAnnotation.PossibleAnnotations(RasterType));

            var ann = MapAnnotation.PossibleAnnotations(RasterType);

            foreach (var annotation in Annotations)
              annotation.UpdateContent(_project, value);

            foreach (var stat in Statististics)
              stat.UpdateContent(_project, value);
          }
        }
      }
    }

    private ObservableCollection<MapAnnotation> _annotations = new ObservableCollection<MapAnnotation>();
    public ObservableCollection<MapAnnotation> Annotations
    {
      get => _annotations;
      set => setValue(ref _annotations, value, dependents: new string[] { "Description" });
    }

    private ObservableCollection<TextAnnotation2> _statististics = new ObservableCollection<TextAnnotation2>();
    public ObservableCollection<TextAnnotation2> Statististics
    {
      get => _statististics;
      set => setValue(ref _statististics, value, dependents: new string[] { "Description" });
    }

    private double _sharedMin = double.NaN;

    public double SharedMin { get => _sharedMin; set => setValue(ref _sharedMin, value); }

    private double _sharedMax = double.NaN;

    public double SharedMax { get => _sharedMax; set => setValue(ref _sharedMax, value); }

    /// <summary>
    /// The base call comes first so _project is set before the children are refreshed with it.
    /// </summary>
    public override void UpdateContext(LorvaLioProjectVariablesV2 project, LorvaLioSettings settings, PdfMeta setup)
    {
      base.UpdateContext(project, settings, setup);

      foreach (var annotation in Annotations)
        annotation.UpdateContent(project, RasterType);

      foreach (var stat in Statististics)
        stat.UpdateContent(_project, RasterType);
    }

    protected override void composeWorker(IContainer container)
    {
      // A null project, a missing raster or an empty ZStatistics all leave rasterValid false
      // through the null-conditional chain.
      var raster = _project?.CurrentRaster(RasterType);
      var rasterValid = raster?.ZStatistics.Count > 0;

      if (rasterValid)
      {
        // For these three types the raster object is changed in place to use the selected
        // continuous colour table instead of a discrete list.
        if (RasterType == SurfaceLayerTypesV2.ElevationDifference || RasterType == SurfaceLayerTypesV2.WorkingIndex || RasterType == SurfaceLayerTypesV2.Elevation)
        {
          // force continuous values
          raster.ColorTableList = null;
          raster.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
        }       
      }

      // Points per centimetre. The raster needs half the content height when data exists and 2 cm
      // otherwise; with 25 cm of content that is 12.5 cm, about 354 pt.
      var cmToPt = 28.346457f;
      float minRasterHeight = cmToPt * (rasterValid ? 0.5f * _setup.ContentHeightCm : 2);
      var minContentSize = Math.Min(_setup.ContentHeightCm, _setup.ContentWidthCm);
      // Used as the WPF layout width when the colour bar control is measured and arranged.
      var legendWidth = minContentSize * 42.857142857142854;

      // EnsureSpace moves the section to the next page when less than minRasterHeight remains.
      container.Padding(20).Section(Name).EnsureSpace(minRasterHeight).Column(column =>
      {
        column.Spacing(10);
        _setup.HeadingStyle(column.Item().ShowIf(!string.IsNullOrWhiteSpace(Name)).AlignCenter().Text(Name), 1);
        Bitmap bmp = null;

        // Returning inside the column lambda leaves only the heading and the error text; the
        // statistics below are not listed.
        if (!rasterValid)
        {
          _setup.ErrorStyle(column.Item().AlignCenter().Text(_("(NO DATA AVAILABLE)")));
          return;
        }
        else
        {
          byte[] legendBytes = null;
          // The last enabled watershed annotation that has a raster becomes the base image in
          // place of the raster itself, and no separate colour bar is built.
          var fullCoverAnnotation = Annotations.LastOrDefault(a => a.AnnotationType == MapAnnotationTypes.Watershed && a.RasterAnnotation != null && a.IsOn && a.IsSet);
          if (fullCoverAnnotation == null)
          {
            // build the colorbar legend directly because none of the annotations is a wathershed 
            CommonLib.HelperCode.DispatcherHelper.RunOnUI(() =>
                                            {
                                              var cb = new CtrlColorbarKeyForPrinting { ShowQuarters = Visibility.Visible };
                                              // The Z range is converted from metres to the chosen
                                              // length unit and rounded to 0.01.
                                              var min = raster.ZStatistics.Minimum.Meters2ChosenLengthUnits().RoundToNearest(0.01);
                                              var max = raster.ZStatistics.Maximum.Meters2ChosenLengthUnits().RoundToNearest(0.01);
                                              cb.SetValues(min, max, raster.ContinuousColorTable);

                                              // Measure, Arrange and UpdateLayout give the control
                                              // a laid-out size before it is rendered to PNG.
                                              cb.Measure(new System.Windows.Size(legendWidth, 50));
                                              cb.Arrange(new Rect(0, 0, legendWidth, 50));
                                              cb.UpdateLayout();

                                              using var stream = cb.ToPng();
                                              legendBytes = stream.ToArray();
                                            });
          }

          double unzoomedBy = 0;

          System.Windows.Media.Imaging.WriteableBitmap wbRaster = null;
          if (fullCoverAnnotation != null)
            wbRaster = fullCoverAnnotation.RasterAnnotation.CreateBitmapUsingContinuousColors(false);
          else
          {
            var wb = raster.Raster2Bitmap(false);
            wbRaster = raster.DrawGridLines(wb, unzoomedBy, true, false);
          }

          double adjCoef = 1;
          var minWidth = 800;
          var minHeight = 1000;
          // Zero-sized bitmaps are skipped. The scale is a whole number: a 400×300 image gives
          // max(1000/300, 800/400) = 3.33, rounded up to 4, so 1600×1200.
          if (wbRaster.PixelWidth > 0 && wbRaster.PixelHeight > 0)
            if (wbRaster.PixelWidth < minWidth || wbRaster.PixelHeight < minHeight)
            {
              // make image larger
              adjCoef = Math.Ceiling(Math.Max(minHeight / (double)wbRaster.PixelHeight, minWidth / (double)wbRaster.PixelWidth));
              wbRaster = wbRaster.Resize((int)(wbRaster.PixelWidth * adjCoef), (int)(wbRaster.PixelHeight * adjCoef), WriteableBitmapExtensions.Interpolation.Bilinear);
            }

          wbRaster.Freeze();

          // convert to bitmap
          bmp = wbRaster.ToBitmap();


          // Each overlay is scaled by the same factor and drawn at the origin, so it lines up with
          // the base image; the full-cover annotation is skipped because it already is the base.
          using (Graphics graphics = Graphics.FromImage(bmp))
          {
            // add annotations
            foreach (var a in Annotations.Where(a => a != fullCoverAnnotation && a.RasterAnnotation != null && a.IsOn && a.IsSet))
            {
              wbRaster = a.RasterAnnotation.CreateBitmapUsingContinuousColors(false);
              if (adjCoef > 1)
                wbRaster = wbRaster.Resize((int)(wbRaster.PixelWidth * adjCoef), (int)(wbRaster.PixelHeight * adjCoef), WriteableBitmapExtensions.Interpolation.Bilinear);
              wbRaster.Freeze();

              using Bitmap overlayBitmap = wbRaster.ToBitmap();
              graphics.DrawImage(overlayBitmap, 0, 0);
            }
          }


          // Every annotation that is on, set or not, gets the scale factor (assigned only when it
          // differs) and has its shapes drawn onto the bitmap using the raster envelope.
          foreach (var a in Annotations.Where(a => a.IsOn))
          {
            if (a.UnzoomedBy != adjCoef)
              a.UnzoomedBy = adjCoef;

            a.Shapes.AllShapes.Draw(raster.Envelope, bmp);
          }


          // Only the encoded bytes go into the PDF, so the bitmap is disposed right away.
          var rasterBytes = bmp.ToByteArray();
          bmp.Dispose();

          column.Item().EnsureSpace(minRasterHeight).Column(col =>
          {
            // The legend sits above the raster at 80% of the smaller content dimension; the raster
            // is scaled to fit the remaining area.
            if (legendBytes != null && fullCoverAnnotation == null)
              col.Item().AlignCenter().Width(0.8f * minContentSize, QuestPDF.Infrastructure.Unit.Centimetre).Image(legendBytes, ImageScaling.FitWidth);
            col.Item().AlignCenter().Image(rasterBytes, ImageScaling.FitArea);
          });
        }

        // Each statistic that is set and on gets a level-2 heading and an indented body.
        foreach (var s in Statististics.Where(s => s.IsSet && s.IsOn))
        {
          _setup.HeadingStyle(column.Item().Text(s.Name), 2);
          column.Item().PaddingLeft(20).Text(s.Text).Medium();
        }
      });
    }

  } // RasterReport

  [Serializable]
  public class ActivityLogReport : Reportable
  {
    public override string Description => _("Activity Log");

    /// <summary>
    /// Reads _project.ActivityLog directly, so UpdateContext must have supplied a project.
    /// </summary>
    protected override void composeWorker(IContainer container)
    {
      container.Column(column =>
      {   
        _setup.HeadingStyle(column.Item().Text(_("Activity Log")), 1);

        // Despite its name, the flag is false only for the first entry, so the padded spacer goes
        // between entries and never before the first.
        var first = false;
        foreach (var activity in _project.ActivityLog)
        {
          if (first)
            column.Item().PaddingVertical(8);   

          var date = activity.TimeOfRecording.ToShortDateString();
          var time = activity.TimeOfRecording.ToShortTimeString();

          _setup.HeadingStyle(column.Item().Text("[" + date + " " + time + "] " + activity.Title), 2);
          // Blank or whitespace-only settings are not printed, and that also suppresses the small
          // gap before the outcome.
          var hasSettings = !string.IsNullOrWhiteSpace(activity.Settings);
          if (hasSettings)
            column.Item().PaddingLeft(10).Text(activity.Settings.Trim());

          if (!string.IsNullOrWhiteSpace(activity.Outcome))
          {
            var isHZWatershed = false;
            // Line endings are normalised to '\n' and the text trimmed before the line search.
            var outcome = activity.Outcome.Replace("\r\n", "\n").Trim();

            // check if there is a second line filled with ______
            var secondLineStart = outcome.IndexOf('\n');
            var secondLineEnd = -1;
            if (secondLineStart > 0)
            {
              secondLineStart++;
              secondLineEnd = outcome.IndexOf('\n', secondLineStart);

              if (secondLineEnd > secondLineStart)
              {
                isHZWatershed = true;
                for (int i = secondLineStart; i < secondLineEnd; i++)
                  if (outcome[i] != '_')
                  {
                    isHZWatershed = false;
                    break;
                  }
              }
            }

            if (hasSettings)
              column.Item().PaddingVertical(3);

            // The first line becomes a level-3 heading ("Title") and the text after the underscore
            // line becomes the body ("Body"); EnsureSpace(100) keeps the heading with the start of
            // its body.
            if (isHZWatershed)
              column.Item().PaddingLeft(20).EnsureSpace(100).Column(col =>
              {
                _setup.HeadingStyle(col.Item().Text(outcome.Substring(0, secondLineStart - 1)), 3);
                col.Item().Text(outcome.Substring(secondLineEnd + 1)).Medium();
              });
            else
              column.Item().PaddingLeft(20).Text(outcome).Medium();
          }
          first = true;
        }
      });
    }

  } // ActivityLogReport
}
