/*
 * Takes a ReaderWriterLockSlim in read, write or upgradeable-read mode when constructed and exits
 * the same mode in Dispose, so a using block pairs entry and exit even when its body throws.
 * Dispose must run once, on the thread that created the scope, because exiting a mode the thread
 * does not hold throws.
 */
using System;
using System.Threading;

namespace DisplayManagerCore
{
    public class ReaderWriterLockScope : IDisposable
    {
        private readonly ReaderWriterLockSlim _lock;
        private readonly LockType _lockType;

        public ReaderWriterLockScope(ReaderWriterLockSlim lockSlim, LockType lockType)
        {
            _lock = lockSlim ?? throw new ArgumentNullException(nameof(lockSlim));
            _lockType = lockType;

            switch (_lockType)
            {
                case LockType.Read:
                    _lock.EnterReadLock();
                    break;
                case LockType.Write:
                    _lock.EnterWriteLock();
                    break;
                case LockType.UpgradeableRead:
                    _lock.EnterUpgradeableReadLock();
                    break;
                default:
                    // An undefined mode throws before any lock is taken, so no exit is owed.
                    throw new ArgumentOutOfRangeException(nameof(lockType), lockType, null);
            }
        }

        public enum LockType
        {
            Read,
            Write,
            UpgradeableRead
        }

        public void Dispose()
        {
            // Only a defined mode can reach this point, since the constructor rejects the rest.
            switch (_lockType)
            {
                case LockType.Read:
                    _lock.ExitReadLock();
                    break;
                case LockType.Write:
                    _lock.ExitWriteLock();
                    break;
                case LockType.UpgradeableRead:
                    _lock.ExitUpgradeableReadLock();
                    break;
            }
        }
    }
}
