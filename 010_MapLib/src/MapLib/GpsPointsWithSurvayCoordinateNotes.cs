using CommonLib.HelperCode;
using Newtonsoft.Json;
using System.Security.Policy;
using System.Windows;

namespace MapLib
{
}
