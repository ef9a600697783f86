// Stands in for the native object-frame database library (not the original; written from the
// library's callers). The connection to a running simulation: a stream of capture records
// (magic word OFLS, then the records of Capture.cs) read on a thread of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ObjectFrameDBNet
{
    public interface DisconnectionListener
    {
        void OnLoaderDisconnected();
    }

    /// <summary>
    /// Appends the records of a stream to a live database on its own thread, under the same lock
    /// Lock/Unlock take. The stream ending (or failing to parse) is a disconnection.
    /// </summary>
    public class AsyncLoader : IDisposable
    {
        readonly object m_Lock = new object();
        readonly string m_RemoteConnectionName;
        readonly Stream m_Stream;
        ObjectFrameDB m_DB = new ObjectFrameDB(new CaptureData());
        LoadState m_State = LoadState.Running;
        DisconnectionListener m_Listener;
        bool m_Disconnected;
        bool m_Stopped;

        public AsyncLoader(string inRemoteConnectionName, Stream inStream)
        {
            m_RemoteConnectionName = inRemoteConnectionName;
            m_Stream = inStream;
            Thread thread = new Thread(Load);
            thread.IsBackground = true;
            thread.Name = "AsyncLoader " + inRemoteConnectionName;
            thread.Start();
        }

        void Load()
        {
            try
            {
                using (StreamReader reader = new StreamReader(m_Stream, Encoding.UTF8))
                {
                    string line = reader.ReadLine();
                    m_DB.Capture.ReadMagic(line, "OFLS");
                    int lineNumber = 1;
                    while ((line = reader.ReadLine()) != null)
                    {
                        ++lineNumber;
                        lock (m_Lock)
                        {
                            while (m_State == LoadState.Paused && !m_Stopped)
                                Monitor.Wait(m_Lock);
                            if (m_Stopped)
                                return;
                            CaptureEvent ev = m_DB.Capture.ReadRecord(line, lineNumber);
                            if (ev != null)
                                m_DB.Append(ev);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!m_Stopped)
                    Trace.TraceError("AsyncLoader {0}: {1}", m_RemoteConnectionName, e.Message);
            }
            DisconnectionListener listener;
            lock (m_Lock)
            {
                m_Disconnected = true;
                listener = m_Stopped ? null : m_Listener;
            }
            if (listener != null)
                listener.OnLoaderDisconnected();
        }

        public string RemoteConnectionName { get { return m_RemoteConnectionName; } }

        /// <summary>The live database; null once loading has stopped.</summary>
        public IObjectFrameDBNet DB { get { lock (m_Lock) return m_DB; } }

        /// <summary>Paused holds the records back; Running and Playing load.</summary>
        public LoadState State
        {
            get { lock (m_Lock) return m_State; }
            set
            {
                lock (m_Lock)
                {
                    m_State = value;
                    Monitor.PulseAll(m_Lock);
                }
            }
        }

        /// <summary>Set after the stream has already ended, the listener is told at once.</summary>
        public DisconnectionListener Listener
        {
            get { lock (m_Lock) return m_Listener; }
            set
            {
                bool notify;
                lock (m_Lock)
                {
                    m_Listener = value;
                    notify = value != null && m_Disconnected && !m_Stopped;
                }
                if (notify)
                    value.OnLoaderDisconnected();
            }
        }

        public void Lock() { Monitor.Enter(m_Lock); }
        public void Unlock() { Monitor.Exit(m_Lock); }

        /// <summary>
        /// Hands over what was recorded since the last split and goes on into a new database that
        /// starts from the current state.
        /// </summary>
        public IObjectFrameDBNet SplitDB()
        {
            lock (m_Lock)
            {
                ObjectFrameDB retval = m_DB;
                if (retval != null)
                {
                    retval.SeekToEvent(retval.EventCount);
                    m_DB = retval.CreateFromCurrentState();
                }
                return retval;
            }
        }

        /// <summary>Stops loading and hands over the final database, or null when already stopped.</summary>
        public IObjectFrameDBNet StopLoading()
        {
            ObjectFrameDB retval;
            lock (m_Lock)
            {
                if (m_Stopped)
                    return null;
                m_Stopped = true;
                retval = m_DB;
                m_DB = null;
                Monitor.PulseAll(m_Lock);
            }
            // Off the caller's thread: disposing a pipe blocks while the loader's read is pending.
            ThreadPool.QueueUserWorkItem(state => m_Stream.Dispose());
            return retval;
        }

        /// <summary>Stops loading; a database not handed over yet is disposed.</summary>
        public void Dispose()
        {
            IObjectFrameDBNet db = StopLoading();
            if (db != null)
                db.Dispose();
        }
    }
}
