/*
 * Base for the layers an import produces. It holds a cleaned display name, a translated type label
 * chosen by the concrete subclass, a free-form Tag, and an abstract map extent that each subclass
 * computes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CommonLib.HelperCode;
using PropertyChanged;

namespace ImportExportLib
{
  [AddINotifyPropertyChangedInterface]
  public abstract class ImportLayer : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected ImportLayer() { }

    protected ImportLayer(string name)
    {
      Name = name;
    }

    private string _name;
    public string Name
    {
      get => _name;
      internal set
      {
        // The comparison uses the incoming value, but the stored name has non-printable characters
        // removed, so the stored Name can differ from what was assigned.
        if (string.Equals(_name, value))
          return;

        _name = value.RemoveNonPrintableCharacters();
      }
    }

    /// <summary>
    /// String describing the layer type (marker, point, ect)
    /// </summary>
    public string ImportLayerType
    {
      get
      {
        // The checks run in this order. Points layers use their LineType description, and any
        // other subclass gets an empty string.
        if (this is ImportMarkerLayer)
          return NGettext.Wpf.Translation._("Marker");
        if (this is ImportRasterLayer)
          return NGettext.Wpf.Translation._("Surface");
        if (this is ImportPointsLayer pointsLayer)
          return pointsLayer.LineType.Description();
        return string.Empty;
      }
    }

    public abstract Rect Extent { get; }

    private object _tag;
    //Allows for easy manipulation of the Tag
    public object Tag { get => _tag;
      set
      {
        if (Equals(_tag, value)) return;
        _tag = value;
      }
    }
  }
}
