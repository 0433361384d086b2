/*
 * A WPF control that edits a channel's prediction settings as two views kept in step: a serialized
 * ConfigStr dependency property and a parsed ChannelPredictConfig, shown to the UI as a
 * SelectedAlgorithm name. Changing ConfigStr, through binding or the CLR setter, reparses it into
 * PredictConfig and raises PropertyChanged for PredictConfig and SelectedAlgorithm. Choosing an
 * algorithm updates PredictConfig, serializes it and writes the string back to ConfigStr. The
 * algorithm list is static and shared by every instance; Initialize fills it with a leading "None"
 * entry that means prediction is off.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelviRix.Test.Base;

namespace MelviRix.Test.Panel
{
	/// <summary>
	/// Interaction logic for PredictConfigCtrl.xaml
	/// </summary>
	public partial class PredictConfigCtrl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Shared by all instances; the static constructor makes it an empty list until Initialize
		/// is called.
		/// </summary>
		private static List<string> _predictAlgorithms = null;
		static readonly string NonePredictOption = "None";
		/// <summary>
		/// Binds two-way by default and updates the source on every change, so a new algorithm
		/// choice reaches the bound string at once.
		/// </summary>
		public static readonly DependencyProperty ConfigStrProperty = DependencyProperty.Register("ConfigStr", typeof(string), typeof(PredictConfigCtrl),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnConfigStrChanged) { DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

		static PredictConfigCtrl()
		{
			_predictAlgorithms = new List<string>();
		}

		/// <summary>
		/// 初始化预测算法列表
		/// </summary>
		/// <param name="algorithms"></param>
		public static void Initialize(List<string> algorithms)
		{
			// Replaces the list instead of appending to it, so calling it again does not repeat
			// "None"; a null argument makes AddRange throw.
			_predictAlgorithms = new List<string>();

			// 添加一个不预测的选项
			_predictAlgorithms.Add(NonePredictOption);

			// 其余的为算法
			_predictAlgorithms.AddRange(algorithms);
		}

		/// <summary>
		/// 预测配置字符串
		/// </summary>
		public string ConfigStr
		{
			get
			{
				return (string)GetValue(ConfigStrProperty);
			}
			set
			{
				SetValue(ConfigStrProperty, value);
				// WPF bindings call SetValue directly and bypass this setter, which is why
				// OnConfigStrChanged also parses the string.
				this.PredictConfig = this.LoadPredictConfig(value);

				//激发PropertyChanged事件
				OnPropertyChanged("PredictConfig");

				//激发PropertyChanged事件
				OnPropertyChanged("SelectedAlgorithm");
			}
		}

		/// <summary>
		/// 预测配置选项
		/// </summary>
		public ChannelPredictConfig PredictConfig
		{
			get;
			set;
		}

		/// <summary>
		/// 选中的预测算法名称
		/// </summary>
		public string SelectedAlgorithm
		{
			get
			{
				// A config with prediction disabled shows as "None" even when it holds an
				// algorithm name.
				if (PredictConfig != null && this.PredictConfig.EnablePredict)
				{
					return PredictConfig.AlgorithmName;
				}

				return NonePredictOption;
			}
			set
			{
				if (this.PredictConfig == null)
				{
					this.PredictConfig = new ChannelPredictConfig(value != NonePredictOption, value, 0, "");
				}
				else
				{
					// Picking "None" stores EnablePredict false with the name "None"; any other
					// name enables prediction, and every switch clears AdditionalParam.
					this.PredictConfig.EnablePredict = value != NonePredictOption;
					this.PredictConfig.AlgorithmName = value;
					this.PredictConfig.AdditionalParam = "";
				}

				//激发PropertyChanged事件
				OnPropertyChanged("PredictConfig");

				string cfg = this.SavePredictConfig(this.PredictConfig);
				// When the string differs, the change callback still fires and reloads
				// PredictConfig from the new string.
				this.SetValue(ConfigStrProperty, cfg);

				//激发PropertyChanged事件
				OnPropertyChanged("ConfigStr");
			}
		}

		/// <summary>
		/// 预测算法
		/// </summary>
		public List<string> PredictAlgorithms
		{
			get
			{
				return _predictAlgorithms;
			}
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		public PredictConfigCtrl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// 加载预测配置
		/// </summary>
		/// <param name="config"></param>
		/// <returns></returns>
		ChannelPredictConfig LoadPredictConfig(string config)
		{
			return ChannelPredictConfig.LoadConfigStr(config);
		}

		/// <summary>
		/// 保存预测配置
		/// </summary>
		/// <param name="config"></param>
		/// <returns></returns>
		string SavePredictConfig(ChannelPredictConfig config)
		{
			if (config == null)
			{
				// A missing config serializes to an empty string.
				return "";
			}

			return config.MakeConfigStr();
		}

		private static void OnConfigStrChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var ctrl = d as PredictConfigCtrl;

			if (ctrl != null)
			{
				ctrl.PredictConfig = ctrl.LoadPredictConfig(ctrl.ConfigStr);
				//激发PropertyChanged事件
				ctrl.OnPropertyChanged("PredictConfig");

				//激发PropertyChanged事件
				ctrl.OnPropertyChanged("SelectedAlgorithm");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// 激发 PropertyChanged 事件
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
