using System;
using System.Collections.Generic;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 获取信息辅助类
    /// </summary>
    public interface INodeHandler
    {
        // 得到该结点类型值
        Int64 GetNodeType();

        // 得到该结点显示图标位置
        string GetNodeImageUri();

        // 根据id取得相应内容
        Node GetNode(Int64 id);

        // 创建该动作(加入结点)
        bool AddNode(Node node, out Int64 id);

        // 删除该动作(此动作仅删除结点，并不删除内部关联的其它信息，例如创建的工程中，会有设备链接等信息，如果要清理这些信息需要确定后另外调用相应WebAPI动作)
        bool DeleteNode(Int64 id);

        // 得到子结点类型值
        Int64 GetSubNodeType();

        // 得到子结点默认自动名称
        string GetSubNodeDefaultName();

        // 得到指定id结点的子结点
        List<Node> GetSubNodes(Int64 id);

        // 得到子文件夹结点类型值
        Int64 GetSubFolderType();

        // 得到指定id结点的子文件夹内的子结点
        List<Node> GetSubFolderNodes(Int64 id, Int64 type);

        bool CanDoAction(Node node, NodeActionType action, Node cloneNode = null);

        // 复制
        bool CopyNode(Int64 id, out Node clonedNode);
        // 粘贴
        bool PasteNode(Node clonedNode, out Int64 id);

        // 输出(导出"导出推荐"文件名)的最重要动作
        bool ExportNode(Node node, string serverDataFolder);

        // 导入结点动作入口
        bool ImportToNode(Node node, string serverDataFolder);
    }

    /// <summary>
    /// 测试数据接口
    /// </summary>
    public interface ITestExtendable
    {
        /// <summary>
        /// 得到可直接传至服务器的保存可变测试变量的完整对象
        /// </summary>
        /// <returns></returns>
        TestSetting GetCompleteSetting();

        /// <summary>
        /// 存储扩展数据
        /// </summary>
        void StoreExtData();

        /// <summary>
        /// 恢复扩展数据
        /// </summary>
        void RestoreExtData();

        /// <summary>
        /// 重置状态信息
        /// </summary>
        void ResetStatusInfo();

        /// <summary>
        /// 创建报表数据
        /// </summary>
        /// <param name="dataFolder">测试结果数据存储目录</param>
        /// <param name="obj">报表测试结果数据(结果以树形结构方式存储，具体形式及内容见此处内部处理代码)</param>
        /// <param name="sysData">系统设定值</param>
        /// <returns></returns>
        bool MakeReportData(string dataFolder, JToken obj, SystemData sysData);
    }
}
