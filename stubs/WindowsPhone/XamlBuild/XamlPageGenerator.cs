// Stands in for the phone's XAML build step: each XAML file of an app yields the partial class
// that the phone's build makes, with a field for each x:Name, typed by its element, and
// InitializeComponent, which loads the XAML and looks the fields up. The application's XAML also
// yields the program's entry, which hands the app to the stand-in phone.
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace WindowsPhone.XamlBuild
{
    [Generator]
    public class XamlPageGenerator : IIncrementalGenerator
    {
        const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var pages = context.AdditionalTextsProvider
                .Where(file => file.Path.EndsWith(".xaml"))
                .Combine(context.CompilationProvider)
                .Select((pair, cancel) => Generate(pair.Left, pair.Right.AssemblyName));
            context.RegisterSourceOutput(pages, (output, page) => output.AddSource(page.Key, SourceText.From(page.Value, Encoding.UTF8)));
        }

        static System.Collections.Generic.KeyValuePair<string, string> Generate(AdditionalText file, string assembly)
        {
            XElement root = XElement.Parse(file.GetText().ToString());
            string fullName = (string)root.Attribute(XName.Get("Class", X));
            int dot = fullName.LastIndexOf('.');
            string relative = file.Path.Replace('\\', '/');
            relative = relative.Substring(relative.LastIndexOf("/src/") + "/src/".Length);

            var code = new StringBuilder();
            code.AppendLine("// Made by the stand-in XAML build step from " + relative + ".");
            code.AppendLine("namespace " + fullName.Substring(0, dot));
            code.AppendLine("{");
            code.AppendLine("    public partial class " + fullName.Substring(dot + 1));
            code.AppendLine("    {");
            var named = root.Descendants().Where(e => e.Attribute(XName.Get("Name", X)) != null).ToList();
            foreach (XElement element in named)
            {
                code.AppendLine("        internal " + TypeOf(element.Name) + " " + (string)element.Attribute(XName.Get("Name", X)) + ";");
            }
            code.AppendLine("        private bool _contentLoaded;");
            code.AppendLine("        public void InitializeComponent()");
            code.AppendLine("        {");
            code.AppendLine("            if (_contentLoaded) return;");
            code.AppendLine("            _contentLoaded = true;");
            code.AppendLine("            global::System.Windows.Application.LoadComponent(this, new global::System.Uri(\"/" + assembly + ";component/" + relative + "\", global::System.UriKind.Relative));");
            foreach (XElement element in named)
            {
                string name = (string)element.Attribute(XName.Get("Name", X));
                code.AppendLine("            this." + name + " = (" + TypeOf(element.Name) + ")this.FindName(\"" + name + "\");");
            }
            code.AppendLine("        }");
            if (root.Name.LocalName == "Application")
            {
                // The phone's build gives the application class no Main, because the phone starts
                // the app itself. Here Main hands the app's assembly to Emulator.Start.
                code.AppendLine("        public static void Main()");
                code.AppendLine("        {");
                code.AppendLine("            global::WindowsPhone.Emulator.Start(typeof(" + fullName.Substring(dot + 1) + ").Assembly);");
                code.AppendLine("        }");
            }
            code.AppendLine("    }");
            code.AppendLine("}");
            return new System.Collections.Generic.KeyValuePair<string, string>(relative.Replace('/', '.') + ".g.cs", code.ToString());
        }

        static string TypeOf(XName name)
        {
            // Every element in the presentation namespace is typed under System.Windows.Controls
            // here. The phone's build maps that namespace onto several CLR namespaces,
            // System.Windows and System.Windows.Shapes among them.
            string ns = name.NamespaceName == Presentation
                ? "System.Windows.Controls"
                : name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0];
            return "global::" + ns + "." + name.LocalName;
        }
    }
}
