/*
 * Declares a factory that opens streams by path and reports the paths it was given.
 */
using System;
using System.IO;

namespace Brecham.TestsInfrastructure
{
    public interface IMockFileStreamFactory
    {
        Stream CreateFileStream(string path);
        Stream CurrentStream { get; }
        string[] GetGivenPaths();
    }
}
