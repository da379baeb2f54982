/*
 * Keeps a stack of user controls for one WPF ContentControl, whose content tracks the stack's top.
 * Navigating pushes, going back pops, and removing a view rebuilds the stack without it.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace ModularEngineer.Common;

public class ViewNavigator
{
    private readonly ContentControl _container;
    private readonly Stack<UserControl> _history = new();

    public ViewNavigator(ContentControl container)
    {
        _container = container;
    }

    // 导航到新视图
    public void NavigateTo(UserControl view)
    {
        _history.Push(view);
        _container.Content = view;
    }

    // 返回上一个视图
    public bool GoBack()
    {
        // The first view is never popped; with fewer than two entries nothing changes and false is
        // returned.
        if (_history.Count > 1)
        {
            _history.Pop(); // 弹出当前视图
            _container.Content = _history.Peek(); // 显示上一个视图
            return true;
        }
        return false;
    }


    // 控制 视图 最后一个显示的是界面
    public void CloseCurrent()
    {
        GoBack();
    }

    // 移除指定视图
    public void RemoveView(UserControl viewToRemove)
    {
        // 检查视图是否在历史记录中
        if (!_history.Contains(viewToRemove))
            return;

        // 把栈转换成列表，方便移除
        var tempList = new List<UserControl>(_history);

        // 移除指定视图
        tempList.Remove(viewToRemove);
        // The list runs top-first, so reversing restores push order: stack C,B,A minus B pushes A,
        // then C. Only the topmost duplicate is removed.
        tempList.Reverse();

        // 重建栈
        _history.Clear();
        foreach (var view in tempList)
        {
            _history.Push(view);
        }

        // 更新显示内容
        _container.Content = _history.Count > 0 ? _history.Peek() : null;
    }

    // 获取当前视图
    public UserControl? CurrentView => _history.Count > 0 ? _history.Peek() : null;

    // 清空导航历史
    public void Clear()
    {
        _history.Clear();
        _container.Content = null;
    }

    // 获取导航历史数量
    public int HistoryCount => _history.Count;
}
