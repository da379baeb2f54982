/*
 * Exposes the current language code and a localized Rename string for WPF binding, and raises
 * PropertyChanged so that bound controls update.
 */
using System.ComponentModel;
using System.Windows;

namespace ModularEngineer.Common;

public class LocalizationService : INotifyPropertyChanged
{
    private string _currentLanguage = "zh";

    public static LocalizationService? Instance
    {
        // Looks up the shared instance in application resources under the key
        // "LocalizationService"; null when that resource is absent or of another type.
        get { return Application.Current.TryFindResource("LocalizationService") as LocalizationService;}
    }

    //语言切换
    public string Rename
    {
        get
        {
            return this.GetString("Language.Rename");
        }
    }

    // 当前选中的语言代码 ("zh" 或 "en")
    public string CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            // Setting the same value again raises nothing, and Rename is not re-notified here;
            // Refresh does that once the resource text changes.
            if (_currentLanguage != value)
            {
                _currentLanguage = value;
                OnPropertyChanged(nameof(CurrentLanguage));
                OnPropertyChanged(nameof(IsSimplifiedChinese));

            }
        }
    }

    // 便捷属性：是否简体中文
    public bool IsSimplifiedChinese => _currentLanguage == "zh";

    private string GetString(string key)
    {
        // Falls back to the key itself, so a missing resource shows "Language.Rename" rather than
        // null.
        return Application.Current.TryFindResource(key) as string ?? key;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;

    // 添加这个方法来强制刷新
    public void Refresh()
    {
        // 触发所有属性变更通知
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rename)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSimplifiedChinese)));
        // LanguageChanged is raised only here, never by the CurrentLanguage setter.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
