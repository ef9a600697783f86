// Stands in for the native object-frame database library (not the original; written from the
// library's callers). Tells the kind of a file from its first four bytes.
using System.Buffers.Binary;
using System.Text;

namespace ObjectFrameDBNet
{
    public enum FileTypes
    {
        Unknown, OFDB, Project, Stream
    }

    public class FileLoaderFactory
    {
        static uint Magic(string inFourChars) { return BinaryPrimitives.ReadUInt32LittleEndian(Encoding.ASCII.GetBytes(inFourChars)); }

        /// <summary>The bytes read as a little-endian uint: "OFDB" a capture, "OFLS" a live stream, "PK\x03\x04" a project (zip).</summary>
        public FileTypes GetFileType(uint inFirstFourBytes)
        {
            if (inFirstFourBytes == Magic("OFDB"))
                return FileTypes.OFDB;
            if (inFirstFourBytes == Magic("OFLS"))
                return FileTypes.Stream;
            if (inFirstFourBytes == Magic("PK\x03\x04"))
                return FileTypes.Project;
            return FileTypes.Unknown;
        }
    }

    public static class FileLoaderFactoryImpl
    {
        public static FileLoaderFactory CreateFileLoaderFactory(string inTempDir) { return new FileLoaderFactory(); }
    }
}
