namespace MelviRix.Test.DBAccess
{
    // The links the user and role settings carry (User.Roles, Role.Permissions): one row a link.

    public class TBUserRole
    {
        public long id { get; set; }
        public long userId { get; set; }
        public long roleId { get; set; }
    }

    public class TBRolePermit
    {
        public long id { get; set; }
        public long roleId { get; set; }
        public long permitId { get; set; }
    }
}
