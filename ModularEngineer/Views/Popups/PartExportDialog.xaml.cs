using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModularEngineer.Views.Popups;

/// <summary>
/// PartExportDialog.xaml 的交互逻辑
/// </summary>
public partial class PartExportDialog : Window
{
    /// <summary>
    /// Path of the exported file, used for the open-location link.
    /// </summary>
    string path;
    public PartExportDialog(string filePath)
    {
        InitializeComponent();
        path = filePath;
        
        AdjustLayoutForLanguage();
    }

    /// <summary>
    /// Chinese text is short enough to keep the message and link on one line, while other languages
    /// stack them vertically. Any value other than "zh" takes the stacked layout.
    /// </summary>
    private void AdjustLayoutForLanguage()
    {
        // 根据当前语言调整布局  
        if (GlobalSettings.Configuration["Language"] == "zh")
        {
            // 中文语言环境下的布局调整  
            ContentPanel.Orientation = Orientation.Horizontal;
            TipTextBlock.Margin = new Thickness(0, 0, 15, 0);
            NavigationTextBlock.Margin = new Thickness(0);
        }
        else
        {
            // 英文语言环境下的布局调整  
            ContentPanel.Orientation = Orientation.Vertical;
            TipTextBlock.Margin = new Thickness(0, 0, 0, 10);
            NavigationTextBlock.Margin = new Thickness(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Opens Explorer with the file selected; does nothing if the file no longer exists. The path
    /// is quoted so spaces survive.
    /// </summary>
    private void NavigationTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        string path = this.path;
        if (File.Exists(path))
        {
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>
/// 会员套餐计划模型  
/// 用于存储和管理会员套餐信息  
/// </summary>
public class MembershipPlan
{
    /// <summary>  
    /// 套餐唯一标识符  
    /// </summary>  
    public string Id { get; set; } = "";

    /// <summary>  
    /// 套餐名称  
    /// </summary>  
    public string Name { get; set; } = "";

    /// <summary>  
    /// 套餐价格  
    /// </summary>  
    public string Price { get; set; } = "";

    /// <summary>  
    /// 套餐有效期  
    /// </summary>  
    public string Period { get; set; } = "";

    /// <summary>  
    /// 模型制作容量配额  
    /// </summary>  
    public string ModelCapacity { get; set; } = "";

    /// <summary>  
    /// GIS地图渲染容量配额  
    /// </summary>  
    public string GisCapacity { get; set; } = "";

    /// <summary>  
    /// CAD转IFC容量配额  
    /// </summary>  
    public string CADCapacity { get; set; } = "";

    /// <summary>  
    /// 套餐权益功能列表  
    /// </summary>  
    public List<string> Features { get; set; } = new List<string>();

    /// <summary>  
    /// 是否可购买  
    /// 默认可购买，某些特殊套餐可能仅限兑换  
    /// </summary>  
    public bool IsPurchasable { get; set; } = true;

    /// <summary>  
    /// 是否已购买  
    /// 由服务器返回，用于判断用户是否已经拥有此套餐  
    /// </summary>  
    public bool IsBuy { get; set; }

    /// <summary>  
    /// 是否是赠送  
    /// </summary>  
    public bool IsFree { get; set; }

    /// <summary>  
    /// 货币符号  
    /// 如 ¥、$、€ 等  
    /// </summary>  
    public string CurrencySymbol { get; set; }

    /// <summary>  
    /// 货币代码  
    /// 如 CNY、USD、EUR 等  
    /// </summary>  
    public string CurrencyCode { get; set; }
}
