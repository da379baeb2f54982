using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace ModularEngineer.Views
{
    /// <summary>
    /// None means the dialog closed without a button choice, distinct from an explicit Close.
    /// </summary>
    public enum MessageDialogResult
    {
        /// <summary>
        /// 对话框以其他方式关闭
        /// </summary>
        None,
        /// <summary>
        /// 确认
        /// </summary>
        Confirm,
        /// <summary>
        /// 取消
        /// </summary>
        Cancel,
        /// <summary>
        /// 关闭
        /// </summary>
        Close
    }
}
