using System;
using System.IO;

namespace IOT.Common.Update.Tests
{
    /// <summary>
    /// A temp folder made for one test and removed with it.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "iotupd" + Guid.NewGuid().ToString("N"))).FullName;

        public string Sub(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose() => Directory.Delete(Path, true);
    }
}
