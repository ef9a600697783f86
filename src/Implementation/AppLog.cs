/*
 * Turns text from streams, text writers and direct calls into timestamped log messages.
 * AppLogStream and AppLogTextWriter pass whatever is written to them to an IAppLog at a fixed
 * level. AppLogImpl numbers each message and keeps it in an AppLogBuffer ring that holds the
 * newest 10000. It can also append a formatted line to a file, and it fires LogMessagesAdded once
 * per Log or LogMultiple call. ThreadsafeLogImpl collects messages under a mutex and hands them to
 * another log in one batch through Forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PVD2Model.Util;

namespace PVD2Model.Implementation
{

    /// <summary>
    /// Write-only stream adapter. Reading, seeking, Length and Position all throw
    /// NotSupportedException, so it only works with callers that just write.
    /// </summary>
    public class AppLogStream : System.IO.Stream
    {
        /// <summary>
        /// Level string attached to every message this stream produces.
        /// </summary>
        string m_Level;
        IAppLog m_App;
        public AppLogStream (string inLevel, IAppLog inApp)
        {
            m_Level = inLevel;
            m_App = inApp;
        }
        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each Write call becomes one separate log message, decoded with Encoding.Default. A
        /// caller that writes a line in several chunks produces several messages.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            m_App.Log(Encoding.Default.GetString(buffer, offset, count),m_Level);
        }
    }
    /// <summary>
    /// TextWriter adapter that logs every Write(string) and WriteLine(string) call as one message
    /// at the level given to the constructor.
    /// </summary>
    public class AppLogTextWriter : System.IO.TextWriter
    {
        string m_Level;
        IAppLog m_App;
        public AppLogTextWriter(string inLevel, IAppLog inApp)
        {
            m_Level = inLevel;
            m_App = inApp;
        }
        public override Encoding Encoding
        {
            get { return Encoding.Default; }
        }
        public override void Write(string value)
        {
            m_App.Log(value, m_Level);
        }
        /// <summary>
        /// Adds a "\n" to the text instead of the writer's NewLine, and still logs it as a single
        /// message.
        /// </summary>
        public override void WriteLine(string value)
        {
            m_App.Log(string.Format("{0}\n", value), m_Level);
        }
    }


    /// <summary>
    /// Fixed-capacity ring of messages. It appends until m_MaxLogMessages are stored, then
    /// overwrites the oldest entry. m_MessageOffset stays -1 until the list is full; after that it
    /// points at the newest entry.
    /// </summary>
    public class AppLogBuffer : IEnumerable<AppLogMessage>
    {
        /// <summary>
        /// Worked example with a capacity of 3: adding A, B, C gives [A,B,C] with offset -1. Adding
        /// D moves the offset to 0 and gives [D,B,C]; adding E moves it to 1 and gives [D,E,C].
        /// </summary>
        public void AddMessage(AppLogMessage inMessage)
        {
            if (m_Messages.Count < m_MaxLogMessages)
            {
                m_Messages.Add(inMessage);
                return;
            }
            ++m_MessageOffset;
            m_MessageOffset = m_MessageOffset % m_MaxLogMessages;
            m_Messages[m_MessageOffset] = inMessage;
        }
        public AppLogMessage LastMessage { get {
            if (m_Messages.Count == 0) return null;
            // An offset of -1 means the buffer has not wrapped yet, so the newest message is the
            // last one in the list.
            if (m_MessageOffset < 0) return m_Messages[m_Messages.Count - 1];
            return m_Messages[m_MessageOffset];
        } }
        /// <summary>
        /// Yields the messages oldest first, starting one slot past the offset. Unwrapped (offset
        /// -1): indices 0,1,2… Wrapped [D,B,C] with offset 0: indices 1,2,0, giving B, C, D.
        /// </summary>
        public IEnumerator<AppLogMessage> GetEnumerator()
        {
            var theList = m_Messages;
            var offset = m_MessageOffset;
            for (int i = 0; i < theList.Count; ++i) {
                yield return theList[(offset + i + 1) % m_Messages.Count];
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        List<AppLogMessage> m_Messages = new List<AppLogMessage>();
        int m_MessageOffset = -1;
        /// <summary>
        /// Capacity of the ring; messages older than this many are dropped.
        /// </summary>
        int m_MaxLogMessages = 10000;
    }

    /// <summary>
    /// Main log. Every message gets an increasing id and goes into the in-memory buffer, and
    /// optionally into a file; listeners are told through mEvents after each batch.
    /// </summary>
    public class AppLogImpl : IAppLog, IAppLogBuffer, IDisposable
    {
        /// <summary>
        /// The events must be assigned before the file is opened, because the constructor's own Log
        /// calls fire mEvents.LogMessagesAdded.
        /// </summary>
        public AppLogImpl(string inLogFilename, IEventMap inEventMap, IEventLauncher inEventLauncher, ILogBufferEvents inEvents)
        {
            m_EventMap = inEventMap;
            m_Launcher = inEventLauncher;
            mEvents = inEvents;
            if (inLogFilename.IsMeaningful())
            {
                try
                {
                    // FileMode.Create truncates an existing file, so each run starts a fresh log
                    // file.
                    m_LogStream = new System.IO.FileStream(inLogFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    m_LogWriter = new System.IO.StreamWriter(m_LogStream);
                    Log(string.Format("Logfile Opened: {0}", inLogFilename.ToLoggerFile()), AppLogMessageLevel.Info, System.DateTime.Now);
                }
                catch (System.Exception)
                {
                    // With m_LogStream null, DoLog skips the file, so later messages go only to
                    // the buffer; the failure itself is recorded in the buffer at Info level.
                    m_LogStream = null;
                    Log(string.Format("Failed to open log file: {0}", inLogFilename.ToLoggerFile()), AppLogMessageLevel.Info, System.DateTime.Now);
                }
            }
        }
        public AppLogImpl(string inLogFilename, EventMap inMap) : this(inLogFilename, inMap, inMap, new LogBufferEvents(inMap)) {}
        /// <summary>
        /// The chained constructor gets a null map; the map, launcher and events are then taken
        /// from a new EventMap that logs through this instance. With no file name nothing is
        /// logged before they are set.
        /// </summary>
        public AppLogImpl() : this("",null) { EventMap theMap = new EventMap(this); m_EventMap = theMap; m_Launcher = theMap; mEvents = new LogBufferEvents(theMap); }
        public IEnumerable<AppLogMessage> Messages { get { return mBuffer; } }
        public ILogBufferEvents Events { get { return mEvents; } }
        /// <summary>
        /// Stores one message without notifying anyone, so that Log and LogMultiple can fire a
        /// single event per call. Ids start at 1 because the counter is incremented before use.
        /// </summary>
        private void DoLog(string inMessage, string inLevel, DateTime inTime)
        {
            m_LogMessageId++;
            AppLogMessage message = new AppLogMessage(inMessage, inTime, inLevel, m_LogMessageId);
            mBuffer.AddMessage(message);
            // mBuilder is a single reused instance, cleared before each line is built.
            mBuilder.Length = 0;
            if (m_LogWriter != null && m_LogStream != null)
            {
                // Each file line has the form "date - level - message". Lines go through a
                // StreamWriter and may stay buffered until Dispose flushes them.
                mBuilder.Append( message.Date.ToString() );
                mBuilder.Append( " - ");
                mBuilder.Append( message.Level.ToString() );
                mBuilder.Append( " - ");
                mBuilder.Append( message.Message );
                string log2filestr = mBuilder.ToString();
                m_LogWriter.WriteLine(log2filestr);
            }
        }
        public void Log(string inMessage, string inLevel, System.DateTime inTime)
        {
            DoLog(inMessage, inLevel, inTime);
            mEvents.LogMessagesAdded.Fire(m_Launcher);
        }
        /// <summary>
        /// The incoming messages get new ids from this log; their original ids are ignored. Only
        /// one LogMessagesAdded event is fired for the whole batch, even if the batch is empty.
        /// </summary>
        public void LogMultiple(IEnumerable<AppLogMessage> inMsgs)
        {
            foreach (AppLogMessage theItem in inMsgs) {
                DoLog(theItem.Message, theItem.Level, theItem.Date);
            }
            mEvents.LogMessagesAdded.Fire(m_Launcher);
        }
        /// <summary>
        /// Flushes and closes the file once. The nulls make a second Dispose a no-op and make later
        /// messages skip the file.
        /// </summary>
        public void Dispose()
        {
            if (m_LogWriter != null && m_LogStream != null)
            {
                m_LogWriter.Flush();
                m_LogStream.Flush();
                m_LogWriter.Dispose();
                m_LogStream.Dispose();
                m_LogWriter = null;
                m_LogStream = null;
            }
        }

        AppLogBuffer mBuffer = new AppLogBuffer();
        System.IO.FileStream m_LogStream;
        System.IO.TextWriter m_LogWriter;
        long m_LogMessageId;
        System.Text.StringBuilder mBuilder = new StringBuilder();
        IEventMap m_EventMap;
        IEventLauncher m_Launcher;
        ILogBufferEvents mEvents;
    }

    /// <summary>
    /// Collects messages into a list under a mutex, with id 0, until Forward moves them into
    /// another log.
    /// </summary>
    public class ThreadsafeLogImpl : IAppLog
    {
        System.Threading.Mutex m_Mutex = new System.Threading.Mutex();
        List<AppLogMessage> m_Messages = new List<AppLogMessage>();
        public ThreadsafeLogImpl() {}
        public void Log(string inMessage, string inLevel, System.DateTime inTime)
        {
            using (new MutexDisposableGuard(m_Mutex))
            {
                m_Messages.Add(new AppLogMessage(inMessage, inTime, inLevel, 0));
            }
        }
        public void LogMultiple(IEnumerable<AppLogMessage> inMsg)
        {
            using (new MutexDisposableGuard(m_Mutex)) { m_Messages.AddRange(inMsg); }
        }
        /// <summary>
        /// The mutex stays held while the destination consumes the list, so the list is not changed
        /// while it is being read. Clearing it afterwards hands each message over only once.
        /// </summary>
        public void Forward(IAppLog inDestination)
        {
            using (new MutexDisposableGuard(m_Mutex))
            {
                inDestination.LogMultiple(m_Messages);
                m_Messages.Clear();;
            }
        }
    }
}
