namespace Zalbevan
{
    using System;

    /// <summary>
    /// The base of a console program: parses the command line, runs Execute and turns a missing
    /// required option or any other failure into one printed line and exit code 1.
    /// </summary>
    public abstract class ConsoleApplication
    {
        protected ConsoleApplication(String[] args)
        {
            this.CommandLine = new CommandLine(args);
        }

        public CommandLine CommandLine
        {
            get;
        }

        public Int32 Run()
        {
            try
            {
                return this.Execute();
            }
            catch (Exception exception)
            {
                Tracer.Info(exception.ToString());
                Console.WriteLine($"Error: {exception.Message}");
                return 1;
            }
        }

        protected abstract Int32 Execute();

        protected virtual Int32 Help()
        {
            Console.WriteLine();
            Console.WriteLine("Options are written as --name value.");
            return 1;
        }

        protected String GetRequiredOptionValue(String name)
        {
            if (this.CommandLine.TryGetOptionValue(name, out var value) == false)
            {
                throw new ArgumentException($"Missing required option --{name}.");
            }

            return value;
        }
    }
}
