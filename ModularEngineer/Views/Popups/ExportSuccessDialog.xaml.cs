/*
 * Confirms a finished export and opens the export folder in Explorer when the navigation text is
 * clicked. The two text blocks sit side by side for Chinese and are stacked for other languages.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModularEngineer.Views.Popups
{
  public partial class ExportSuccessDialog : Window
  {
    private string _folderPath;

    public ExportSuccessDialog(string folderPath)
    {
      InitializeComponent();
      _folderPath = folderPath;

      // 根据语言调整布局
      AdjustLayoutForLanguage();
    }

    private void AdjustLayoutForLanguage()
    {
      // Only the exact value "zh" gets the horizontal layout. Any other value falls through to the
      // vertical one.
      var language = GlobalSettings.Configuration["Language"];

      // 中文：水平排列
      if (language == "zh")
      {
        ContentPanel.Orientation = Orientation.Horizontal;
        TipTextBlock.Margin = new Thickness(0, 0, 15, 0);
        NavigationTextBlock.Margin = new Thickness(0);
      }
      // 其他语言：垂直排列
      else
      {
        ContentPanel.Orientation = Orientation.Vertical;
        TipTextBlock.Margin = new Thickness(0, 0, 0, 10);
        NavigationTextBlock.Margin = new Thickness(0);
      }
    }

    // 点击导航文本，打开资源管理器并导航到指定文件夹
    private void NavigationTextBlock_MouseLeftButtonUp(
      object sender,
      MouseButtonEventArgs e
    )
    {
      // A missing folder is ignored and nothing is started.
      if (Directory.Exists(_folderPath))
      {
        // The path is quoted so a folder path with spaces reaches Explorer as one argument.
        Process.Start("explorer.exe", $"\"{_folderPath}\"");
      }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
