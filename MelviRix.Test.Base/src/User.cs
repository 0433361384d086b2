/*
 * A user node with its roles, answering permission checks. IsPermitted returns true at once for an
 * administrator. Otherwise it scans each role for a permission with a matching inner name and a
 * positive id. CheckWebSuperUser matches a fixed built-in name, compares the caller's bytes with
 * the MD5 of a fixed built-in password, and on success returns a synthetic administrator whose IDs
 * are all -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace MelviRix.Test.Base
{
    /// <summary>
    /// 用户参数
    /// </summary>
    public class User : Node
    {
        const string WebSuperUserName = "WEB_SUPER_USER_NAME";
        const string WebSuperUserPassword = "WEB_SUPER_USER_PASSWORD";

        #region fields
        /// <summary>
        /// 用户全称(未使用)
        /// </summary>
        public String FullName { get; set; }
        
        /// <summary>
        /// 密码(base64 - MD5 bin)
        /// </summary>
        public Byte[] Password { get; set; }

        /// <summary>
        /// 邮件地址(非必须)
        /// </summary>
        public String Email { get; set; }


        /// <summary>
        /// 全体用户ID(obj.id)
        /// </summary>
        public static Int64 AllUserID
        {
            get
            {
                // Always returns the same fixed ID; nothing is computed.
                return 4901618552072350241;
            }
        }

        /// <summary>
        /// 是否为管理员用户
        /// </summary>
        public Boolean IsAdmin { get; set; }

        /// <summary>
        /// 扩展数据(编码标识、备注说明等等信息存储)
        /// </summary>
        public String ExtData { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public User()
            : base()
        {
            FullName = "full name";
            Password = new Byte[0];
            Email = "email@email.com";
            ExtData = "";

            IsAdmin = false;
            // An empty role list, so a new user has no permissions unless IsAdmin is set.
            Roles = new List<Role>();
        }

        /// <summary>
        /// 权限清单(来自自身角色清单的合并结果)
        /// </summary>
        public List<Role> Roles { get; set; }
        #endregion

        #region functions
        public Boolean IsPermitted(String permission)
        {
            Boolean v = this.IsAdmin; // 优先检查Administrator
            if (!v && this.Roles != null)
            {
                foreach (Role r in this.Roles)
                {
                    // 查询的是小清单, 效率将就
                    var p = r.Permissions.Where(p0 => p0.innerName == permission).FirstOrDefault();
                    // Only the first matching permission in each role is checked. If its id is 0
                    // or below, the scan moves on to the next role.
                    if (p != null && p.id > 0)
                    {
                        v = true;
                        break;
                    }
                }
            }
            return v;
        }

        /// <summary>
        /// Relies on the enum member's name matching the stored inner name, e.g.
        /// PermissionType.Backup is looked up as "Backup".
        /// </summary>
        public Boolean IsPermitted(PermissionType permission)
        {
            return IsPermitted(permission.ToString());
        }

        /// <summary>
        /// 验证是否为超级用户
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static Boolean CheckWebSuperUser(String userName, Byte[] password, out User u)
        {
            u = null;

            // Any other name returns false at once, without hashing.
            Boolean v = (userName == WebSuperUserName);
            if (v)
            {
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                // The expected value is the 16-byte MD5 of the constant's bytes in the platform
                // default encoding, so callers must pass that raw digest, not text.
                Byte[] bs = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(WebSuperUserPassword));
                // A null password throws ArgumentNullException instead of returning false.
                v = FixedTimeEquals(password, bs);
                if (v)
                {
                    // 如果确实验证成功，返回的是假的用户数据
                    u = new User()
                    {
                        // base
                        ID = -1,
                        ParentID = -1,
                        OwnerID = -1,
                        RefID = -1,
                        Type = (Int64)NodeType.User,
                        ParentType = (Int64)NodeType.UserFolder,
                        OrderNo = 0,

                        Name = WebSuperUserName,
                        DisplayName = WebSuperUserName,

                        // data
                        FullName = WebSuperUserName,
                        Email = "",
                        IsAdmin = true,

                        // new
                        AccessableUserIDs = new List<Int64>(),
                        CreateTime = DateTime.Now,
                        UpdateTime = DateTime.Now,
                        Roles = new List<Role>(),
                        ExtData = "",
                        Password = new Byte[0]
                    };
                }
            }
            return v;
        }

        public static Boolean IsNormalUser(String userName)
        {
            // True for every name except the built-in one, null and empty included.
            return userName != WebSuperUserName;
        }

        /// <summary>
        /// Goes through every byte even after a difference, so the work depends only on the length
        /// and not on where the bytes differ.
        /// </summary>
        private static Boolean FixedTimeEquals(Byte[] a, Byte[] b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("password");
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // Example: {1,2} against {1,3} gives 0, then 2 XOR 3 = 1, so diff is 1 and the
                // result is false.
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }
        #endregion
    }
}
