// Stands in for the native object-frame database library (not the original; written from the
// library's callers). The project file: a zip archive of named streams, kept as files in the
// project folder while the project is open. A stream's resource id is its file name
// ("<name>.<extension>").
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ObjectFrameDBNet
{
    public interface IMultipleStreamFileNet : IDisposable
    {
        /// <summary>A new empty stream: the pair of its resource id and its file path.</summary>
        KeyValuePair<string, string> CreateStream(string inName, string inExtension);
        /// <summary>The file path of a stream, or null when there is no such stream.</summary>
        string GetStreamFilename(string inResourceId);
        void RemoveStream(string inResourceId);
        /// <summary>The file path of the stream named so, created when missing.</summary>
        string GetOrCreateResource(string inName, string inExtension);
        /// <summary>Writes every stream into one zip archive.</summary>
        void Save(string inFilename);
    }

    public static class MultipleStreamFileNetImpl
    {
        public static IMultipleStreamFileNet Create(string inDirectory)
        {
            return new MultipleStreamFile(inDirectory);
        }

        /// <summary>Opens a project file, extracting its streams into the directory.</summary>
        public static IMultipleStreamFileNet Create(string inProjectFile, string inDirectory)
        {
            MultipleStreamFile retval = new MultipleStreamFile(inDirectory);
            using (ZipArchive archive = ZipFile.OpenRead(inProjectFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    entry.ExtractToFile(Path.Combine(inDirectory, entry.Name), true);
                    retval.m_Streams.Add(entry.Name);
                }
            }
            return retval;
        }
    }

    internal class MultipleStreamFile : IMultipleStreamFileNet
    {
        string m_Directory;
        internal List<string> m_Streams = new List<string>();

        public MultipleStreamFile(string inDirectory)
        {
            m_Directory = inDirectory;
            Directory.CreateDirectory(inDirectory);
        }

        public KeyValuePair<string, string> CreateStream(string inName, string inExtension)
        {
            string id = inName + "." + inExtension;
            string path = Path.Combine(m_Directory, id);
            File.WriteAllBytes(path, new byte[0]);
            if (m_Streams.Contains(id) == false)
                m_Streams.Add(id);
            return new KeyValuePair<string, string>(id, path);
        }

        public string GetStreamFilename(string inResourceId)
        {
            return m_Streams.Contains(inResourceId) ? Path.Combine(m_Directory, inResourceId) : null;
        }

        public void RemoveStream(string inResourceId)
        {
            if (m_Streams.Remove(inResourceId))
                File.Delete(Path.Combine(m_Directory, inResourceId));
        }

        public string GetOrCreateResource(string inName, string inExtension)
        {
            string id = inName + "." + inExtension;
            return GetStreamFilename(id) ?? CreateStream(inName, inExtension).Value;
        }

        public void Save(string inFilename)
        {
            string temp = inFilename + ".tmp";
            using (ZipArchive archive = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                foreach (string id in m_Streams)
                    archive.CreateEntryFromFile(Path.Combine(m_Directory, id), id);
            }
            File.Move(temp, inFilename, true);
        }

        /// <summary>The streams stay in the folder; the project deletes its folder itself.</summary>
        public void Dispose() { }
    }
}
