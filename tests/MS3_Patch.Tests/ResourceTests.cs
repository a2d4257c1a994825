using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Xml;
using Xunit;

namespace MS3_Patch.Tests;

/// <summary>
/// Checks what the built MS3_Patch.exe embeds. The window needs WPF, which can't load here,
/// but the resource class can.
/// </summary>
public class ResourceTests
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    private static readonly string ExePath = FindExe();

    private static string FindExe()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "MS3_Patch.csproj")))
        {
            dir = dir.Parent;
        }
        Assert.NotNull(dir);
        return Path.Combine(dir!.FullName, "src", "bin", Configuration, "net48", "MS3_Patch.exe");
    }

    private static Type ResourcesType() =>
        Assembly.LoadFrom(ExePath).GetType("MS3_Patch.Properties.Resources", throwOnError: true)!;

    private static string Strings(string language) =>
        (string)ResourcesType().GetProperty("Strings_" + language, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    /// <summary>The keys that MainWindow passes to Translate: its static readonly string fields.</summary>
    private static List<string> TranslationKeys()
    {
        using var pe = new PEReader(File.OpenRead(ExePath));
        MetadataReader md = pe.GetMetadataReader();
        TypeDefinition window = md.TypeDefinitions.Select(md.GetTypeDefinition)
            .Single(t => md.GetString(t.Name) == "MainWindow" && md.GetString(t.Namespace) == "MS3_Patch");
        var keys = new List<string>();
        foreach (FieldDefinitionHandle handle in window.GetFields())
        {
            FieldDefinition field = md.GetFieldDefinition(handle);
            var attributes = field.Attributes;
            byte[] signature = md.GetBlobBytes(field.Signature);
            // Field signature 0x06 followed by ELEMENT_TYPE_STRING (0x0E).
            if (attributes.HasFlag(FieldAttributes.Static) && attributes.HasFlag(FieldAttributes.InitOnly)
                && signature.Length == 2 && signature[1] == 0x0E)
            {
                keys.Add(md.GetString(field.Name));
            }
        }
        return keys;
    }

    [Fact]
    public void EveryResourceOfTheUpdateLoads()
    {
        PropertyInfo[] properties = ResourcesType().GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(p => p.PropertyType == typeof(byte[]) || p.PropertyType == typeof(string)).ToArray();

        Assert.Equal(436, properties.Length);
        foreach (PropertyInfo property in properties)
        {
            Assert.True(property.GetValue(null) != null, property.Name + " is missing from the resx");
        }
    }

    [Fact]
    public void EveryLanguageTranslatesEveryKey()
    {
        List<string> keys = TranslationKeys();
        Assert.Equal(35, keys.Count);

        foreach (string language in new[] { "en", "de", "es", "fr", "pt", "ja", "ko", "nl" })
        {
            var document = new XmlDocument();
            document.LoadXml(Strings(language));
            var values = new Dictionary<string, string>();
            foreach (XmlNode node in document.SelectNodes("root/data")!)
            {
                // Translate reads both of these from every node and throws without them.
                XmlAttribute? name = node.Attributes!["name"];
                XmlNode? value = node.SelectSingleNode("value");
                Assert.True(name != null && value != null, language + ": a data node lacks its name or value");
                values[name!.Value] = value!.InnerText;
            }
            foreach (string key in keys)
            {
                Assert.True(values.ContainsKey(key), language + " lacks " + key);
                if (language == "en")
                {
                    Assert.False(string.IsNullOrWhiteSpace(values[key]), "English text of " + key + " is empty");
                }
            }
        }
    }
}
