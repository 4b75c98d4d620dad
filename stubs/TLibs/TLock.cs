// Stand-in for TLock of the maker's TLibs library (not to be had): the lock actions that clients send,
// and a table of reader/writer locks by name. UpgradeableReadLock runs its function under the named
// lock's upgradeable read lock; inside it, Write, WriteLock or UpgradeToWriteLock take the write lock
// until disposed.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TLibs
{
    public class TLock
    {
        public const char _New_ = 'N';
        public const char _Read_ = 'R';
        public const char _Update_ = 'U';

        private readonly ConcurrentDictionary<string, ReaderWriterLockSlim> locks =
            new ConcurrentDictionary<string, ReaderWriterLockSlim>();

        public T UpgradeableReadLock<T>(string name, Func<Scope, T> func)
        {
            var rw = locks.GetOrAdd(name, _ => new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion));
            rw.EnterUpgradeableReadLock();
            try
            {
                return func(new Scope(rw));
            }
            finally
            {
                rw.ExitUpgradeableReadLock();
            }
        }

        public class Scope
        {
            private readonly ReaderWriterLockSlim rw;

            internal Scope(ReaderWriterLockSlim rw)
            {
                this.rw = rw;
            }

            public IDisposable Write()
            {
                rw.EnterWriteLock();
                return new Release(rw);
            }

            public IDisposable WriteLock() => Write();

            public IDisposable UpgradeToWriteLock() => Write();
        }

        private class Release : IDisposable
        {
            private ReaderWriterLockSlim rw;

            public Release(ReaderWriterLockSlim rw)
            {
                this.rw = rw;
            }

            public void Dispose()
            {
                rw?.ExitWriteLock();
                rw = null;
            }
        }
    }
}
