using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace RENDANOR.Tests
{
    /// <summary>
    /// The programs as the CMM-xCH build lays them out, the tools in the folders its menu starts
    /// them from.
    /// </summary>
    public class StartTests
    {
        [Theory]
        [InlineData("RENDANOR.CMMxCH/src/App.xaml", "RENDANOR.CMMxCH.exe")]
        [InlineData("MileRa/src/App.xaml", "RENDANOR-FDCANBootloader/RENDANOR-FDCANBootloader-GUI.exe")]
        [InlineData("RENDANOR.DiscoveryTool/src/App.xaml", "RENDANOR.DiscoveryTool/RENDANOR.DiscoveryTool.exe")]
        public void TheStartupPageIsInTheProgram(string app, string exe)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RENDANOR.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var configuration = typeof(StartTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;

            // App.xaml compiles to code only, so WPF resolves the StartupUri against the root of
            // the application and loads the page's BAML from the exe's .g.resources.
            var startupUri = XDocument.Load(Path.Combine(root, app)).Root.Attribute("StartupUri").Value;
            var page = new Uri(new Uri("http://application/"), startupUri).AbsolutePath.TrimStart('/').ToLowerInvariant();

            var assembly = Assembly.LoadFile(Path.Combine(root, "RENDANOR.CMMxCH", "bin", configuration, "net48", exe));
            var pages = new List<string>();
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")))
            {
                var entry = reader.GetEnumerator();
                while (entry.MoveNext()) pages.Add((string)entry.Key);
            }
            Assert.Contains(Path.ChangeExtension(page, ".baml"), pages);
        }
    }
}
