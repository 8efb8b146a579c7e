/*
 * Tests the parts of Obrinia.Ui that run without WPF. Catalog.Search returns hits, each with a
 * Task and a Branch. Theme.xaml is a resource embedded in the assembly. The search tests change a
 * shared catalog entry and restore it. The theme test fills the placeholders and parses the result
 * as XML to check keys and types.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Obrinia.Ui;
using Xunit;

namespace Obrinia.Tests
{
    /// <summary>The parts of the Ui that run without WPF: the hub's search and the theme resource.</summary>
    public class UiTests
    {
        [Fact]
        public void Hub_search_needs_every_word()
        {
            // Empty input, or input of separators only, gives no hits.
            Assert.Empty(Catalog.Search(""));
            Assert.Empty(Catalog.Search(" , "));
            // Matching ignores case, so lowercase input finds the five MVTCELL hits.
            var cells = Catalog.Search("mvtcell");
            Assert.Equal(5, cells.Count);
            Assert.All(cells, h => Assert.Equal("MVTCELL", h.Task.Command));
            // Comma and space both separate words, and every word must match.
            var hit = Catalog.Search("קו, שרטוט");
            Assert.Equal(("MVTGVUL", "draw"), (hit.Single().Task.Command, hit.Single().Branch.Key));
            Assert.Empty(Catalog.Search("קו zzz"));
        }

        [Fact]
        public void Hub_search_puts_tasks_not_ready_last()
        {
            var plan = Catalog.ByCommand("MVTPLAN");
            // Phase is set on the catalog's own entry, so the finally block puts it back for the
            // other tests.
            try
            {
                plan.Phase = 2;
                var order = Catalog.Search("תכנית");
                Assert.True(order.Count > 2);
                Assert.Equal("MVTPLAN", order.Last().Task.Command);
                Assert.False(order.First().Task.Soon);
            }
            finally { plan.Phase = 1; }
        }

        /// <summary>
        /// The placeholder names, written as $name$ in Theme.xaml.
        /// </summary>
        static readonly string[] Tokens = { "bg", "surface", "field", "border", "text", "dim", "accent", "accentHover", "error", "ok", "warn", "canvas", "titlebar", "accentText" };

        [Fact]
        public void Theme_resource_holds_every_key_the_code_reads()
        {
            string xaml;
            using (var s = typeof(Catalog).Assembly.GetManifestResourceStream("Obrinia.Ui.Theme.xaml"))
            using (var r = new StreamReader(s)) xaml = r.ReadToEnd();
            // Each placeholder gets a valid colour so the XML parses; any $word$ still left is a
            // token missing from this list.
            foreach (var t in Tokens) xaml = xaml.Replace("$" + t + "$", "#123456");
            Assert.DoesNotMatch(new Regex(@"\$\w+\$"), xaml);
            // Theme.Load puts the host's scroll bar style before the one closing tag.
            Assert.Single(Regex.Matches(xaml, "</ResourceDictionary>"));
            var root = XDocument.Parse(xaml).Root;
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Assert.Equal("http://schemas.microsoft.com/winfx/2006/xaml", root.GetNamespaceOfPrefix("x")?.NamespaceName);
            // Maps top-level elements by x:Key; a repeated key would make ToDictionary throw.
            var keys = root.Elements().ToDictionary(e => (string)e.Attribute(x + "Key"), e => e);
            foreach (var b in new[] { "Bg", "Surface", "Field", "Line", "Text", "Dim", "Accent", "Error", "Ok", "Warn", "Canvas" })
                Assert.Equal("SolidColorBrush", keys[b].Name.LocalName);
            foreach (var (k, type) in new[] { ("Label", "TextBlock"), ("Note", "TextBlock"), ("Section", "Border"), ("Card", "Border"),
                ("Stat", "Border"), ("Key", "Border"), ("Chip", "Border"), ("Seg", "RadioButton"), ("Branch", "RadioButton"),
                ("Primary", "Button"), ("Link", "Button") })
                Assert.Equal(type, (string)keys[k].Attribute("TargetType"));
        }
    }
}
