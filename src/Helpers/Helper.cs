using Avalonia.Platform;
using System;
using System.IO;
using System.Reflection;

namespace TorveBex.Helpers
{
    public class CustomEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool IsOpened { get; set; }
    }

    public static class ResourceHelper
    {
        /// <summary>
        /// A path such as "Assets/logo.png" becomes "&lt;assembly name with spaces as
        /// underscores&gt;.Assets.logo.png".
        /// </summary>
        public static Stream GetResourceStream(string resourcePath)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // Use the actual assembly name instead of hardcoding
            string assemblyName = assembly.GetName().Name.Replace(" ", "_");

            // Replace path separators with dots for resource path
            string resourceName = resourcePath.Replace("/", ".");

            // Construct full name with assembly prefix
            string fullResourceName = $"{assemblyName}.{resourceName}";

            // This returns null when no embedded resource has the constructed name.
            return assembly.GetManifestResourceStream(fullResourceName);
        }
        
        public static Stream GetAssetStream(string uri)
        {
            // The uri has to be an absolute Avalonia asset uri because Uri is constructed without
            // a relative kind.
            return AssetLoader.Open(new Uri(uri));
        }
    }
}
