namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>Reads the resources embedded in this program's own assembly.</summary>
    public static class EmbeddedResources
    {
        /// <summary>The resource's bytes, or null when the assembly has no resource of that name.</summary>
        public static Byte[] ReadBinaryFile(String resourceName)
        {
            using var stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Tracer.Warning($"No embedded resource '{resourceName}'");
                return null;
            }

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
