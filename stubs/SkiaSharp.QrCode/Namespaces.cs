// Stand-in for SkiaSharp.QrCode (not served). Its one caller imports SkiaSharp.QrCode and
// SkiaSharp.QrCode.Image and calls nothing of them, so this stand-in only makes the two namespaces
// known; were QR codes made, the served QRCoder would do it.
namespace SkiaSharp.QrCode
{
    internal static class NamespaceMarker
    {
    }
}

namespace SkiaSharp.QrCode.Image
{
    internal static class NamespaceMarker
    {
    }
}
