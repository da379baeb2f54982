using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ModularEngineer.Controls;

/// <summary>
/// ToastMessage.xaml 的交互逻辑
/// 调用PlayAsync执行动画和定时关闭，关闭可以隐藏ToastMessage
/// </summary>
public partial class ToastMessage : UserControl
{
    #region 字段
    // 动画时长（毫秒）
    private readonly int _durationMs;
    // 是否正在执行关闭动画
    private bool _isClosing;
    // 取消令牌源，用于提前关闭
    private CancellationTokenSource? _cancellationTokenSource;
    #endregion

    #region 构造函数与初始化
    /// <summary>
    /// 初始化消息提示控件
    /// </summary>
    /// <param name="msg">显示的消息内容</param>
    /// <param name="durationMs">显示持续时长（毫秒）</param>
    public ToastMessage(string msg, int durationMs = 2000)
    {
        // InitializeComponent must run first so that MessageText and RootBorder exist before they
        // are set.
        InitializeComponent();
        // 设置消息内容
        MessageText.Text = msg;
        _durationMs = durationMs;

        // 初始状态：透明
        RootBorder.Opacity = 0;
        // One token source per toast. Cancelling it from the close button stops the timer in
        // PlayAsync, so the close runs once.
        _cancellationTokenSource = new CancellationTokenSource();
    }
    #endregion

    #region 公共方法
    /// <summary>
    /// 播放消息动画并自动关闭
    /// </summary>
    /// <returns>异步任务</returns>
    public async Task PlayAsync()
    {
        // 强制刷新布局，确保尺寸基准统一
        UpdateLayout();

        // The start values are set again here so that a toast played after the constructor still
        // starts hidden and 16 below its final spot.
        RootBorder.Opacity = 0;
        // 只有 RenderTransform 是 TranslateTransform 时才修改
        if (RootBorder.RenderTransform is TranslateTransform tt) tt.Y = 16;

        // 入场动画
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        RootBorder.BeginAnimation(OpacityProperty, fadeIn);
        // 只有 RenderTransform 是 TranslateTransform 时才应用动画
        if (RootBorder.RenderTransform is TranslateTransform ty)
        {
            var slideUp = new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            ty.BeginAnimation(TranslateTransform.YProperty, slideUp);
        }

        try
        {
            // Ends with TaskCanceledException when the close button cancels the token. The catch
            // below absorbs it and waits out the 180 ms fade-out the button path runs itself.
            await Task.Delay(_durationMs, _cancellationTokenSource.Token);
            // Checked again after the wait because the close button may have started the fade-out
            // during the delay.
            if (!_isClosing)
            {
                _isClosing = true;
                await FadeOutAndClose();
            }
        }
        catch (TaskCanceledException)
        {
            await Task.Delay(180);
        }
    }
    #endregion
    #region 按钮事件
    /// <summary>
    /// 关闭按钮点击事件
    /// </summary>
    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Both the button and the timer set _isClosing before fading, so only the first one runs
        // FadeOutAndClose.
        if (_isClosing) return;
        _isClosing = true;

        _cancellationTokenSource.Cancel();
        await FadeOutAndClose();
    }
    #endregion
    #region 私有辅助方法
    /// <summary>
    /// 执行退出动画并完成关闭
    /// </summary>
    private async Task FadeOutAndClose()
    {
        // 退出动画
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        RootBorder.BeginAnimation(OpacityProperty, fadeOut);
        // 只有 RenderTransform 是 TranslateTransform 时才应用动画
        if (RootBorder.RenderTransform is TranslateTransform ty)
        {
            var moveUp = new DoubleAnimation(0, -12, TimeSpan.FromMilliseconds(180))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            ty.BeginAnimation(TranslateTransform.YProperty, moveUp);
        }

        // Waits 180 ms, the same length as both exit animations, so callers awaiting PlayAsync
        // resume only after the toast is fully faded.
        await Task.Delay(180); // 等待动画完成
    }
    #endregion
}
