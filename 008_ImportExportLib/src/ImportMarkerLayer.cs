/*
 * A single imported marker whose extent is a zero-size rectangle collapsed onto its position.
 */
using System.Windows;
using CommonLib.HelperCode;

namespace ImportExportLib
{
  public class ImportMarkerLayer : ImportLayer
  {
    public ImportMarkerLayer() { }

    public ImportMarkerLayer(string name) : base(name)
    {
    }

    private XYZPoint _position;
    public XYZPoint Position
    {
      get => _position;
      internal set
      {
        if(Equals(_position, value))
          return;
        _position = value;
      }
    }

    public override Rect Extent => new Rect(Position.ToPoint(), Position.ToPoint());
  }
}
