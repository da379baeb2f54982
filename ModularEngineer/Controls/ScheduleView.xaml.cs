/*
 * Opens a window that shows a CSV file as a table of text columns. The constructor reads the file
 * straight away, so the table is filled before the window is shown. On Loaded the window is sized
 * to 80% of the primary screen and centred on it.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Windows;
using System.Windows.Controls;


namespace ModularEngineer.Controls
{
    public partial class ScheduleView
    {

        public ScheduleView(string csvFilePath)
        {
            InitializeComponent();
            LoadCsvFile(csvFilePath);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // On a 1920x1080 screen the window becomes 1536x864, with Left 192 and Top 108.
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // 设置窗口宽度和高度为屏幕的80%
            this.Width = screenWidth * 0.8;
            this.Height = screenHeight * 0.8;


            // 将窗口居中显示
            this.Left = (screenWidth - this.Width) / 2;
            this.Top = (screenHeight - this.Height) / 2;
        }
        /// <summary>
        /// Shows a CSV as an untyped table. Splitting is on every comma and quote characters are
        /// stripped, so quoted fields that contain commas become extra columns. Any read error
        /// leaves the grid empty and is shown in a toast.
        /// </summary>
        private void LoadCsvFile(string filePath)
        {
            try
            {
                // The whole file is read into memory as UTF-8; an empty file returns early and
                // leaves the grid with no source.
                string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                if (lines.Length == 0)
                    return;

                DataTable dataTable = new DataTable();

                // 获取最大列数（处理可能不规则的 CSV 文件）
                int maxColumns = lines.Max(line => line.Split(',').Length);

                // 创建足够列数的列
                for (int i = 0; i < maxColumns; i++)
                {
                    // DataTable gives columns added with an empty name default names of the form
                    // Column1, Column2 and so on.
                    dataTable.Columns.Add("");
                }

                // 添加数据行（跳过空行）
                foreach (string line in lines)
                {
                    string[] values = line.Split(',');
                    DataRow row = dataTable.NewRow();

                    // 标记是否至少有一个非空值
                    bool hasValidData = false;

                    for (int i = 0; i < values.Length && i < maxColumns; i++)
                    {
                        row[i] = values[i].Replace("\"", "");

                        // A line made only of commas or quotes has no non-empty cell, so it is not
                        // added to the table.
                        if (!row[i].ToString().IsNullOrEmpty())
                        {
                            hasValidData = true;
                        }
                    }

                    // 只添加至少有一个非空值的行
                    if (hasValidData)
                    {
                        dataTable.Rows.Add(row);
                    }
                }


                // The header line is not treated specially, so it appears as the first data row.
                CsvDataGrid.ItemsSource = dataTable.DefaultView;
            }
            catch (Exception ex)
            {
                // Falls back to a built-in text when the "Language.Failed" resource is missing; if
                // there is no main window, no toast is shown.
                GlobalSettings.Instance.MainWindow?.ShowToast((Application.Current.TryFindResource("Language.Failed")?.ToString() ?? "失败") + ": " + ex.Message, 5000);
            }
        }
    }
}
