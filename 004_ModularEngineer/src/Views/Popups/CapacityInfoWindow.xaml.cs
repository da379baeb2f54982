using ModularEngineer.Common;
using System;
using System.Windows;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// 容量信息窗口
    /// </summary>
    public partial class CapacityInfoWindow : Window
    {
        public CapacityInfoWindow()
        {
            InitializeComponent();
            LoadCapacityInfo();
        }

        private void LoadCapacityInfo()
        {
            try
            {
                if (string.IsNullOrEmpty(GlobalSettings.Configuration?["AuthorizationCode"]))
                {
                    // 未登录时所有信息显示为 --
                    TotalCapacityText.Text = "--";
                    UsedCapacityText.Text = "--";
                    RemainingCapacityText.Text = "--";
                    CapacityBar.Value = 0;
                    CapacityPercentText.Text = "0%";
                    return;
                }

                // 查找 "Unlimited" 对应的字符串
                string unlimited = Application.Current.TryFindResource("Language.Unlimited")?.ToString();
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(ex, "Failed to load capacity info");
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
