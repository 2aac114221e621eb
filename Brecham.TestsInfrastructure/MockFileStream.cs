using System;
using System.IO;

namespace Brecham.TestsInfrastructure
{
    // A file opened at the path, kept in memory: ToArray still reads it once closed.
    public class MockFileStream : MemoryStream
    {
        /// <summary>
        /// The path is not kept; each stream starts empty.
        /// </summary>
        public MockFileStream(string path)
        {
        }
    }
}
