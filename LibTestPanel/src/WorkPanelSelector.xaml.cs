/*
 * Chooses, sets up and hosts the work panel for a selected node inside a dock panel. The
 * constructor reflects over this assembly and creates one instance of each concrete IWorkPanel
 * type into a shared list. CreatePluginPanels later adds panel types from DLLs in a "Panels"
 * folder beside the executable, possibly swapping out the built-in search panel. ShowPanel and
 * OpenPanel both resolve a panel through GetWorkPanel, where the first list entry accepting node
 * type, mode and sub-type wins, so list order decides ties. ShowPanel closes the docked panel,
 * calls Setup, docks the new panel and then opens it, while OpenPanel only sets a panel up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using MelviRix.Test.Base;
using MelviRix.Log;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelSelector.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelSelector : UserControl
    {
        /// <summary>
        /// Guards the plugin scan so it runs at most once; it is set only when the folder scan ends
        /// without an outer exception.
        /// </summary>
        private bool isDllLoaded = false;
        public WorkPanelMode ActivePanelMode { get; private set; }
        public IWorkPanel ActivePanel { get; private set; }
        public PanelEventHandler PanelEvent;
        /// <summary>
        /// Shared panel instances; a matching entry is returned as the same object on every lookup
        /// rather than as a new one.
        /// </summary>
        private List<IWorkPanel> workPanelList = new List<IWorkPanel>();
        /// <summary>
        /// Empty placeholder docked when no panel matches or after ResetPanel.
        /// </summary>
        private UserControl defaultPanel = new UserControl();

        public WorkPanelSelector()
        {
 	        InitializeComponent();
            CreatePanels();
            ActivePanelMode = WorkPanelMode.None;
            ActivePanel = null;
        }

        public IWorkPanel ShowPanel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode)
        {
            UserControl selectedPanel = defaultPanel;
            // Only a TestNode supplies a ClassName as sub-type; any other node passes an empty
            // string to the sub-type check and to the config fallback.
            TestNode testNode = node as TestNode;
            IWorkPanel workPanel = GetWorkPanel(node.Type, mode, (null == testNode) ? "" : testNode.ClassName);

            // The previously docked panel is closed before the new one is set up; if the same
            // shared instance is chosen again, it is closed, set up again and reopened.
            if ((null != dockPanel.Children) && (dockPanel.Children.Count > 0))
            {
                IWorkPanel existPanel = dockPanel.Children[0] as IWorkPanel;
                if (null != existPanel)
                {
                    existPanel.Close();
                }
            }

            if (null!= workPanel)
            {
                // Setup runs before the panel is docked and Open only after it is in the dock
                // panel, so Open sees a panel that is already configured and displayed.
                workPanel.Setup(serverDataModel, node,subNodes, mode,this.PanelEvent);
                ActivePanelMode = mode;
                ActivePanel = workPanel;
                selectedPanel = workPanel as UserControl;
            }
            else
            {
                // With no match, the active state is cleared and the empty placeholder is docked
                // instead.
                ActivePanel = null;
                ActivePanelMode = WorkPanelMode.None;
            }
            // Clearing before adding keeps exactly one child, which the index-0 lookups here and
            // in ResetPanel rely on.
            dockPanel.Children.Clear();
            dockPanel.Children.Add(selectedPanel);

            if (null != workPanel)
            {
                workPanel.Open();
            }
            return workPanel;
        }

        /// <summary>
        /// Closes whatever panel is docked, clears the active mode and panel, and shows the empty
        /// placeholder.
        /// </summary>
        public void ResetPanel()
        {
            if ((null != dockPanel.Children) && (dockPanel.Children.Count > 0))
            {
                IWorkPanel workPanel = dockPanel.Children[0] as IWorkPanel;
                if (null != workPanel)
                {
                    workPanel.Close();
                }
            }

            UserControl selectedPanel = defaultPanel;
            ActivePanelMode = WorkPanelMode.None;
            ActivePanel = null;

            dockPanel.Children.Clear();
            dockPanel.Children.Add(selectedPanel);
        }

        /// <summary>
        /// Resolves and sets up a panel without docking it. When avoidActivePanel is true and
        /// lookup returns the currently docked shared instance, a new object of that type is built
        /// so the visible panel is not set up again. If construction throws, the error is logged
        /// and the shared instance is kept.
        /// </summary>
        public IWorkPanel OpenPanel(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode,bool avoidActivePanel=false)
        {
            // Unlike ShowPanel, the sub-type comes from a TestSetting's ClassName.
            TestSetting testSetting = node as TestSetting;
            IWorkPanel workPanel = GetWorkPanel(node.Type, mode, (null == testSetting) ? "" : testSetting.ClassName);
            if ((null != workPanel) && (workPanel == ActivePanel) && avoidActivePanel)
            {
                Type panelType = workPanel.GetType();
                try
                {
                    workPanel = Activator.CreateInstance(panelType) as IWorkPanel;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }

            if (null != workPanel)
            {
                workPanel.Setup(serverDataModel, node, subNodes, mode, this.PanelEvent);
            }
            return workPanel;
        }

        private void CreatePanels()
        {
            // Interfaces are matched by the simple name "IWorkPanel", and each match is built with
            // its parameterless constructor.
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            for (int i = 0; i < types.Length; i++)
            {
                if ((types[i].GetInterface("IWorkPanel") != null) && (!types[i].IsAbstract))
                {
                    IWorkPanel panel = Activator.CreateInstance(types[i]) as IWorkPanel;
                    if (null != panel)
                    {
                        workPanelList.Add(panel);
                    }
                }
            }
        }

        public void CreatePluginPanels(ServerInfo serverInfo)
        {
           // Plugins are read from the "Panels" subfolder of the running executable's directory.
           string exePath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\Panels";
           if (!isDllLoaded)
           {
               try
               {
                   if (Directory.Exists(exePath))
                   {
                       string[] pluginDlls = Directory.GetFiles(exePath, "*.dll");
                       foreach (string pluginDll in pluginDlls)
                       {
                           try
                           {
                               Assembly assembly = Assembly.LoadFrom(pluginDll);
                               // A DLL is used only when the server reports a trial version or
                               // accepts the assembly; otherwise it is logged as an error and
                               // skipped.
                               if ((null != assembly) && (serverInfo.IsTrialVersion() || serverInfo.IsValidDLL(assembly)))
                               {

                                   Type[] types = assembly.GetTypes();
                                   for (int i = 0; i < types.Length; i++)
                                   {
                                       if ((types[i].GetInterface("IWorkPanel") != null) && (!types[i].IsAbstract))
                                       {
                                           IWorkPanel panel = Activator.CreateInstance(types[i]) as IWorkPanel;
                                           if (null != panel)
                                           {
                                                // Panels that do not handle SearchFolder nodes are
                                                // appended. Those that do go to
                                                // ReplaceSearchPanelFromPlugin, which may discard
                                                // them, yet the success log below is still written.
                                                if (panel.IsSupportedNodeType((int)NodeType.SearchFolder) == false)
                                                {
                                                    workPanelList.Add(panel);
                                                }
                                                else
                                                {
                                                    ReplaceSearchPanelFromPlugin(panel, pluginDll);
                                                }

                                                LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, string.Format("CreatePluginPanels ok. Load dll:{0}, FullName:{1}",pluginDll,panel.GetType().FullName));
                                           }
                                       }
                                   }
                               }
                               else
                               {
                                   LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}",pluginDll));
                               }
                           }
                           catch (ReflectionTypeLoadException ex)
                           {
                               // GetTypes can fail with this exception, so each loader exception
                               // is logged on its own; the catch sits inside the loop so one bad
                               // DLL does not stop the others.
                               LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}, ReflectionTypeLoadException:{1}", pluginDll,ex.Message));

                               foreach (Exception ex2 in ex.LoaderExceptions)
                               {
                                   LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("LoaderException:{0}", ex2.Message));
                               }
                           }
                           catch (Exception ex)
                           {
                               LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. DLLPath:{0}, Exception:{1}",pluginDll, ex.Message));
                           }
                       }
                   }
                   // Set even when the folder does not exist, so a missing folder is not checked
                   // again.
                   isDllLoaded = true;
               }
               catch (Exception ex)
               {
                   LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format("CreatePluginPanels failed. PanelPath:{0}, Exception:{1}",exePath, ex.Message));
               }
           }
        }

        /// <summary>
        /// Only the first list entry that handles SearchFolder is considered. If it is the built-in
        /// WorkPanelSearch, it is removed and the plugin panel is appended at the end; if it is
        /// another panel, the plugin is ignored. If no entry handles SearchFolder, the plugin panel
        /// is not added.
        /// </summary>
        private void ReplaceSearchPanelFromPlugin(IWorkPanel searchPanel, string dllPath)
        {
            foreach (IWorkPanel w in workPanelList)
            {
                if (w.IsSupportedNodeType((int)NodeType.SearchFolder) == true)
                {
                    // 已经存在默认Search Panel, 替换掉它
                    if (w.GetType() == typeof(WorkPanelSearch))
                    {
                        workPanelList.Remove(w);
                        workPanelList.Add(searchPanel);
                        LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, string.Format("Replace search panel with type: {0}, from dll: {1}.", searchPanel.GetType(), dllPath));
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, string.Format("Allready found search panel in plugin, using type: {0}, ingore type {1} from dll: {2}.", w.GetType(), searchPanel.GetType(), dllPath));
                    }
                    // Returning right after Remove matters, because continuing the foreach over a
                    // modified list would throw InvalidOperationException.
                    return;
                }
            }
        }

        /// <summary>
        /// First pass returns the first listed panel that accepts node type, mode and sub-type.
        /// Only if none match is the sub-type looked up in the test config to build a new, unlisted
        /// panel.
        /// </summary>
        private IWorkPanel GetWorkPanel(long nodeType, WorkPanelMode mode, string subType)
        {
            IWorkPanel workPanel = null;
            foreach (IWorkPanel i in workPanelList)
            {
                if (i.IsSupportedNodeType(nodeType) && i.IsSupportedPanelMode(mode) && i.IsSupportedSubType(subType))
                {
                    workPanel = i;
                    break;
                }
            }

            if (null == workPanel)
            {
                // Device flags pick the panel type, for example both low and high speed give
                // WorkPanelLowHighSpeedTest and neither gives WorkPanelManualTest; when the test
                // is not found the result stays null.
                JToken token = TestConfigFile.FindTest(subType);
                if (null != token)
                {
                    bool isHasLowSpeedDevice = TestConfigFile.IsTestHasLowSpeedDevice(token);
                    bool isHasHighSpeedDevice = TestConfigFile.IsTestHasHighSpeedDevice(token);
                    if (isHasLowSpeedDevice && isHasHighSpeedDevice)
                    {
                        workPanel = new WorkPanelLowHighSpeedTest();
                    }
                    else if (isHasLowSpeedDevice)
                    {
                        workPanel = new WorkPanelLowSpeedTest();
                    }
                    else if (isHasHighSpeedDevice)
                    {
                        workPanel = new WorkPanelHighSpeedTest();
                    }
                    else
                    {
                        workPanel = new WorkPanelManualTest();
                    }
                }
            }

            return workPanel;
        }

        /// <summary>
        /// Same lookup as the first pass of GetWorkPanel, but with no config fallback, so it
        /// returns null when no listed panel matches.
        /// </summary>
        public IWorkPanel FindWorkPanel(long nodeType, WorkPanelMode mode, string subType)
        {
            IWorkPanel workPanel = null;
            foreach (IWorkPanel i in workPanelList)
            {
                if (i.IsSupportedNodeType(nodeType) && i.IsSupportedPanelMode(mode) && i.IsSupportedSubType(subType))
                {
                    workPanel = i;
                    break;
                }
            }

            return workPanel;
        }
    }
}
