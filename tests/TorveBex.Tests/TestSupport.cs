using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using TorveBex;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TorveBex.Tests.TestSupport))]

namespace TorveBex.Tests
{
    public static class TestSupport
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        /// <summary>
        /// A fresh folder under the temp folder, holding a copy of the sample store.
        /// </summary>
        public static string CopySample(out string folder)
        {
            folder = Path.Combine(Path.GetTempPath(), "TorveBexTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "sample.ost");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.ost"), path);
            return path;
        }
    }
}
