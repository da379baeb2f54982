/*
 * Runs the preferences page, which has two sections: Home (language and theme) and export file
 * settings (precision and positioning). Loaded selects the controls from
 * GlobalSettings.Configuration and then clears _isInitializing; after that, choosing a language or
 * theme applies it at once through Tools. Values reach the SystemConfiguration table and the
 * in-memory configuration only through the change button, which saves the section named in
 * _currentSelectedMenu, or through reset, which saves seed values for all four settings. Each save
 * finds its row id in GlobalSettings.ConfigurationKeyIdMap.
 */
using ModularEngineer.Common;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModularEngineer.Views
{
    /// <summary>
    /// PreferenceSetting.xaml 的交互逻辑
    /// </summary>
    public partial class PreferenceSetting : Page
    {
        /// <summary>
        /// The close button uses this window's MainFrame to navigate; when it is null, closing does
        /// nothing.
        /// </summary>
        private MainWindow _mainWindow;
        private SqlSugarRepository<SystemConfiguration> configurationRepository;

        /// <summary>
        /// 是否正在初始化
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// 当前选中的菜单
        /// </summary>
        private string _currentSelectedMenu = "ExportFileSetting";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="mainWindow"></param>
        public PreferenceSetting(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            configurationRepository = new SqlSugarRepository<SystemConfiguration>();

            // 添加页面加载完成事件
            this.Loaded += PreferenceSetting_Loaded;
        }

        /// <summary>
        /// 页面加载完成时的处理
        /// </summary>
        private void PreferenceSetting_Loaded(object sender, RoutedEventArgs e)
        {
            // 选中当前语言与主题（App 启动时读取的值，未知语言按英文）
            LanguageBox.SelectedItem = LanguageBox.Items.OfType<ComboBoxItem>().FirstOrDefault(p => (string)p.Tag == GlobalSettings.Configuration["Language"]) ?? English;
            ThemeBox.SelectedItem = GlobalSettings.Configuration["Theme"] == "light" ? LightTheme : DarkTheme;

            // 标记初始化完成
            _isInitializing = false;

            // 显示导出文件设置内容
            ShowExportFileSettingContent();
        }

        /// <summary>
        /// 菜单项点击事件
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 重置所有菜单项的选中状态
            ResetAllMenuStyles();

            // 设置当前点击的菜单项为选中状态
            if (sender is Button button)
            {
                var content = button?.Tag as String;

                // _currentSelectedMenu starts as ExportFileSetting, which matches the section
                // Loaded shows. Any clicked Tag becomes the menu the change button saves for, and
                // a Tag other than Home or ExportFileSetting switches no content and saves
                // nothing.
                _currentSelectedMenu = content;

                // 应用选中样式
                button.Style = (Style)FindResource("SelectedMenuItemStyle");

                // 显示对应的内容
                switch (button.Tag.ToString())
                {
                    case "Home":
                        ShowHomeContent();
                        break;
                    case "ExportFileSetting":
                        ShowExportFileSettingContent();
                        break;
                }
            }
        }

        /// <summary>
        /// 重置所有菜单项的样式
        /// </summary>
        private void ResetAllMenuStyles()
        {
            // Only these two buttons are reset, so any other menu button would keep the selected
            // style.
            btnHome.Style = (Style)FindResource("MenuItemStyle");
            btnExportFileSetting.Style = (Style)FindResource("MenuItemStyle");
        }

        /// <summary>
        /// 显示首页内容
        /// </summary>
        private void ShowHomeContent()
        {
            ExportFileSettingContent.Visibility = Visibility.Collapsed;
            HomeContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 显示导出文件设置内容
        /// </summary>
        private void ShowExportFileSettingContent()
        {
            // Every call reloads precision and positioning from configuration when those keys
            // exist, so reopening this section discards unsaved edits.
            HomeContent.Visibility = Visibility.Collapsed;
            ExportFileSettingContent.Visibility = Visibility.Visible;

            // 初始化精度设置
            if (Precisions != null && PrecisionValue != null)
            {
                // The text first mirrors the slider's current value. A stored Accuracy then
                // overrides both, so "3" sets the slider to 3 and the text to 3; int.Parse throws
                // on a non-integer value, which skips the positioning block below.
                PrecisionValue.Text = Math.Round(Precisions.Value).ToString();

                if (GlobalSettings.Configuration.ContainsKey("Accuracy"))
                {
                    var accuracy = int.Parse(GlobalSettings.Configuration["Accuracy"]);
                    Precisions.Value = accuracy;
                    PrecisionValue.Text = accuracy.ToString();
                }
            }

            // 根据LocationType选择定位方式
            if (PositioningMethod != null && GlobalSettings.Configuration.ContainsKey("LocationType"))
            {
                // A stored value that matches none of the three enum cases leaves the current
                // selection unchanged.
                var locationType = int.Parse(GlobalSettings.Configuration["LocationType"]);
                switch (locationType)
                {
                    case (int)ExportFileLocationTypeEnum.OriginToOrigin:
                        PositioningMethod.SelectedItem = OriginToOrigin;
                        break;
                    case (int)ExportFileLocationTypeEnum.CommonOriginCoordinate:
                        PositioningMethod.SelectedItem = SharedCoordinates;
                        break;
                    case (int)ExportFileLocationTypeEnum.DatumPointToDatumPoint:
                        PositioningMethod.SelectedItem = BasePointToBasePoint;
                        break;
                }
            }
        }

        /// <summary>
        /// 选择模型按钮点击
        /// </summary>
        private void BtnSelectModel_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 重置设置按钮点击
        /// </summary>
        private void ResetSetting_Click(object sender, RoutedEventArgs e)
        {
            // 本页的设置取回种子值：选中时由选择改变事件应用语言与主题，再按“修改”的路径保存
            var seed = SqlSugarSetup.Seed.ToDictionary(s => s.Key, s => s.Value);
            // A seed language with no matching Tag selects English, the same fallback Loaded uses.
            // Building the dictionary from the seed means each of the four keys read here must be
            // present, or the lookup throws.
            LanguageBox.SelectedItem = LanguageBox.Items.OfType<ComboBoxItem>().FirstOrDefault(p => (string)p.Tag == seed["Language"]) ?? English;
            ThemeBox.SelectedItem = seed["Theme"] == "light" ? LightTheme : DarkTheme;
            Precisions.Value = int.Parse(seed["Accuracy"]);
            // An unrecognized seed LocationType selects base point to base point, whereas
            // ShowExportFileSettingContent leaves the selection as it is.
            PositioningMethod.SelectedItem = int.Parse(seed["LocationType"]) switch
            {
                (int)ExportFileLocationTypeEnum.OriginToOrigin => OriginToOrigin,
                (int)ExportFileLocationTypeEnum.CommonOriginCoordinate => SharedCoordinates,
                _ => BasePointToBasePoint
            };
            // All four settings are saved whatever section is showing, unlike the change button,
            // which saves only the current section.
            ChangeLanguage();
            ChangeTheme();
            ChangePrecisions();
            ChangePositioning();
        }

        /// <summary>
        /// 语言选择改变
        /// </summary>
        private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Once loading is done, a choice takes effect immediately but is stored only when
            // ChangeLanguage runs, through the change button on Home or through reset.
            if (!_isInitializing && LanguageBox.SelectedItem is ComboBoxItem item)
            {
                Tools.SwitchLanguage(item.Tag.ToString());
            }
        }

        /// <summary>
        /// 主题选择改变
        /// </summary>
        private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // As with language, the theme switches immediately but is persisted only by
            // ChangeTheme.
            if (!_isInitializing && ThemeBox.SelectedItem is ComboBoxItem item)
            {
                Tools.SwitchTheme(item.Tag.ToString());
            }
        }

        /// <summary>
        /// 首页退出按钮点击
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_mainWindow != null)
            {
                // Goes back to the previous page when the frame has history; otherwise it asks the
                // main window to clear its frame navigation.
                if(_mainWindow.MainFrame.CanGoBack)
                {
                    _mainWindow.MainFrame.GoBack();
                } else
                {
                    _mainWindow.ClearMainFrameNavigation(true);
                }
                return;
            }
        }

        /// <summary>
        /// 滑块值改变时的处理
        /// </summary>
        private void Precisions_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // 更新文本显示
            if (PrecisionValue != null)
            {
                // Rounding applies to the display only; the slider keeps any fraction until
                // ChangePrecisions rounds it again when saving.
                PrecisionValue.Text = Math.Round(e.NewValue).ToString();
            }
        }

        /// <summary>
        /// 鼠标离开滑块时的处理
        /// </summary>
        private void Precisions_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// 定位方式选择改变
        /// </summary>
        private void PositioningMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// 修改按钮点击
        /// </summary>
        private void ChangeButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves only the section named by _currentSelectedMenu. Home saves language and theme,
            // and ExportFileSetting saves precision, positioning and export volume size.
            switch (_currentSelectedMenu)
            {
                case "Home":
                    ChangeLanguage();
                    ChangeTheme();
                    break;
                case "ExportFileSetting":
                    ChangePrecisions();
                    ChangePositioning();
                    ChangeExportVolumeSize();
                    break;
            }
        }

        /// <summary>
        /// 修改语言
        /// </summary>
        private void ChangeLanguage()
        {
            // The database row is written first and the in-memory value after it, so nothing
            // changes unless the key is mapped and the row exists.
            if (LanguageBox.SelectedItem is ComboBoxItem item && GlobalSettings.ConfigurationKeyIdMap.ContainsKey("Language"))
            {
                int id = GlobalSettings.ConfigurationKeyIdMap["Language"];
                var config = configurationRepository.GetById(id);
                if (config != null)
                {
                    config.Value = item.Tag.ToString();
                    configurationRepository.Update(config);
                    GlobalSettings.Configuration["Language"] = config.Value;
                }
            }
        }

        /// <summary>
        /// 修改主题
        /// </summary>
        private void ChangeTheme()
        {
            // Like ChangeLanguage, this stores the selected item's Tag, which Loaded later
            // compares with "light" to pick the theme.
            if (ThemeBox.SelectedItem is ComboBoxItem item && GlobalSettings.ConfigurationKeyIdMap.ContainsKey("Theme"))
            {
                int id = GlobalSettings.ConfigurationKeyIdMap["Theme"];
                var config = configurationRepository.GetById(id);
                if (config != null)
                {
                    config.Value = item.Tag.ToString();
                    configurationRepository.Update(config);
                    GlobalSettings.Configuration["Theme"] = config.Value;
                }
            }
        }

        /// <summary>
        /// 修改精度
        /// </summary>
        private void ChangePrecisions()
        {
            // 实现修改精度的逻辑
            if (Precisions is not null)
            {
                // The value is rounded before storing, so a slider value of 2.6 is saved as "3",
                // the integer form ShowExportFileSettingContent parses back.
                int value = (int)Math.Round(Precisions.Value);
                if (GlobalSettings.ConfigurationKeyIdMap.ContainsKey("Accuracy"))
                {
                    int id = GlobalSettings.ConfigurationKeyIdMap["Accuracy"];
                    var config = configurationRepository.GetById(id);
                    if (config != null)
                    {
                        config.Value = value.ToString();
                        configurationRepository.Update(config);
                        GlobalSettings.Configuration["Accuracy"] = value.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// 修改定位方式
        /// </summary>
        private void ChangePositioning()
        {
            // 实现修改定位方式的逻辑
            var selectedItem = (ComboBoxItem)PositioningMethod.SelectedItem;
            // Base point is the default, so an item whose Name matches no case below saves
            // DatumPointToDatumPoint. The switch matches on the ComboBoxItem Name, and the enum's
            // integer is stored for ShowExportFileSettingContent to parse.
            int locationType = (int)ExportFileLocationTypeEnum.DatumPointToDatumPoint;
            switch (selectedItem.Name)
            {
                case "OriginToOrigin":
                    locationType = (int)ExportFileLocationTypeEnum.OriginToOrigin;
                    break;
                case "SharedCoordinates":
                    locationType = (int)ExportFileLocationTypeEnum.CommonOriginCoordinate;
                    break;
                case "BasePointToBasePoint":
                    locationType = (int)ExportFileLocationTypeEnum.DatumPointToDatumPoint;
                    break;
            }
            if (GlobalSettings.ConfigurationKeyIdMap.ContainsKey("LocationType"))
            {
                int id = GlobalSettings.ConfigurationKeyIdMap["LocationType"];
                var config = configurationRepository.GetById(id);
                if (config != null)
                {
                    config.Value = locationType.ToString();
                    configurationRepository.Update(config);
                    GlobalSettings.Configuration["LocationType"] = locationType.ToString();
                }
            }
        }

        /// <summary>
        /// 修改导出体积
        /// </summary>
        private void ChangeExportVolumeSize()
        {
        }
    }
}
