using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    ///  GuidEncoder.
    /// </summary>
    public static class GuidEncoder
    {
        /// <summary>
        /// This code here is where we are converting the guid with base 64  into just a 22 character string
        /// Go here for more info on Base64 http://www.cryptosys.net/pki/manpki/pki_callbase64.html
        /// </summary>   
        public static string Encode(string guidText)
        {
            return Encode(new Guid(guidText));
        }
        /// <summary>
        /// This code here is where we are converting the guid with base 64  into just a 22 character string
        /// Go here for more info on Base64 http://www.cryptosys.net/pki/manpki/pki_callbase64.html
        /// </summary>          
        public static string Encode(System.Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
        }
        /// <summary>
        /// This code here is where we are converting the guid with base 64  into just a 22 character string
        /// Go here for more info on Base64 http://www.cryptosys.net/pki/manpki/pki_callbase64.html
        /// </summary> 
        public static System.Guid Decode(string encoded)
        {            
            encoded = encoded.Replace("_", "/");
            encoded = encoded.Replace("-", "+");
            return new System.Guid(Convert.FromBase64String(encoded + "=="));
        }
    }
}
