using System.Net;
using System.Text;

namespace WelveRix.Helpers
{
    /// <summary>
    /// A web client that sends string bodies as UTF-8.
    /// </summary>
    public class WebClientPlus : WebClient
    {
        public string UploadStringUTF8(string address, string data)
        {
            Encoding = Encoding.UTF8;
            return UploadString(address, data);
        }
    }
}
