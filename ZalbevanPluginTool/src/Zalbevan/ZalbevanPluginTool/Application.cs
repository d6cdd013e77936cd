/*
 * Runs one console command, given by its long name or a one-letter alias, as a single toolbox
 * operation. It then prints a pass or fail summary with the elapsed seconds and turns the outcome
 * into an exit code. Each option is read by name as a required value, and path options are
 * expanded to full paths first. The machine and yaml commands reuse verification and print its
 * metadata: as JSON with shortened icon bytes, or as the YAML text. A missing or unknown command
 * goes straight to the help text.
 */
namespace Zalbevan.ZalbevanPluginTool
{
    using System;

    public class Application : ConsoleApplication
    {
        public Application(String[] args)
            : base(args)
        {
        }

        protected override Int32 Execute()
        {
            // Resolves the required "path" option to a full path; it is shared by install, verify,
            // machine and yaml.
            String GetPathOption()
            {
                return Zalbevan.IoHelpers.GetFullPath(this.GetRequiredOptionValue("path"));
            }

            // Keeps at most the first 15 bytes of an icon so the JSON stays short: a 1000-byte
            // icon becomes 15 bytes, a 10-byte icon stays 10 bytes, and null stays null.
            Byte[] TrimIconBytes(Byte[] data)
            {
                if (data == null)
                {
                    return null;
                }
                else
                {
                    return data.SubArray(0, Math.Min(15, data.Length));
                }
            }

            // With no command given, help is shown and no tool work or summary happens.
            if (this.CommandLine.HasCommand == false)
            {
                return this.Help();
            }

            var success = false;
            // The timer starts here, so the reported time covers the selected operation plus any
            // output printed inside the switch.
            var time = new TimeElapsed();
            var tool = new ZalbevanPluginToolbox();

            switch (this.CommandLine.Command)
            {
                case "g":
                case "generate":
                    success = tool.Generate(this.GetRequiredOptionValue("product"));
                    break;

                case "i":
                case "install":
                    success = tool.Install(GetPathOption());
                    break;

                case "p":
                case "pack":
                    success = tool.Pack(this.GetRequiredOptionValue("manifest"), this.GetRequiredOptionValue("output"));
                    break;

                case "v":
                case "verify":
                    // The verification result is discarded here; only the success flag decides the
                    // outcome.
                    success = tool.Verify(GetPathOption(), out _);
                    break;

                case "m":
                case "machine":
                    // If verification fails, the result is not read; the break jumps to the
                    // summary, which reports the failure.
                    success = tool.Verify(GetPathOption(), out var jsonResult);
                    if (success == false)
                    {
                        break;
                    }

                    // The icon fields are overwritten in place on the verified result before it is
                    // serialized.
                    var jsonData = jsonResult.ZalbevanPluginMetadata;
                    jsonData.Icon16x16 = TrimIconBytes(jsonData.Icon16x16);
                    jsonData.Icon32x32 = TrimIconBytes(jsonData.Icon32x32);
                    jsonData.Icon48x48 = TrimIconBytes(jsonData.Icon48x48);
                    jsonData.Icon256x256 = TrimIconBytes(jsonData.Icon256x256);

                    Console.WriteLine(JsonHelpers.SerializeAnyObject(jsonData));
                    break;

                case "u":
                case "uninstall":
                    success = tool.Uninstall(this.GetRequiredOptionValue("product"));
                    break;

                case "y":
                case "yaml":
                    success = tool.Verify(GetPathOption(), out var yamlResult);
                    if (success == false)
                    {
                        break;
                    }

                    Console.WriteLine(yamlResult.MetadataYamlString);
                    break;

                // An unknown command returns help directly and skips the summary lines.
                default:
                    return this.Help();
            }

            // Milliseconds are divided by 1000 and shown with three decimals; for example, 1234 ms
            // prints as 1.234 seconds.
            Console.WriteLine($"Result: {(success ? "Success" : "Failed")}\n" +
                              $"Execution time: {(time.TotalMilliseconds / 1000.0):0.000} seconds");
            // Returns 0 on success and 2 on failure; the help paths return whatever the base Help
            // returns instead.
            return success ? 0 : 2;
        }

        /// <summary>
        /// Prints the usage, command list and examples, then lets the base class decide the exit
        /// code.
        /// </summary>
        protected override Int32 Help()
        {
            Console.WriteLine();

            Console.WriteLine("Copyright (c) 2020 Calbelia.");
            Console.WriteLine("Usage: ZalbevanPluginTool <command> [options]");

            Console.WriteLine();
            Console.WriteLine("Commands:");

            Console.WriteLine();
            Console.WriteLine("  generate    Generates a file containing C# code from the specified JSON manifest file.");
            Console.WriteLine("  install     Installs the specified plugin file into the default Zalbevan plugin directory.");
            Console.WriteLine("  pack        Packages a plugin into a .lplug file using the path information specified in the manifest file.");
            Console.WriteLine("  uninstall   Uninstalls the specified plugin from the default Zalbevan plugin directory.");
            Console.WriteLine("  verify      Verifies the metadata for the specified packaged plugin or installed plugin directory.");
            Console.WriteLine("  machine     Verifies the metadata and outputs JSON formatted representation of the data model (excludes Base64 image data).");
            Console.WriteLine("  yaml        Verifies the metadata and outputs YAML formatted representation of the data model.");

            Console.WriteLine();
            // The examples use the platform's directory separator so that the sample paths match
            // the running system.
            var separator = System.IO.Path.DirectorySeparatorChar;

            Console.WriteLine("Examples:");
            Console.WriteLine("    ZalbevanPluginTool uninstall --product \"Fractalsoft.HelloWorld\"");
            Console.WriteLine($"    ZalbevanPluginTool pack --manifest \"C:{separator}MyPlugin{separator}ZalbevanPackage{separator}manifest.json\" --output \"C:{separator}MyPlugin{separator}Output\"");
            Console.WriteLine($"    ZalbevanPluginTool install --path \"C:{separator}com.calbelia.myplugin.lplug\"");
            Console.WriteLine($"    ZalbevanPluginTool verify --path \"C:{separator}com.calbelia.myplugin.lplug\"");
            Console.WriteLine($"    ZalbevanPluginTool machine --path \"C:{separator}com.calbelia.myplugin.lplug\"");
            Console.WriteLine("    ZalbevanPluginTool yaml --path \"com.calbelia.myplugin.lplug\"");

            return base.Help();
        }
    }
}
