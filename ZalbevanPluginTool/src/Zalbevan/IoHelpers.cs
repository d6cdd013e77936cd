/*
 * Resolves a path to an absolute one against the current directory.
 */
namespace Zalbevan
{
    using System;
    using System.IO;

    public static class IoHelpers
    {
        public static String GetFullPath(String path)
        {
            return Path.GetFullPath(path);
        }
    }
}
