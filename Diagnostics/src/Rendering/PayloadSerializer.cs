using System.Web.Script.Serialization;

namespace Rendering
{
    /// <summary>
    /// Serializes the JSON payload a scan report carries (summary and rows) with the project's
    /// JavaScriptSerializer, without the default length limit.
    /// </summary>
    internal static class PayloadSerializer
    {
        public static string Serialize(object value) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
    }
}
