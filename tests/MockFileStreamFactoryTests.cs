/*
 * Checks MyMockFileStreamFactory: CurrentStream is the stream made last, so only that one receives
 * the writes, and paths are listed in the order they were given.
 */
using System;
using System.IO;
using Brecham.TestsInfrastructure;
using GetFolderListings;
using Xunit;

namespace Tests
{
    public class MockFileStreamFactoryTests
    {
        [Fact]
        public void WritesLandInTheLastStreamAndPathsAreKeptInOrder()
        {
            IMockFileStreamFactory factory = new MyMockFileStreamFactory();
            Stream first = factory.CreateFileStream("a.txt");
            Stream second = factory.CreateFileStream("b.txt");
            factory.CurrentStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            second.Close();
            Assert.Equal(0, first.Length);
            // MemoryStream.ToArray still works after Close, so the written bytes can be read back.
            Assert.Equal(new byte[] { 1, 2, 3 }, ((MockFileStream)second).ToArray());
            Assert.Equal(new string[] { "a.txt", "b.txt" }, factory.GetGivenPaths());
        }
    }
}
