/*
 * Drives the plugin tool end to end through its Application entry point. Run captures the console
 * text and the exit code for each call. The constructor gives every test a fresh temp folder with
 * an unpacked plugin (YAML metadata, a 32x32 icon and one binary), a zipped copy of that plugin
 * with the .lplug extension, and a pack manifest. Dispose deletes the folder. In these tests, exit
 * code 1 marks a usage error, 2 marks a failed operation and 0 marks success.
 */
using System.IO.Compression;
using System.Text.Json;
using Xunit;
using Zalbevan.ZalbevanPluginTool;

// Every test here redirects the console, so they share one class and never run in parallel.
public class PluginToolTests : IDisposable
{
    private const string Yaml = "name: com.calbelia.myplugin\ndisplayName: My Plugin\nversion: 1.0.0\nauthor: Calbelia\npluginCapabilities: Application\n";
    /// <summary>
    /// These are 20 bytes, valued 1 to 20, so the machine-output test can show that only the first
    /// 15 reach the JSON.
    /// </summary>
    private static readonly byte[] Icon = [.. Enumerable.Range(1, 20).Select(i => (byte)i)];
    /// <summary>
    /// xUnit creates a new instance for each test, so no two tests share this folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("plugin-tool-").FullName;

    public PluginToolTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "plugin", "metadata"));
        Directory.CreateDirectory(Path.Combine(root, "plugin", "bin"));
        File.WriteAllText(Path.Combine(root, "plugin", "metadata", "ZalbevanPackage.yaml"), Yaml);
        File.WriteAllBytes(Path.Combine(root, "plugin", "metadata", "Icon32x32.png"), Icon);
        File.WriteAllText(Path.Combine(root, "plugin", "bin", "plugin.dll"), "code");
        // The zip is made before manifest.json is written, so the manifest is not in it. Its
        // entries are relative to the plugin folder, such as bin/plugin.dll.
        ZipFile.CreateFromDirectory(Path.Combine(root, "plugin"), Package);
        File.WriteAllText(Path.Combine(root, "manifest.json"), "{\"metadata\": \"plugin/metadata\", \"bin\": \"plugin/bin\"}");
    }

    private string Package => Path.Combine(root, "hand-made.lplug");

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Console.Out is restored in finally, so a throwing command cannot leave later tests writing
    /// into this test's StringWriter.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            return (new Application(args).Run(), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void NoCommandAndUnknownCommandPrintHelp()
    {
        // An empty argument list and an unknown command must both give exit code 1 and the same
        // help text.
        foreach (var args in new[] { Array.Empty<string>(), ["bogus"] })
        {
            var (code, output) = Run(args);
            Assert.Equal(1, code);
            Assert.Contains("Usage: ZalbevanPluginTool <command> [options]", output);
            Assert.Contains("--name value", output);
        }
    }

    [Fact]
    public void VerifyAcceptsAPackageAndADirectory()
    {
        Assert.Equal(0, Run("verify", "--path", Package).Code);
        // "v" is the short form of verify, and here it is pointed at the unpacked folder instead
        // of the zip.
        var (code, output) = Run("v", "--path", Path.Combine(root, "plugin"));
        Assert.Equal(0, code);
        Assert.Contains("Result: Success", output);
    }

    [Fact]
    public void MachinePrintsJsonWithIconsCutTo15Bytes()
    {
        var (code, output) = Run("m", "--path", Package);

        Assert.Equal(0, code);
        // The JSON is followed by a "Result:" line, so only the text before that line is parsed.
        var json = JsonDocument.Parse(output[..output.IndexOf("Result:")]).RootElement;
        Assert.Equal("com.calbelia.myplugin", json.GetProperty("Name").GetString());
        Assert.True(json.GetProperty("IsApplicationPlugin").GetBoolean());
        // Icon holds 20 bytes, but the JSON carries just Icon[0..15].
        Assert.Equal(Icon[..15], json.GetProperty("Icon32x32").GetBytesFromBase64());
        // The package has no 16x16 icon file, so that property is JSON null.
        Assert.Equal(JsonValueKind.Null, json.GetProperty("Icon16x16").ValueKind);
    }

    [Fact]
    public void YamlPrintsTheYamlText()
    {
        var (code, output) = Run("y", "--path", Package);

        Assert.Equal(0, code);
        // Line endings are normalised to "\n" because the console writes "\r\n" on Windows.
        Assert.StartsWith(Yaml, output.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void MissingPathFailsWithItsLine()
    {
        var (code, output) = Run("verify");

        Assert.Equal(1, code);
        Assert.Equal("Error: Missing required option --path.", output.Trim());
    }

    [Fact]
    public void MetadataWithoutPluginCapabilitiesFails()
    {
        // Only the folder copy of the YAML is changed, because the .lplug was zipped earlier. That
        // is why this check verifies the directory.
        File.WriteAllText(Path.Combine(root, "plugin", "metadata", "ZalbevanPackage.yaml"), Yaml.Replace("pluginCapabilities: Application\n", ""));

        var (code, output) = Run("verify", "--path", Path.Combine(root, "plugin"));

        Assert.Equal(2, code);
        Assert.Contains("Missing required metadata: pluginCapabilities", output);
        Assert.Contains("Result: Failed", output);
    }

    [Fact]
    public void PackMakesAPackageThatVerifies()
    {
        // The package takes its file name from the name field in the YAML, here
        // com.calbelia.myplugin.
        var (code, output) = Run("pack", "--manifest", Path.Combine(root, "manifest.json"), "--output", Path.Combine(root, "out"));

        Assert.Equal(0, code);
        var package = Path.Combine(root, "out", "com.calbelia.myplugin.lplug");
        Assert.Contains(package, output);
        Assert.Equal(0, Run("verify", "--path", package).Code);
        using var archive = ZipFile.OpenRead(package);
        // bin sits at the top of the archive, the same layout as the hand-made package.
        Assert.NotNull(archive.GetEntry("bin/plugin.dll"));
    }

    [Fact]
    public void PackWithAMissingManifestFails()
    {
        var (code, output) = Run("pack", "--manifest", Path.Combine(root, "missing.json"), "--output", root);

        Assert.Equal(2, code);
        Assert.Contains("Manifest file not found", output);
    }

    [Fact]
    public void InstallPutsThePluginIntoThePluginsFolderAndUninstallRemovesIt()
    {
        // Environment variables apply to the whole process, so the old value is kept and put back
        // in finally.
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        try
        {
            var installed = Path.Combine(root, "data", "Zalbevan", "Plugins", "com.calbelia.myplugin");
            Assert.Equal(0, Run("install", "--path", Package).Code);
            Assert.True(File.Exists(Path.Combine(installed, "bin", "plugin.dll")));

            Assert.Equal(0, Run("uninstall", "--product", "com.calbelia.myplugin").Code);
            Assert.False(Directory.Exists(installed));

            // The plugin is already gone, so a second uninstall must fail with code 2.
            var (code, output) = Run("uninstall", "--product", "com.calbelia.myplugin");
            Assert.Equal(2, code);
            Assert.Contains("Result: Failed", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }

    [Fact]
    public void GenerateWritesAConstantForEachStringValue()
    {
        var manifest = Path.Combine(root, "my-plugin.json");
        // Covers escaped quotes, a hyphenated key and a number value.
        File.WriteAllText(manifest, "{\"displayName\": \"My \\\"Plugin\\\"\", \"home-page\": \"https://example.org\", \"count\": 3}");

        Assert.Equal(0, Run("generate", "--product", manifest).Code);

        // The generated file goes next to the manifest and keeps its base name.
        var code = File.ReadAllText(Path.Combine(root, "my-plugin.cs"));
        // The file name "my-plugin" becomes the PascalCase class name MyPlugin.
        Assert.Contains("public static class MyPlugin", code);
        // In a verbatim string, each quote is written twice.
        Assert.Contains("public const String DisplayName = @\"My \"\"Plugin\"\"\";", code);
        Assert.Contains("public const String HomePage = @\"https://example.org\";", code);
        // A number value gets no constant; only string values do.
        Assert.DoesNotContain("Count", code);
    }
}
