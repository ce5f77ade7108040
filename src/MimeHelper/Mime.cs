using System.Web;

namespace MimeHelper
{
    /// <summary>
    /// Content types of the static files, by extension.
    /// </summary>
    public static class Mime
    {
        /// <summary>
        /// The extension comes without its dot and may be empty; an unknown or empty one gives
        /// application/octet-stream.
        /// </summary>
        public static string Get(string extension)
        {
            return MimeMapping.GetMimeMapping("file." + extension);
        }
    }
}
