/*
 * Starts external processes to open a file in a given editor, show it selected in Windows
 * Explorer, or run it directly. Each returns the started Process, or null when the file name fails
 * its check.
 */
using System;
using System.Diagnostics;

namespace PVD2Model.Util
{
    public static class ProcessLauncher
    {

        public static Process EditFile(string inFilename, string inEditor)
        {
            if ( inFilename.IsMeaningful() )
            {
                Process retval = new Process();
                retval.StartInfo.FileName = inEditor;
                // Surrounding quotes are stripped and added back, so "a b.txt" reaches the editor
                // as a single argument whether or not it was already quoted.
                retval.StartInfo.Arguments = string.Format("\"{0}\"", inFilename.Trim('"'));
                retval.Start();
                return retval;
            }
            return null;
        }


        public static Process ExploreFile(string inFilename)
        {
            string filename = inFilename;
            if (inFilename.IsMeaningful())
            {
                Process retval = new Process();
                retval.StartInfo.FileName = "explorer.exe";
                // Explorer's /select switch opens the containing folder with the file highlighted.
                retval.StartInfo.Arguments = string.Format("/select,\"{0}\"", filename);
                retval.Start();
                return retval;
            }
            return null;
        }

        public static Process RunFile(string inFilename)
        {
            if (!string.IsNullOrEmpty(inFilename))
            {
                Process retval = new Process();
                // The file itself is the process to start, with no arguments.
                retval.StartInfo.FileName = inFilename;
                retval.Start();
                return retval;
            }
            return null;
        }

    }
}
