/*
 * Checks by reflection that the compiled WPF resources of the Specify_Interface assembly hold
 * mainwindow.baml, the window the application starts with.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace Tests
{
    public class SpecifyInterfaceTests
    {
        [Fact]
        public void TheStartupUriOfAppNamesTheBuiltMainWindow()
        {
            // App.xaml starts "MainWindow.xaml", which WPF looks up as the resource "mainwindow.baml".
            Assembly program = Assembly.Load("Specify_Interface");
            using (var reader = new ResourceReader(program.GetManifestResourceStream("Specify_Interface.g.resources")))
                Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(x => (string)x.Key));
        }
    }
}
