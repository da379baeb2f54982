/*
 * Shows 3D model capacity taken from the stored license. Without an authorization code, every
 * figure reads "--" and the bar is empty. Otherwise the code is passed through
 * DES.LisenceDecrypt_A and deserialized as a LicenseModel, whose maximum and used values fill the
 * total, used, remaining and percentage fields. Any failure is caught and only logged, so text set
 * before the failure stays on screen.
 */
using ModularEngineer.Common;
using ModularEngineer.Common.Auth;
using Newtonsoft.Json;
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

                // 解密License，显示3D模型容量（GB，-1 为不限）
                var license = JsonConvert.DeserializeObject<LicenseModel>(DES.LisenceDecrypt_A(GlobalSettings.Configuration["AuthorizationCode"]));
                double total = license.Max3DCapacity, used = license.Used3DCapacity;
                // "0.##" keeps at most two decimals: a total of 10 and used of 2.5 give 10GB and
                // 2.5GB, a remaining 7.5GB, and 25%.
                TotalCapacityText.Text = total == -1 ? unlimited : $"{total:0.##}GB";
                UsedCapacityText.Text = $"{used:0.##}GB";
                // Remaining is clamped at zero and percent at 100, so 12 used of 10 shows 0GB and
                // 100%. An unlimited total of -1 fails total > 0, which leaves the bar at 0%.
                RemainingCapacityText.Text = total == -1 ? unlimited : $"{Math.Max(total - used, 0):0.##}GB";
                double percent = total > 0 ? Math.Min(used / total * 100, 100) : 0;
                CapacityBar.Value = percent;
                CapacityPercentText.Text = $"{percent:0}%";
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
