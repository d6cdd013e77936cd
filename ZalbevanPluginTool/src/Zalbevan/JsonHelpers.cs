namespace Zalbevan
{
    using System;
    using System.Text.Json;

    public static class JsonHelpers
    {
        /// <summary>
        /// Indented JSON of every public property of the object's own type; byte arrays become
        /// Base64.
        /// </summary>
        public static String SerializeAnyObject(Object value)
        {
            return JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
