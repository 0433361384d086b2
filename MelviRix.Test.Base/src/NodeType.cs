namespace MelviRix.Test.Base
{
    public enum NodeType : long
    {
        None = 0,
        Root = 1, // 不使用
        /// <summary>
        /// ProjectFolder through Project take 2 to 4.
        /// </summary>
        ProjectFolder,
        ProjectSubFolder,
        Project,
        /// <summary>
        /// Explicit values break the sequence: TestSubFolder is 19, TempupProject 18, and
        /// BenchFolder restarts at 6, so Bench is 7 up to Test at 17.
        /// </summary>
        TestSubFolder = 19,
        TempupProject = 18, // 不使用
        BenchFolder = 6,
        Bench,
        DeviceFolder,
        Device,
        PermitFolder,

        /// <summary>
        /// User folder
        /// </summary>
        UserFolder,

        /// <summary>
        /// User
        /// </summary>
        User,

        /// <summary>
        /// Role folder
        /// </summary>
        RoleFolder,

        /// <summary>
        /// Role
        /// </summary>
        Role,

        /// <summary>
        /// Search folder
        /// </summary>
        SearchFolder,

        /// <summary>
        /// Offline data
        /// </summary>
        OfflineData,

        /// <summary>
        /// Test
        /// </summary>
        Test,
        Custom = 1000 // 用户自定义
    }

    // 前端处理类型
    public enum NodeActionType
    {
        Copy,
        Edit,
        Delete,
        View,
        CreateSubNode,
        PasteSiblingNode,
        PasteSubNode,
        Export,
        Import
    }
}
