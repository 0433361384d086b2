/*
 * Gives the C# shapes of the configuration tables as plain classes with get/set columns. TBNode
 * holds what a tree node has: type, parent, name, times, owner, order and visibility. TBTest,
 * TBDevice, TBDirectory, TBUser, TBRole and TBBench each point at their node by nodeId. DBUser
 * joins TBUser and TBRole to TBNode this way. TBChannel, TBCondition, TBPermit, TBSystemSetting
 * and TBTerminal have no nodeId.
 */
using System;

namespace MelviRix.Test.DBAccess
{
    // Rows of the configuration database (ConfigdataEntities). Only scalar columns: the code
    // joins the tables on their ids itself. Every id is given by DBGuid, never by the database.

    public class TBNode
    {
        /// <summary>
        /// The key that nodeId columns refer to. For users and roles it is the RefID that
        /// DBNode.Add returns.
        /// </summary>
        public long id { get; set; }
        /// <summary>
        /// Holds a NodeType value. DBUser.GetItem keeps only nodes whose type is NodeType.User.
        /// </summary>
        public long type { get; set; }
        /// <summary>
        /// Negative while the node is archived ("filed")
        /// </summary>
        public long parentId { get; set; }
        /// <summary>
        /// For user and role nodes, DBUser.Add and DBRole.Add set this, like parentId, to the
        /// folder's NodeType value.
        /// </summary>
        public long parentType { get; set; }
        /// <summary>
        /// Users and roles keep their names here. DBUser.Exists and DBRole.Exists look names up on
        /// this column.
        /// </summary>
        public string name { get; set; }
        public DateTime createTime { get; set; }
        /// <summary>
        /// DBUser.Update and DBRole.Update set this to DateTime.Now, the local time.
        /// </summary>
        public DateTime updateTime { get; set; }
        public long ownerId { get; set; }
        public long orderNo { get; set; }
        /// <summary>
        /// long[] of the user ids that see the node
        /// </summary>
        public byte[] visibility { get; set; }
    }

    public class TBTest
    {
        public long id { get; set; }
        public long nodeId { get; set; }
        public long status { get; set; }
        public string category { get; set; }
        public string productName { get; set; }
        public string productType { get; set; }
        public string productCategory { get; set; }
        public string sampleNo { get; set; }
        public string productNo { get; set; }
        public string fileNo { get; set; }
        public string projectNo { get; set; }
        public string tester { get; set; }
        public string confirmor { get; set; }
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }
        public string comment { get; set; }
        public double interval { get; set; }
        public string ext01 { get; set; }
        public string ext02 { get; set; }
        public string ext03 { get; set; }
        public string ext04 { get; set; }
        public string ext05 { get; set; }
        public string InnerName { get; set; }
        public string ClassName { get; set; }
        public string DeviceIDs { get; set; }
        public string productMark { get; set; }
        public string clientCompanyName { get; set; }
        public string makerName { get; set; }
        public string testCategory { get; set; }
        public string sampleSource { get; set; }
        public string sampleNum { get; set; }
        public DateTime sampleDate { get; set; }
        public DateTime productDate { get; set; }
        public DateTime sampleGotDate { get; set; }
        public string sampleStatus { get; set; }
        public string samplePlan { get; set; }
        public string testRule { get; set; }
        public string testLocation { get; set; }
        public string reportNo { get; set; }
        public string ambientTemperture { get; set; }
        public string ambientHumidity { get; set; }
        public byte[] groups { get; set; }
        public byte[] setting { get; set; }
    }

    public class TBDevice
    {
        public long id { get; set; }
        public long nodeId { get; set; }
        public string guid { get; set; }
        public string devType { get; set; }
        public string address { get; set; }
        public byte[] login { get; set; }
        public string serialNo { get; set; }
        public DateTime checkTime { get; set; }
        public DateTime validTime { get; set; }
        public string comment { get; set; }
        public long status { get; set; }
        public byte[] ext { get; set; }
    }

    /// <summary>
    /// Tied to a device only by deviceId, with no node of its own.
    /// </summary>
    public class TBChannel
    {
        public long id { get; set; }
        public long deviceId { get; set; }
        public long type { get; set; }
        public long chNo { get; set; }
        public string unit { get; set; }
        public string tagNo { get; set; }
        public string tagComment { get; set; }
        public long decimalPoint { get; set; }
        public double origMin { get; set; }
        public double origMax { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double rangeMin { get; set; }
        public double rangeMax { get; set; }
        public long alarmType01 { get; set; }
        public long alarmType02 { get; set; }
        public long alarmType03 { get; set; }
        public long alarmType04 { get; set; }
        public double alarmValue01 { get; set; }
        public double alarmValue02 { get; set; }
        public double alarmValue03 { get; set; }
        public double alarmValue04 { get; set; }
    }

    public class TBDirectory
    {
        public long id { get; set; }
        public long nodeId { get; set; }
        public string comment { get; set; }
    }

    public class TBCondition
    {
        public long id { get; set; }
        public long type { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The @ prefix lets the column be named ref, which is a C# keyword.
        /// </summary>
        public string @ref { get; set; }
        public string description { get; set; }
        public byte[] condition { get; set; }
    }

    public class TBUser
    {
        public long id { get; set; }
        /// <summary>
        /// DBUser joins on this column to TBNode.id to read the user's name.
        /// </summary>
        public long nodeId { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// Hash of the password, as the client sends it
        /// </summary>
        public byte[] Password { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// DBUser.Update writes this from User.IsAdmin.
        /// </summary>
        public bool IsSuperAdmin { get; set; }
    }

    public class TBRole
    {
        public long id { get; set; }
        /// <summary>
        /// A role's only data besides its id is this link. The name lives on the node, and the
        /// permits live in TBRolePermit.
        /// </summary>
        public long nodeId { get; set; }
    }

    public class TBPermit
    {
        /// <summary>
        /// The id that TBRolePermit.permitId holds.
        /// </summary>
        public long id { get; set; }
        public string PermissionTitle { get; set; }
        /// <summary>
        /// DBPermit.Add treats this as the permit's unique key, matching it against
        /// Permit.innerName. DBRole.SetPermits falls back to it when the id does not match.
        /// </summary>
        public string PermissionConstantName { get; set; }
    }

    public class TBSystemSetting
    {
        public long id { get; set; }
        public long identifier { get; set; }
        public double baseTemp { get; set; }
        public double interval { get; set; }
        public long timeMode { get; set; }
    }

    public class TBBench
    {
        public long id { get; set; }
        public long nodeId { get; set; }
        public string comment { get; set; }
    }

    /// <summary>
    /// Unlike TBBench it has no nodeId, so its name is held in its own terminalName column.
    /// </summary>
    public class TBTerminal
    {
        public long id { get; set; }
        public long benchId { get; set; }
        public long chId { get; set; }
        public string terminalNo { get; set; }
        public string terminalName { get; set; }
    }
}
