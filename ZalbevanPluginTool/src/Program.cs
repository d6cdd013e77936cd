/*
 * Sets up tracing, logs startup, and returns the command-line application's exit code.
 */
using System;
using Zalbevan;
using Zalbevan.ZalbevanPluginTool;

internal class Program
{
    public static Int32 Main(String[] args)
    {
        Tracer.EnableLogFileIfRequired(debugCanWait: false);

        Tracer.Info("Main");

        return new Application(args).Run();
    }
}
