/*
 * Queues a format conversion for one project model. Convert rewrites the model's JSON settings,
 * re-reads the model by id and stores a pending export record with the fixed output type
 * DAT_TO_3DXML. It then reports through a toast on the main window and closes. After the window
 * loads, it also builds a read-only list of supported features from localized resource keys. The
 * class also holds helpers that map file suffixes to format names and format sizes in MB or GB.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using ModularEngineer.Data;
using ModularEngineer.Data.Models;
using ModularEngineer.Common;

namespace ModularEngineer.Views.Popups
{
  /// <summary>
  /// FormatConvertDialog.xaml 的交互逻辑
  /// </summary>
  public partial class FormatConvertDialog : Window
  {
    /// <summary>
    /// All user messages go through this window's toast.
    /// </summary>
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// May be null, in which case Convert shows a prompt instead of queuing anything.
    /// </summary>
    private readonly ProjectModelDto _model;
    private readonly ModelExportRepository _modelExportRepository;
    private readonly ProjectModelRepository _projectModelRepository;

    public FormatConvertDialog(MainWindow mainWindow, ProjectModelDto model)
    {
      InitializeComponent();
      _mainWindow = mainWindow;
      _model = model;
      _modelExportRepository = new ModelExportRepository(); // 确保仓储可用
      _projectModelRepository = new ProjectModelRepository(); // 确保仓储可用

      // Items[0] throws if the XAML declares no items.
      ConversionTypeComboBox.SelectedItem = ConversionTypeComboBox.Items[0];
      // 注册 Loaded 事件后调用 UpdateFeatureSupport
      Loaded += (s, e) => UpdateFeatureSupport();
    }

    /// <summary>
    /// An event handler, so it is async void; failures in the awaited repository calls land in the
    /// catch below instead of escaping.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var selectedOutputType = OutputType.DAT_TO_3DXML;

        if (_model != null)
        {
          // A null or empty config starts from an empty object, while invalid JSON makes Parse
          // throw and ends in the error toast.
          var configJson = _model.ConfigJson;
          // 解析JSON（避免双重转义，使用JObject）
          var jsonObj = string.IsNullOrEmpty(configJson)
            ? new JObject()
            : JObject.Parse(configJson);

          // 修改schedule为0和maxDepth为1
          jsonObj["schedule"] = 0;
          // Indexer assignment adds missing keys and overwrites existing ones, so
          // {"schedule":2,"a":1} ends as {"schedule":0,"a":1,"maxDepth":1}.
          jsonObj["maxDepth"] = 1;
          // Lowercased, so "EIFC" also matches. A null ConvertType throws here and is reported as
          // the generic error.
          if (_model.ConvertType.ToLower() == "eifc")
          {
            jsonObj["combineTexture"] = 0;
            jsonObj["isInstance"] = 0;
          }

          // 转换回JSON字符串
          var modifiedConfigJson = jsonObj.ToString();

          // Re-read so the record copies the stored model's current fields; only the modified
          // config comes from the DTO the dialog was opened with.
          var latest = await _projectModelRepository.GetByIdAsync(_model.Id);
          if (latest == null)
          {
            var msg = Application.Current.TryFindResource("Language.ModelNotFound")?.ToString() ?? "模型不存在";
            _mainWindow.ShowToast(msg, 5000);
            return;
          }

          // 构造导出/格式转换记录
          var modelExport = new ModelExport
          {
            ProjectId = latest.ProjectId,
            ModelId = latest.Id,
            ModelName = latest.OriginalName,
            OriginalName = latest.OriginalName,
            ExportType = selectedOutputType.ToString(),
            OriginalFormat = latest.ConvertType,
            Status = 0,
            ConvertUnit = "eM",
            ConfigJson = modifiedConfigJson,
            Suffix = latest.Suffix,
            LightweightType = latest.LightweightType,
            LightweightName = latest.LightweightName
          };

          // 通过仓储添加
          await _modelExportRepository.AddAsync(modelExport);

          // 显示提示
          var toastMessage = Application.Current.TryFindResource("Language.FormatConversionTaskAdded")?.ToString() ?? "格式转换任务已添加到转换列表，请在转换列表中查看格式转换进度！";
          // The dialog closes only after the record has been added. On an exception it stays open.
          _mainWindow.ShowToast(toastMessage, 5000);

          // 关闭窗口
          Close();
        }
        else
        {
          var msg = Application.Current.TryFindResource("Language.PleaseSelectConversionTypeAndUnit")?.ToString() ?? "请选择转换类型和单位";
          _mainWindow.ShowToast(msg, 5000);
        }
      }
      catch (Exception)
      {
        // Every exception produces the same localized message, and no exception detail is shown.
        var errorMsg = (Application.Current.TryFindResource("Language.FormatConvertError")).ToString();
        // 显示错误提示
        _mainWindow.ShowToast(errorMsg, 5000);
      }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// 更新格式支持展示
    /// </summary>
    private void UpdateFeatureSupport()
    {
      // Returns quietly if the named XAML panel is not available.
      if (FeatureSupportPanel == null) return;

      // Clearing first means a second call rebuilds the list instead of appending duplicate rows.
      FeatureSupportPanel.Children.Clear();

      // 定义支持项
      var supportItems = new[]
      {
        "FeatureSupportOpt2",
        "FeatureSupportOpt3",
        "FeatureSupportOpt4",
        "FeatureSupportOpt5",
        "FeatureSupportOpt6"
      };

      // Each key becomes one row whose text comes from "Language." plus the key. Without a
      // translation, the raw key such as "FeatureSupportOpt2" is shown.
      foreach (var item in supportItems)
      {
        var itemPanel = new DockPanel
        {
          Margin = new Thickness(0, 4, 0, 4),
          LastChildFill = true
        };

        // 添加复选框样式的边框（只读状态）
        var checkBox = new Border
        {
          Width = 18,
          Height = 18,
          BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204)),
          BorderThickness = new Thickness(2),
          Background = System.Windows.Media.Brushes.White,
          CornerRadius = new CornerRadius(3),
          Margin = new Thickness(0, 0, 10, 0),
          VerticalAlignment = VerticalAlignment.Center
        };
        // 添加淡灰色的对勾
        var checkMark = new TextBlock
        {
          Text = "✓",
          Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(153, 153, 153)), // 浅灰色对勾
          FontWeight = FontWeights.Bold,
          FontSize = 14,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
          VerticalAlignment = VerticalAlignment.Center
        };
        // A Border holding a gray tick draws a checked box the user cannot toggle, since no
        // CheckBox control is involved.
        checkBox.Child = checkMark;

        // 添加支持项文本
        var textBlock = new TextBlock
        {
          Text = Application.Current.TryFindResource($"Language.{item}")?.ToString() ?? item,
          VerticalAlignment = VerticalAlignment.Center,
          FontSize = 14,
          Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 102, 102)),
          TextWrapping = TextWrapping.Wrap
        };

        // 使用 DockPanel，复选框固定在左侧
        DockPanel.SetDock(checkBox, Dock.Left);
        // Docked left and added first, the box keeps its 18-pixel width. The text, added last,
        // fills the rest because of LastChildFill and wraps.
        itemPanel.Children.Add(checkBox);
        itemPanel.Children.Add(textBlock);

        FeatureSupportPanel.Children.Add(itemPanel);
      }
    }

    /// <summary>
    /// 获取格式显示名称
    /// </summary>
    private string GetFormatDisplayName(string suffix)
    {
      // Null or empty input yields "Unknown".
      if (string.IsNullOrEmpty(suffix)) return "Unknown";
      
      // Matching is on the lowercased suffix, so "RVT" and "rvt" both give "Revit". Unmatched
      // suffixes are returned uppercased, so "xyz" gives "XYZ".
      var normalized = suffix.ToLower();
      
      switch (normalized)
      {
        case "rvt":
        case "rfa":
          return "Revit";
        case "ifc":
          return "IFC";
        case "fbx":
          return "FBX";
        case "skp":
          return "SketchUp";
        case "stp":
        case "step":
          return "STP/STEP";
        case "stl":
          return "Stl";
        case "igs":
        case "iges":
          return "Iges/Igs";
        case "3dxml":
          return "3DXML";
        case "obj":
          return "OBJ";
        case "dae":
          return "DAE";
        case "nwd":
        case "nwc":
        case "nwf":
          return "Navisworks";
        case "rvm":
        case "pdms":
          return "PDMS";
        case "sp3d":
          return "SP3D";
        case "dgn":
        case "cel":
          return "Bentley";
        case "db1":
        case "tekla":
        case "tc":
          return "Tekla";
        case "3dm":
          return "Rhino";
        case "gim":
          return "GIM";
        case "sldprt":
        case "sldasm":
          return "SolidWorks";
        case "iam":
        case "ipt":
          return "Inventor";
        case "prt":
          return "Siemens NX";
        case "dwg":
          return "DWG";
        case "dxf":
          return "DXF";
        case "catpart":
        case "catproduct":
          return "CATIA";
        case "vue":
          return "Vue";
        default:
          return suffix.ToUpper();
      }
    }

    private string FormatCapacity(double capacityGB)
    {
      // 0.05 GB becomes 0.05 × 1024 = 51.20 MB.
      if (capacityGB < 0.1) // 小于 0.1 GB 显示 MB
      {
        var capacityMB = capacityGB * 1024;
        return $"{capacityMB:F2} MB";
      }
      // 0.5 gives "0.5000 GB" with four decimals; 2.5 falls through to "2.50 GB".
      if (capacityGB < 1.0)
      {
        return $"{capacityGB:F4} GB";
      }
      return $"{capacityGB:F2} GB";
    }

    private string FormatCapacityMB(double capacityMB)
    {
      // 50 MB is about 0.049 GB, so it stays "50.000 MB", while 2048 MB gives "2.000 GB".
      var capacityGB = capacityMB / 1024;
      if (capacityGB < 0.1) // 小于 0.1 GB 显示 MB
      {
        return $"{capacityMB:F3} MB";
      }
      if (capacityGB < 1.0)
      {
        return $"{capacityGB:F3} GB";
      }
      return $"{capacityGB:F3} GB";
    }
  }
}
