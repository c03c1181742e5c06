// Stand-in for QuestPDF (the package is not to be used): the infrastructure types of the report
// sections' calls. A container is a slot of a layout tree (see Elements.cs).
namespace QuestPDF.Infrastructure
{
    /// <summary>A slot that takes one piece of content.</summary>
    public interface IContainer
    {
    }

    /// <summary>A reusable piece of a document that lays itself out in a container.</summary>
    public interface IComponent
    {
        void Compose(IContainer container);
    }

    public enum Unit
    {
        Centimetre,
    }

    public enum ImageScaling
    {
        FitWidth,
        FitArea,
    }
}
