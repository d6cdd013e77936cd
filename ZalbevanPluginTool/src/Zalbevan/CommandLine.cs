/*
 * Splits the arguments into one command and case-insensitive options. For example, pack --manifest
 * m.json --force --output out gives command pack, manifest m.json, force empty and output out.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The command (the first argument that is not an option) and the options, written as
    /// --name value.
    /// </summary>
    public class CommandLine
    {
        private readonly Dictionary<String, String> options = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        public CommandLine(String[] args)
        {
            for (var index = 0; index < args.Length; index++)
            {
                if (args[index].StartsWith("--", StringComparison.Ordinal))
                {
                    // An option takes the next argument as its value only when that argument does
                    // not start with --; otherwise, or at the end, the value is empty.
                    var hasValue = index + 1 < args.Length && args[index + 1].StartsWith("--", StringComparison.Ordinal) == false;
                    this.options[args[index].Substring(2)] = hasValue ? args[++index] : String.Empty;
                }
                else if (this.Command == null)
                {
                    // Later non-option arguments are ignored, and a repeated option keeps its last
                    // value.
                    this.Command = args[index];
                }
            }
        }

        public String Command
        {
            get;
        }

        public Boolean HasCommand => this.Command != null;

        public Boolean TryGetOptionValue(String name, out String value)
        {
            return this.options.TryGetValue(name, out value);
        }
    }
}
