namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>A new folder in the program's temp folder, deleted with everything in it on Dispose.</summary>
    public sealed class TemporaryDirectory : IDisposable
    {
        public TemporaryDirectory()
        {
            this.DirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.DirectoryPath);
        }

        public String DirectoryPath { get; }

        /// <summary>A new unique file path inside the folder; the file is not created.</summary>
        public String GetTempFileName() => Path.Combine(this.DirectoryPath, Guid.NewGuid().ToString("N") + ".tmp");

        public void Dispose() => IoHelpers.DeleteDirectory(this.DirectoryPath);
    }
}
