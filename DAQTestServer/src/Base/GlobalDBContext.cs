/*
 * Holds one process-wide configuration database context and puts every use of it behind a single
 * writer lock. Callers reach the shared instance through Context. The query helpers here take and
 * release the lock themselves. Code that works on DBContext directly must bracket that work with
 * AcquireLock and ReleaseLock, as the test classes do with try/finally. Every lock wait uses the
 * current GlobalSetting.LockTimeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using MelviRix.Test.DBAccess;
using MelviRix.Test.Base;
using System.Collections.ObjectModel;

using MelviRix.DataCore.TestConfigDataAccess;

namespace MelviRix.Server.Base
{
    public class GlobalDBContext
    {
        /// <summary>
        /// Only writer locks are ever taken on this lock, so even read-only queries on the shared
        /// context run one at a time.
        /// </summary>
        private ReaderWriterLock rwLock;
        private ConfigdataEntities context;

        private static GlobalDBContext globalDBContext;
        public static GlobalDBContext Context
        {
            get
            {
                if (globalDBContext == null)
                {
                    globalDBContext = new GlobalDBContext();
                }

                return globalDBContext;
            }
        }

        public ConfigdataEntities DBContext 
        { 
            get
            {
                return context;
            }
        }

        public GlobalDBContext()
        {
            this.rwLock = new ReaderWriterLock();
            this.context = new ConfigdataEntities();
        }

        public void AcquireLock()
        {
            // Blocks for up to LockTimeout milliseconds, and ReaderWriterLock throws
            // ApplicationException if the lock is not granted in that time. Call the matching
            // ReleaseLock only after this has returned.
            rwLock.AcquireWriterLock(GlobalSetting.LockTimeout);
        }

        public void ReleaseLock()
        {
            rwLock.ReleaseWriterLock();
        }

        public NotifyTBTestChangedHandler TBTestChanged;
        /// <summary>
        /// Raises TBTestChanged only when a handler is attached, passing the changed test's ID.
        /// </summary>
        public void SetTBTestModified(long testID) 
        {
            if (TBTestChanged != null)
            {
                TBTestChanged(this, new Guid(), testID);
            }
        }

        public bool AuthenticateUser(string userName, byte[] password, out User user)
        {
            bool result = false;

            using (new WriterLockWrapper(this.rwLock, GlobalSetting.LockTimeout))
            {
                //Refresh tbuser table data, as password can be changed in other DBContext.
                this.context.Refresh(RefreshMode.StoreWins, this.context.TBUser);

                user = null;
                result = PermissionManager.Authenticate(this.context, userName, password, ref user);
            }

            return result;
        }

        /// <summary>
        /// Reads the devices under the lock and copies them into a List after releasing it. When
        /// the device query yields no collection, it returns false with a null list.
        /// </summary>
        public bool GetDBDeviceList(out List<DeviceSetting> deviceList)
        {
            ObservableCollection<DeviceSetting> temp = null;

            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                DBDevice.GetItems(this.context, out temp);
            }

            bool result = false;

            if (temp != null)
            {
                deviceList = temp.ToList();
                result = true;
            }
            else
            {
                deviceList = null;
            }

            return result;
        }

        public bool GetTestItem(long id, out TestNode node)
        {
            bool result;

            using (new WriterLockWrapper(rwLock, GlobalSetting.LockTimeout))
            {
                result = DBTest.GetItem(this.context, id, out node);
            }

            return result;
        }
    }
}
