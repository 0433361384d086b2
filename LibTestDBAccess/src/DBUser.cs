/*
 * Stores users, roles and permits in the configuration database and checks logins against the
 * stored users. A user or role is two rows: a TBNode made by DBNode.Add, which holds the name, and
 * a TBUser or TBRole row that points at that node by nodeId. Links sit in TBUserRole and
 * TBRolePermit, and every update rewrites them in full. Each public data call holds the shared
 * DBLocker.rwLock, a reader lock for queries and a writer lock for changes, and stages its changes
 * before one SaveChanges. A failed save is logged and the call returns false. Reading a user goes
 * through MakeUser, then DBRole.GetItems, then DBPermit.GetItems, so a user comes back with its
 * roles and their permits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Log;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Data access for users (TBUser with its TBNode, and the TBUserRole links). A User's ID is the
    /// id of its TBUser row and its RefID that of its node. Every call saves at once.
    /// </summary>
    public class DBUser
    {
        /// <summary>
        /// The name is matched on the joined TBNode row. Joining from TBUser already limits the
        /// search to users. Pass exceptId when renaming: for user 42, passing 42 keeps its own row
        /// from counting as a clash. The default -1 skips only a row whose id is -1.
        /// </summary>
        public static bool Exists(ConfigdataEntities context, string name, long exceptId = -1)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                return (from u in context.TBUser
                        join n in context.TBNode on u.nodeId equals n.id
                        where n.name == name && u.id != exceptId
                        select u.id).Any();
            }
        }

        /// <summary>
        /// The node is created first, because the TBUser row needs RefID. If DBNode.Add gives 0 or
        /// less, nothing else is staged, and the call returns false with addedID still -1.
        /// </summary>
        public static bool Add(ConfigdataEntities context, User user, out long addedID)
        {
            bool ret = false;
            addedID = -1;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // Any Type or parent the caller set is overwritten. User nodes always hang under
                // the user folder, and the NodeType value is used as both the parent id and the
                // parent type.
                user.Type = (long)NodeType.User;
                user.ParentID = (long)NodeType.UserFolder;
                user.ParentType = (long)NodeType.UserFolder;
                user.RefID = DBNode.Add(context, user);
                if (user.RefID > 0)
                {
                    TBUser item = new TBUser();
                    // The new id must be set before Convert and SetRoles, so that the row and
                    // every TBUserRole link carry the same user id.
                    user.ID = DBGuid.MakeId();
                    DataConvertor.Convert(user, item);
                    context.TBUser.AddObject(item);
                    SetRoles(context, user);
                    try
                    {
                        // The save writes the user row plus one link per role, so any positive
                        // count is taken as success.
                        ret = context.SaveChanges() >= 1;
                        // This runs only when SaveChanges returns, so an exception leaves addedID
                        // at -1.
                        addedID = user.ID;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Takes the user's name, full name, e-mail and roles; the password stays (ChangePassword)
        /// </summary>
        public static bool Update(ConfigdataEntities context, User user)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // SingleOrDefault gives null when no row has the id, and then false is returned
                // with nothing saved. It throws if two rows share the id, and that happens outside
                // the try.
                TBUser item = context.TBUser.Where(u => u.id == user.ID).SingleOrDefault();
                if (item != null)
                {
                    // A missing node does not stop the update: the TBUser fields and the roles are
                    // still saved.
                    TBNode node = context.TBNode.Where(n => n.id == item.nodeId).SingleOrDefault();
                    if (node != null)
                    {
                        node.name = user.Name;
                        node.updateTime = DateTime.Now;
                    }
                    item.FullName = user.FullName;
                    item.Email = user.Email;
                    item.IsSuperAdmin = user.IsAdmin;
                    // SetRoles replaces every link. A role left out of user.Roles loses its link,
                    // and null Roles removes them all.
                    SetRoles(context, user);
                    try
                    {
                        // The row count is not checked, so Update returns true even if nothing
                        // changed. Add, ChangePassword and Delete need at least one written row.
                        context.SaveChanges();
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The bytes are stored as given. Authenticate later compares them byte for byte, so
        /// callers must pass the same hash form the client sends. Returns false when no user has
        /// the id or no row is reported written.
        /// </summary>
        public static bool ChangePassword(ConfigdataEntities context, long id, byte[] password)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBUser item = context.TBUser.Where(u => u.id == id).SingleOrDefault();
                if (item != null)
                {
                    item.Password = password;
                    try
                    {
                        ret = context.SaveChanges() >= 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBUser item = context.TBUser.Where(u => u.id == id).SingleOrDefault();
                if (item != null)
                {
                    DBNode.Delete(context, item.nodeId);
                    // ToList runs the query before any object is deleted, so DeleteObject does not
                    // change the set while it is being enumerated.
                    context.TBUserRole.Where(l => l.userId == id).ToList().ForEach(context.DeleteObject);
                    context.DeleteObject(item);
                    try
                    {
                        ret = context.SaveChanges() >= 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The user of the given name with its roles and their permits; null when there is none
        /// </summary>
        public static User GetItem(ConfigdataEntities context, string name)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // Only nodes of type User count. If several users share the name, the first row
                // found is returned.
                TBUser item = (from u in context.TBUser
                               join n in context.TBNode on u.nodeId equals n.id
                               where n.name == name && n.type == (long)NodeType.User
                               select u).FirstOrDefault();
                return item == null ? null : MakeUser(context, item);
            }
        }

        public static List<User> GetItems(ConfigdataEntities context)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // ToList loads the rows first because MakeUser cannot be turned into SQL. Each
                // user then runs its own link query and a full DBRole.GetItems.
                return context.TBUser.ToList().Select(u => MakeUser(context, u)).ToList();
            }
        }

        /// <summary>
        /// Node fields are read first and the TBUser columns are converted on top of them, so where
        /// both set a property the TBUser value stays. Roles come from DBRole.GetItems with its
        /// default lcid, filtered by the link ids. Example: links to roles 5 and 9, with stored
        /// roles 5, 7 and 9, give Roles [5, 9] in stored order.
        /// </summary>
        private static User MakeUser(ConfigdataEntities context, TBUser item)
        {
            User user = new User();
            DBNode.GetItem(context, item.nodeId, user);
            DataConvertor.Convert(item, user);
            List<long> roleIds = context.TBUserRole.Where(l => l.userId == item.id).Select(l => l.roleId).ToList();
            user.Roles = DBRole.GetItems(context).Where(r => roleIds.Contains(r.ID)).ToList();
            return user;
        }

        /// <summary>
        /// Only stages changes; the caller's SaveChanges writes them. A role listed twice gets two
        /// links, and role ids are stored without a lookup.
        /// </summary>
        private static void SetRoles(ConfigdataEntities context, User user)
        {
            context.TBUserRole.Where(l => l.userId == user.ID).ToList().ForEach(context.DeleteObject);
            foreach (Role role in user.Roles ?? new List<Role>())
            {
                context.TBUserRole.AddObject(new TBUserRole() { id = DBGuid.MakeId(), userId = user.ID, roleId = role.ID });
            }
        }
    }

    /// <summary>
    /// Data access for roles (TBRole with its TBNode, and the TBRolePermit links). A Role's ID is the
    /// id of its TBRole row and its RefID that of its node. Every call saves at once.
    /// </summary>
    public class DBRole
    {
        public static bool Exists(ConfigdataEntities context, string name, long exceptId = -1)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                return (from r in context.TBRole
                        join n in context.TBNode on r.nodeId equals n.id
                        where n.name == name && r.id != exceptId
                        select r.id).Any();
            }
        }

        /// <summary>
        /// Works like DBUser.Add, but the node goes under the role folder and the links are permits
        /// instead of roles.
        /// </summary>
        public static bool Add(ConfigdataEntities context, Role role, out long addedID)
        {
            bool ret = false;
            addedID = -1;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                role.Type = (long)NodeType.Role;
                role.ParentID = (long)NodeType.RoleFolder;
                role.ParentType = (long)NodeType.RoleFolder;
                role.RefID = DBNode.Add(context, role);
                if (role.RefID > 0)
                {
                    TBRole item = new TBRole();
                    // The id is set before SetPermits because each TBRolePermit link takes
                    // role.ID.
                    role.ID = DBGuid.MakeId();
                    DataConvertor.Convert(role, item);
                    context.TBRole.AddObject(item);
                    SetPermits(context, role);
                    try
                    {
                        ret = context.SaveChanges() >= 1;
                        addedID = role.ID;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Only the node name and the permit links change. As in DBUser.Update, the save count is
        /// not checked.
        /// </summary>
        public static bool Update(ConfigdataEntities context, Role role)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBRole item = context.TBRole.Where(r => r.id == role.ID).SingleOrDefault();
                if (item != null)
                {
                    TBNode node = context.TBNode.Where(n => n.id == item.nodeId).SingleOrDefault();
                    if (node != null)
                    {
                        node.name = role.Name;
                        node.updateTime = DateTime.Now;
                    }
                    SetPermits(context, role);
                    try
                    {
                        context.SaveChanges();
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        public static bool Delete(ConfigdataEntities context, long id)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                TBRole item = context.TBRole.Where(r => r.id == id).SingleOrDefault();
                if (item != null)
                {
                    // The permit links and the user links to this role go in the same save, so no
                    // user keeps a link to a deleted role.
                    DBNode.Delete(context, item.nodeId);
                    context.TBRolePermit.Where(l => l.roleId == id).ToList().ForEach(context.DeleteObject);
                    context.TBUserRole.Where(l => l.roleId == id).ToList().ForEach(context.DeleteObject);
                    context.DeleteObject(item);
                    try
                    {
                        ret = context.SaveChanges() >= 1;
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Every role with its permits; display names in the language of lcid
        /// </summary>
        public static List<Role> GetItems(ConfigdataEntities context, long lcid = 0x804)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // Permits are loaded once and shared by all roles. lcid is passed to
                // DBNode.GetItem to pick the language of the display name.
                List<Permit> permits = DBPermit.GetItems(context);
                List<Role> roles = new List<Role>();
                foreach (TBRole item in context.TBRole.ToList())
                {
                    Role role = new Role();
                    DBNode.GetItem(context, item.nodeId, role, lcid);
                    DataConvertor.Convert(item, role);
                    List<long> permitIds = context.TBRolePermit.Where(l => l.roleId == item.id).Select(l => l.permitId).ToList();
                    // A link whose permit id is not among the stored permits is dropped without
                    // notice.
                    role.Permissions = permits.Where(p => permitIds.Contains(p.id)).ToList();
                    roles.Add(role);
                }
                return roles;
            }
        }

        /// <summary>
        /// Links the role to its permits, found by id or else by inner name
        /// </summary>
        private static void SetPermits(ConfigdataEntities context, Role role)
        {
            // Each permit is matched by id, and if that fails, by innerName. Example: a permit
            // with id 0 and innerName "X" is linked to the stored permit whose
            // PermissionConstantName is "X", unless some stored permit has id 0. Permits that
            // match neither way are skipped.
            context.TBRolePermit.Where(l => l.roleId == role.ID).ToList().ForEach(context.DeleteObject);
            List<Permit> permits = DBPermit.GetItems(context);
            foreach (Permit permit in role.Permissions ?? new List<Permit>())
            {
                Permit stored = permits.FirstOrDefault(p => p.id == permit.id) ?? permits.FirstOrDefault(p => p.innerName == permit.innerName);
                if (stored != null)
                {
                    context.TBRolePermit.AddObject(new TBRolePermit() { id = DBGuid.MakeId(), roleId = role.ID, permitId = stored.id });
                }
            }
        }
    }

    /// <summary>
    /// Data access for the permits (TBPermit): the permissions a role can be given
    /// </summary>
    public class DBPermit
    {
        /// <summary>
        /// Adds the permit unless one of its inner name exists; addedID is the id it has
        /// </summary>
        public static bool Add(ConfigdataEntities context, Permit permit, out long addedID)
        {
            bool ret = false;
            using (new WriterLockWrapper(DBLocker.rwLock))
            {
                // An existing permit with the same inner name is reused: its id is returned with
                // true, and its title is left unchanged.
                TBPermit item = context.TBPermit.Where(p => p.PermissionConstantName == permit.innerName).FirstOrDefault();
                if (item != null)
                {
                    addedID = item.id;
                    // Returning inside the using block still disposes the wrapper, so the writer
                    // lock is released.
                    return true;
                }
                item = new TBPermit();
                permit.id = DBGuid.MakeId();
                DataConvertor.Convert(permit, item);
                context.TBPermit.AddObject(item);
                // addedID is reset so that a failed save reports -1. On success it becomes the new
                // id.
                addedID = -1;
                try
                {
                    // Only one row is staged, so success means exactly one row written.
                    ret = context.SaveChanges() == 1;
                    addedID = permit.id;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            return ret;
        }

        public static List<Permit> GetItems(ConfigdataEntities context)
        {
            using (new ReaderLockWrapper(DBLocker.rwLock))
            {
                // The rows are loaded first, and then each is converted into a new Permit in
                // memory.
                return context.TBPermit.ToList().Select(p =>
                {
                    Permit permit = new Permit();
                    DataConvertor.Convert(p, permit);
                    return permit;
                }).ToList();
            }
        }
    }

    /// <summary>
    /// Checks a user's name and password against the users of the database
    /// </summary>
    public class PermissionManager
    {
        /// <summary>
        /// True when a user of that name has that password (the hash the client sends); user is
        /// then that user with its roles and permits.
        /// </summary>
        public static bool Authenticate(ConfigdataEntities context, string userName, byte[] password, ref User user)
        {
            // DBUser.GetItem takes the reader lock itself, so Authenticate needs none.
            User found = DBUser.GetItem(context, userName);
            // A missing user, a null password on either side, or any byte difference fails the
            // check, and the ref user is left as the caller passed it.
            if (found == null || password == null || found.Password == null || !found.Password.SequenceEqual(password))
            {
                return false;
            }
            // The ref user is replaced only on success.
            user = found;
            return true;
        }
    }
}
