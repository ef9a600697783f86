/*
 * Holds a mutex for the lifetime of a using block: it waits in the constructor and releases in
 * Dispose, and a null mutex does nothing.
 */
using System;
using System.Threading;

namespace PVD2Model.Util
{
    public class MutexDisposableGuard : IDisposable
    {
        public MutexDisposableGuard(Mutex inMutex)
        {
            m_Mutex = inMutex;
            if (m_Mutex != null) m_Mutex.WaitOne();
        }
        public void Dispose()
        {
            if (m_Mutex != null) m_Mutex.ReleaseMutex();
        }
        Mutex m_Mutex;
    }
}
