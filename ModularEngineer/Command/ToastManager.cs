/*
 * Stacks toast messages in a caller-supplied StackPanel. Show adds each toast to both the panel
 * and a list, re-spaces them, awaits its animation, then removes it and re-spaces again.
 */
using ModularEngineer.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ModularEngineer.Command;

public class ToastManager
{
    private readonly StackPanel _container;
    private readonly List<ToastMessage> _toasts = new List<ToastMessage>();
    private const double Spacing = 10;
    
    public ToastManager(StackPanel container)
    {
        _container = container;
    }
    
    /// <summary>
    /// Async void, so callers cannot await it, and several toasts can be on screen at once.
    /// </summary>
    public async void Show(string message, int durationMs = 2000)
    {

        // 创建新Toast
        var toast = new ToastMessage(message, durationMs);
        _container.Children.Add(toast);
        _toasts.Add(toast);
        
        // 调整所有Toast位置
        UpdatePositions();
        
        // 播放动画
        await toast.PlayAsync();
        
        // 播放完成后移除
        _container.Children.Remove(toast);
        _toasts.Remove(toast);
        
        // 重新调整位置
        UpdatePositions();
    }
    
    private void UpdatePositions()
    {
        for (int i = 0; i < _toasts.Count; i++)
        {
            var toast = _toasts[i];
            
            // The first toast gets no bottom margin and every later one gets 10, so three toasts
            // get 0, 10 and 10.
            toast.Margin = new Thickness(0, 0, 0, (i==0?0:Spacing));

        }
    }
}
