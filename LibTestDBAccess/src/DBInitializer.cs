using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Test.Base;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Creates a new configuration database with the rows the server needs to start: the root
    /// folders of the tree (their node id is their node type) and one administrator.
    /// </summary>
    public static class DBInitializer
    {
        public static readonly NodeType[] RootFolders =
        {
            NodeType.ProjectFolder, NodeType.BenchFolder, NodeType.DeviceFolder,
            NodeType.PermitFolder, NodeType.UserFolder, NodeType.RoleFolder,
        };

        /// <summary>
        /// Creates the database file when it does not exist yet. Returns true when it was created.
        /// </summary>
        /// <param name="adminName">user name of the administrator</param>
        /// <param name="adminPassword">password of the administrator (kept as its MD5 hash, as users log in)</param>
        public static bool EnsureCreated(ConfigdataEntities context, string adminName, string adminPassword)
        {
            if (!context.Database.EnsureCreated())
            {
                return false;
            }

            DateTime now = DateTime.Now;
            foreach (NodeType type in RootFolders)
            {
                context.TBNode.AddObject(new TBNode()
                {
                    id = (long)type,
                    type = (long)type,
                    parentId = 0,
                    parentType = (long)NodeType.None,
                    name = type.ToString(),
                    createTime = now,
                    updateTime = now,
                    visibility = BitConverter.GetBytes(User.AllUserID),
                });
            }

            long nodeId = DBGuid.MakeId();
            context.TBNode.AddObject(new TBNode()
            {
                id = nodeId,
                type = (long)NodeType.User,
                parentId = (long)NodeType.UserFolder,
                parentType = (long)NodeType.UserFolder,
                name = adminName,
                createTime = now,
                updateTime = now,
                visibility = BitConverter.GetBytes(User.AllUserID),
            });
            using (MD5 md5 = MD5.Create())
            {
                context.TBUser.AddObject(new TBUser()
                {
                    id = DBGuid.MakeId(),
                    nodeId = nodeId,
                    FullName = adminName,
                    Password = md5.ComputeHash(Encoding.Default.GetBytes(adminPassword)),
                    Email = "",
                    IsSuperAdmin = true,
                });
            }
            context.SaveChanges();
            return true;
        }
    }
}
