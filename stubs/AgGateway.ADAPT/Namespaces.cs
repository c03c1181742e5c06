// Part of the stand-in for AgGateway ADAPT (not served): ADAPT namespaces the program imports but takes
// no type from; each exists here so that those using directives compile.
namespace AgGateway.ADAPT.ApplicationDataModel.Documents
{
    internal static class NamespaceNote
    {
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Equipment
{
    internal static class NamespaceNote
    {
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Prescriptions
{
    internal static class NamespaceNote
    {
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Products
{
    internal static class NamespaceNote
    {
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Production
{
    internal static class NamespaceNote
    {
    }
}

namespace AgGateway.ADAPT.Representation.UnitSystem
{
    internal static class NamespaceNote
    {
    }
}
