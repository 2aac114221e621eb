/*
 * Hands out in-memory MockFileStream objects instead of real file streams, recording each
 * requested path in order and keeping the newest stream so tests can inspect it.
 */
using System;
using System.Collections;
using System.IO;
using Brecham.TestsInfrastructure;

namespace GetFolderListings
{
    class MyMockFileStreamFactory : IMockFileStreamFactory
    {
        ArrayList m_paths;
        Stream m_lastCreatedStream;

        public MyMockFileStreamFactory()
        {
            m_paths = new ArrayList();
        }

        public Stream CreateFileStream(string path)
        {
            Stream s = new MockFileStream(path);
            m_lastCreatedStream = s;
            AppendPath(path);
            return s;
        }

        public Stream CurrentStream
        {
            get
            {
                // Null until the first CreateFileStream call; each later call replaces it.
                return m_lastCreatedStream;
            }
        }

        public void AppendPath(string path)
        {
            m_paths.Add(path);
        }

        public string[] GetGivenPaths()
        {
            // Returns a new string array in call order, with duplicate paths kept.
            return (String[])m_paths.ToArray(typeof(String));
        }
    }
}
