/*
 * Checks the embedded XAML against the compiled MainWindow without loading WPF. Field names and
 * their System.Windows types are read from the assembly's metadata and compared with the x:Name
 * elements of MainWindow.xaml. Every resource key that the code or the window uses must be defined
 * in Theme.xaml or in the window itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace NormeFen.Tests
{
    public class ViewsTests
    {
        /// <summary>
        /// The XAML language namespace, which carries x:Name, x:Key and x:Class.
        /// </summary>
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static XDocument Resource(string name)
        {
            // Resources are embedded under the NormeFen. prefix, so name is just the file name.
            using (Stream s = typeof(PurgeRule).Assembly.GetManifestResourceStream("NormeFen." + name))
                return XDocument.Load(s);
        }

        /// <summary>
        /// The fields that MainWindow.BindFields looks up, with their type, read from the metadata:
        /// WPF types do not load here.
        /// </summary>
        static Dictionary<string, string> BoundFields()
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            using (PEReader pe = new PEReader(File.OpenRead(typeof(PurgeRule).Assembly.Location)))
            {
                MetadataReader md = pe.GetMetadataReader();
                TypeDefinition window = md.TypeDefinitions.Select(md.GetTypeDefinition).Single(t => md.GetString(t.Name) == "MainWindow");
                foreach (FieldDefinitionHandle handle in window.GetFields())
                {
                    FieldDefinition field = md.GetFieldDefinition(handle);
                    string name = md.GetString(field.Name);
                    // Skips static fields, the field W, and any name that does not start with an
                    // upper-case letter.
                    if ((field.Attributes & FieldAttributes.Static) != 0 || name == "W" || !char.IsUpper(name[0])) continue;
                    BlobReader blob = md.GetBlobReader(field.Signature);
                    blob.ReadSignatureHeader();
                    // Only plain class or struct types pass; generic instances, arrays and
                    // primitives have other type codes.
                    if (blob.ReadSignatureTypeCode() != SignatureTypeCode.TypeHandle) continue;
                    EntityHandle type = blob.ReadTypeHandle();
                    // A TypeReference points to another assembly; types defined in this assembly
                    // are TypeDefinition handles and are skipped.
                    if (type.Kind != HandleKind.TypeReference) continue;
                    TypeReference reference = md.GetTypeReference((TypeReferenceHandle)type);
                    // Keeps types from System.Windows namespaces under their simple name, which is
                    // what the XAML tag is compared with.
                    if (md.GetString(reference.Namespace).StartsWith("System.Windows", System.StringComparison.Ordinal))
                        fields[name] = md.GetString(reference.Name);
                }
            }
            return fields;
        }

        [Fact]
        public void MainWindowXaml_HoldsEveryBoundElement_WithItsType()
        {
            XDocument xaml = Resource("MainWindow.xaml");
            // With no x:Class, the window is not compiled into its class, so each element must be
            // found by name in code.
            Assert.Null(xaml.Root.Attribute(X + "Class"));
            Dictionary<string, string> named = new Dictionary<string, string>();
            foreach (XElement element in xaml.Descendants())
            {
                XAttribute name = element.Attribute(X + "Name");
                // Dans un modèle, un nom appartient au modèle, pas à la fenêtre.
                if (name != null && !element.Ancestors().Any(a => a.Name.LocalName.EndsWith("Template")))
                    named[name.Value] = element.Name.LocalName;
            }
            Dictionary<string, string> fields = BoundFields();
            // The lower bound makes a metadata read that silently finds nothing fail, instead of
            // passing as an empty comparison.
            Assert.True(fields.Count > 200);
            // A field fails when no element has its name, or when that element's tag differs from
            // the field's type name.
            string[] wrong = fields.Where(f => !named.ContainsKey(f.Key) || named[f.Key] != f.Value)
                .Select(f => f.Key + " (" + f.Value + ")").ToArray();
            Assert.Empty(wrong);
        }

        [Fact]
        public void ThemeXaml_HoldsEveryKeyTheCodeAndWindowUse()
        {
            HashSet<string> keys = new HashSet<string>(Resource("Theme.xaml").Descendants()
                .Select(e => e.Attribute(X + "Key")).Where(k => k != null).Select(k => k.Value));
            // The keys that code looks up by name, which the theme alone must provide.
            string[] lookedUp = { "Violet", "LilacSoft", "Pale2", "Muted", "Warning", "Success", "Danger", "BtnPrimary", "BtnDanger" };
            Assert.All(lookedUp, k => Assert.Contains(k, keys));

            XDocument window = Resource("MainWindow.xaml");
            keys.UnionWith(window.Descendants().Select(e => e.Attribute(X + "Key")).Where(k => k != null).Select(k => k.Value));
            // Each {StaticResource key} or {DynamicResource key} in the window's text must name a
            // key from the theme or from the window's own resources.
            string[] missing = Regex.Matches(window.ToString(), @"\{(?:Static|Dynamic)Resource\s+([^}\s]+)\}").Cast<Match>()
                .Select(m => m.Groups[1].Value).Where(k => !keys.Contains(k)).Distinct().ToArray();
            Assert.Empty(missing);
        }
    }
}
