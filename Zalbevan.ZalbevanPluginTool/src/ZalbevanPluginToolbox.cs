/*
 * Carries out the plugin tool's operations on a package zip or on a plugin directory. Verify reads
 * metadata from either form by handing VerifyMetadata a reader delegate: a file lookup in a
 * folder, or an entry lookup in an open archive. VerifyMetadata checks the required keys and loads
 * the optional icons. Pack and Generate start from a JSON manifest read by TryReadJsonObject, and
 * Pack verifies the metadata folder before zipping. Install reuses Verify to learn the plugin name
 * that picks its folder under the per-user Plugins directory, and Uninstall deletes such a folder.
 */
namespace Zalbevan.ZalbevanPluginTool
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using YamlDotNet.Serialization;
    using YamlDotNet.Serialization.NamingConventions;

    /// <summary>
    /// The plugin operations. A package (.lplug) is a zip archive holding metadata/ and bin/; an
    /// installed plugin directory holds the same tree. Each operation prints one line per problem
    /// and returns false when it fails.
    /// </summary>
    public class ZalbevanPluginToolbox
    {
        /// <summary>
        /// Folder and file names shared by packing and reading; inside an archive they are joined
        /// with '/', on disk with Path.Combine.
        /// </summary>
        private const String MetadataFolder = "metadata";
        private const String BinFolder = "bin";
        private const String MetadataFileName = "ZalbevanPackage.yaml";

        /// <summary>
        /// The default Zalbevan plugin directory.
        /// </summary>
        private static String PluginsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Zalbevan", "Plugins");

        /// <summary>
        /// Reads the metadata of a package file or a plugin directory.
        /// </summary>
        public Boolean Verify(String path, out ZalbevanPluginVerificationResult result)
        {
            // The out value must be assigned on every path, so it starts as null and stays null on
            // each failure.
            result = null;

            // A directory is checked as an installed-style tree, so its metadata subfolder must
            // hold the YAML file.
            if (Directory.Exists(path))
            {
                return this.VerifyMetadataFolder(Path.Combine(path, MetadataFolder), out result);
            }

            // Anything that is neither a directory nor an existing file is reported here, before
            // any attempt to open it as a zip.
            if (File.Exists(path) == false)
            {
                Console.WriteLine($"Path not found: {path}");
                return false;
            }

            // The archive stays open for the whole check because the reader delegate pulls each
            // file from it on demand, the YAML first and then the icons.
            using (var package = ZipFile.OpenRead(path))
            {
                // Entries are looked up by '/'-joined names as Pack writes them, e.g.
                // metadata/Icon16x16.png; the source text only labels the not-found message.
                return this.VerifyMetadata($"{path}: {MetadataFolder}/{MetadataFileName}", name => ReadEntry(package, $"{MetadataFolder}/{name}"), out result);
            }
        }

        /// <summary>
        /// Packs the metadata and bin folders that the JSON manifest names, relative to its own
        /// folder, into output/name.lplug.
        /// </summary>
        public Boolean Pack(String manifest, String output)
        {
            // A missing, unparsable or non-object manifest has already been reported by
            // TryReadJsonObject.
            if (TryReadJsonObject(manifest, out var json) == false)
            {
                return false;
            }

            // Relative folder values are resolved against the manifest's own folder, not the
            // current directory, so the tool can be run from anywhere.
            var baseDirectory = Path.GetDirectoryName(Path.GetFullPath(manifest));
            var entryFolders = new[] { MetadataFolder, BinFolder };
            // Each key maps to a full path, or to null when the key is absent or its value is not
            // a JSON string. For example, a manifest in folder P with "bin": "../build" gives the
            // build folder beside P, while an absolute value stays as given because Path.Combine
            // returns a rooted second part unchanged.
            var folders = entryFolders.Select(key => json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? Path.GetFullPath(Path.Combine(baseDirectory, value.GetString())) : null).ToArray();
            // Both folders are required, so a null from either key fails the pack; the order
            // follows entryFolders, so index 0 is the metadata folder.
            if (folders.Contains(null))
            {
                Console.WriteLine($"Manifest must name the \"{MetadataFolder}\" and \"{BinFolder}\" folders: {manifest}");
                return false;
            }

            // Only the first missing folder is reported.
            var missingFolder = folders.FirstOrDefault(folder => Directory.Exists(folder) == false);
            if (missingFolder != null)
            {
                Console.WriteLine($"Folder not found: {missingFolder}");
                return false;
            }

            // The metadata folder itself is passed, not its parent, and the verified Name then
            // becomes the package file name.
            if (this.VerifyMetadataFolder(folders[0], out var result) == false)
            {
                return false;
            }

            Directory.CreateDirectory(output);
            var packagePath = Path.GetFullPath(Path.Combine(output, result.ZalbevanPluginMetadata.Name + ".lplug"));
            // ZipArchiveMode.Create needs a file that does not exist yet, so an earlier package of
            // the same name is deleted first; File.Delete does nothing when there is no file.
            File.Delete(packagePath);
            using (var package = ZipFile.Open(packagePath, ZipArchiveMode.Create))
            {
                // Pairs each source folder with its entry prefix, so files land under metadata/ or
                // bin/ whatever the folders are called on disk.
                foreach (var (folder, entryFolder) in folders.Zip(entryFolders))
                {
                    // Subfolders are kept. A file sub\a.dll under the bin folder becomes entry
                    // bin/sub/a.dll, with the platform separator swapped for '/' so that Verify's
                    // entry lookup matches.
                    foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        package.CreateEntryFromFile(file, entryFolder + "/" + Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'));
                    }
                }
            }

            Console.WriteLine($"Package: {packagePath}");
            return true;
        }

        /// <summary>
        /// Installs a package or plugin directory into the default plugin directory, replacing an
        /// earlier install.
        /// </summary>
        public Boolean Install(String path)
        {
            // Verify both checks the metadata and supplies the Name that chooses the install
            // folder; nothing is deleted or copied if it fails.
            if (this.Verify(path, out var result) == false)
            {
                return false;
            }

            // For example, a plugin named Foo goes to Zalbevan/Plugins/Foo under the user's local
            // application data folder.
            var target = Path.Combine(PluginsDirectory, result.ZalbevanPluginMetadata.Name);
            // The earlier install is removed as a whole rather than merged, so files dropped from
            // the new version do not linger.
            if (Directory.Exists(target))
            {
                Directory.Delete(target, recursive: true);
            }

            // A directory source is copied file by file, keeping relative paths, and each parent
            // folder is created first. No overwrite is needed because the target tree was removed
            // above.
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    var destination = Path.Combine(target, Path.GetRelativePath(path, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(file, destination);
                }
            }
            else
            {
                // A package is extracted whole, metadata/ and bin/ alike, into the target folder.
                ZipFile.ExtractToDirectory(path, target);
            }

            Console.WriteLine($"Installed: {target}");
            return true;
        }

        /// <summary>
        /// Removes an installed plugin from the default plugin directory.
        /// </summary>
        public Boolean Uninstall(String product)
        {
            // GetFullPath collapses '..' segments, so the result can be tested for where it really
            // lands.
            var target = Path.GetFullPath(Path.Combine(PluginsDirectory, product));
            // Only a direct child of the Plugins folder counts. "../Other" or "a/b" resolves to a
            // folder whose parent is not Plugins and is refused, and an empty name resolves to
            // Plugins itself, whose parent also differs.
            if (Path.GetDirectoryName(target) != Path.GetFullPath(PluginsDirectory) || Directory.Exists(target) == false)
            {
                Console.WriteLine($"Plugin not installed: {product}");
                return false;
            }

            Directory.Delete(target, recursive: true);
            Console.WriteLine($"Uninstalled: {target}");
            return true;
        }

        /// <summary>
        /// Writes beside the JSON manifest a .cs file of the same base name holding one static
        /// class with a String constant for each top-level string value.
        /// </summary>
        public Boolean Generate(String product)
        {
            // The manifest here may be any JSON object; only its top-level string values are used.
            if (TryReadJsonObject(product, out var json) == false)
            {
                return false;
            }

            var code = new StringBuilder();
            code.AppendLine($"// Generated by ZalbevanPluginTool from {Path.GetFileName(product)}.");
            code.AppendLine("using System;");
            code.AppendLine();
            // The class is named from the file's base name, e.g. plugin-strings.json gives
            // PluginStrings.
            code.AppendLine($"public static class {ToPascalCase(Path.GetFileNameWithoutExtension(product))}");
            code.AppendLine("{");
            // Numbers, booleans, nulls, arrays and nested objects are skipped; string values
            // become constants in the manifest's order.
            foreach (var property in json.EnumerateObject().Where(property => property.Value.ValueKind == JsonValueKind.String))
            {
                // Each value is emitted as a verbatim literal, where the only escape is a doubled
                // quote, so backslashes and line breaks pass through as they are; key
                // "product-name" becomes constant ProductName.
                code.AppendLine($"    public const String {ToPascalCase(property.Name)} = @\"{property.Value.GetString().Replace("\"", "\"\"")}\";");
            }

            code.AppendLine("}");

            // The output sits beside the manifest with its extension changed, e.g. strings.json
            // gives strings.cs, and an existing file there is overwritten.
            var codePath = Path.ChangeExtension(Path.GetFullPath(product), ".cs");
            File.WriteAllText(codePath, code.ToString());
            Console.WriteLine($"Generated: {codePath}");
            return true;
        }

        private Boolean VerifyMetadataFolder(String folder, out ZalbevanPluginVerificationResult result)
        {
            // Folder form of the reader: a name maps to that file in the folder, or to null when
            // the file does not exist.
            return this.VerifyMetadata(Path.Combine(folder, MetadataFileName), name => ReadFile(Path.Combine(folder, name)), out result);
        }

        /// <summary>
        /// Checks the metadata read through readFile (a file name in the metadata folder to its
        /// bytes, or null when missing) and builds the model with its icons. Source names where the
        /// YAML file is looked for.
        /// </summary>
        private Boolean VerifyMetadata(String source, Func<String, Byte[]> readFile, out ZalbevanPluginVerificationResult result)
        {
            result = null;

            // A null from the reader means the YAML file is absent, and that is the one metadata
            // file that is required.
            var yamlBytes = readFile(MetadataFileName);
            if (yamlBytes == null)
            {
                Console.WriteLine($"Metadata file not found: {source}");
                return false;
            }

            // The bytes are decoded as UTF-8, and this same text is what the result keeps.
            var yaml = Encoding.UTF8.GetString(yamlBytes);
            PluginLibraryPackageMetadata metadata;
            try
            {
                var deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
                // Keys are matched in camelCase, e.g. displayName fills DisplayName. An empty
                // document deserializes to null, so an empty object is used instead and every
                // required key is then reported as missing, instead of failing on null.
                metadata = deserializer.Deserialize<PluginLibraryPackageMetadata>(yaml) ?? new PluginLibraryPackageMetadata();
            }
            catch (YamlDotNet.Core.YamlException exception)
            {
                Console.WriteLine($"Metadata is not valid YAML: {exception.Message}");
                return false;
            }

            var required = new (String Key, String Value)[]
            {
                ("name", metadata.Name),
                ("displayName", metadata.DisplayName),
                ("version", metadata.Version),
                ("author", metadata.Author),
                ("pluginCapabilities", metadata.PluginCapabilities),
            };
            // Blank or whitespace-only values count as missing, and all missing keys are printed
            // before failing, so one run lists every gap.
            var missing = required.Where(item => String.IsNullOrWhiteSpace(item.Value)).ToArray();
            foreach (var item in missing)
            {
                Console.WriteLine($"Missing required metadata: {item.Key}");
            }

            if (missing.Length > 0)
            {
                return false;
            }

            // Icons are optional; each one is null when its file is absent from the same source.
            var pluginMetadata = new ZalbevanPluginMetadata(metadata)
            {
                Icon16x16 = readFile("Icon16x16.png"),
                Icon32x32 = readFile("Icon32x32.png"),
                Icon48x48 = readFile("Icon48x48.png"),
                Icon256x256 = readFile("Icon256x256.png"),
            };
            // The raw YAML text is kept alongside the model.
            result = new ZalbevanPluginVerificationResult(pluginMetadata, yaml);
            return true;
        }

        private static Byte[] ReadFile(String path)
        {
            // Null rather than an exception marks a missing file, matching ReadEntry, so
            // VerifyMetadata treats both sources the same way.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static Byte[] ReadEntry(ZipArchive package, String name)
        {
            // The lookup is by the exact '/'-joined name and gives null when there is no such
            // entry.
            var entry = package.GetEntry(name);
            if (entry == null)
            {
                return null;
            }

            // The entry is copied into memory so that the bytes outlive the entry stream.
            using (var stream = entry.Open())
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        private static Boolean TryReadJsonObject(String path, out JsonElement json)
        {
            // The out parameter gets a default element so that every failure path can return
            // early.
            json = default;
            if (File.Exists(path) == false)
            {
                Console.WriteLine($"Manifest file not found: {path}");
                return false;
            }

            try
            {
                // Parse errors raise JsonException, which is reported below as one line.
                json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            }
            catch (JsonException exception)
            {
                Console.WriteLine($"Manifest is not valid JSON: {exception.Message}");
                return false;
            }

            // A valid array or scalar root is refused as well, because the callers look up named
            // properties.
            if (json.ValueKind != JsonValueKind.Object)
            {
                Console.WriteLine($"Manifest is not a JSON object: {path}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// "display-name" and "displayName" both give "DisplayName"; a leading digit gets an
        /// underscore before it.
        /// </summary>
        private static String ToPascalCase(String text)
        {
            // Any run of characters other than letters and decimal digits separates words, and
            // empty pieces from leading or trailing separators are dropped.
            var words = Regex.Split(text, @"[^\p{L}\p{Nd}]+").Where(word => word.Length > 0);
            // Only the first character of each word is raised; the rest keep their case, which is
            // why displayName stays DisplayName.
            var name = String.Concat(words.Select(word => Char.ToUpperInvariant(word[0]) + word.Substring(1)));
            // For example, "2x-icon" gives 2xIcon and then _2xIcon, and a text with no letters or
            // digits, such as "---", gives just _.
            return name.Length == 0 || Char.IsDigit(name[0]) ? "_" + name : name;
        }
    }
}
