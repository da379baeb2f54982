/*
 * Holds the data for one circle used while a rule runs: an Id, effect name, colour string, radius,
 * rate and a list of centre coordinates. Only IsNewlyAdded raises a change notice, so a binding
 * sees later changes to that flag but not to the other properties, which are plain
 * auto-properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// 规则执行中圈的数据模型
    /// </summary>
    public class CircleExpansionModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 对象ID
        /// </summary>
        public string Id { get; set; }


        private bool _isNewlyAdded;

        public bool IsNewlyAdded
        {
            get => _isNewlyAdded;
            set
            {
                // Assigning the value the flag already has raises no notification.
                if (_isNewlyAdded != value)
                {
                    _isNewlyAdded = value;
                    OnPropertyChanged(nameof(IsNewlyAdded));
                }
            }
        }



        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }



        /// <summary>
        /// 特效类型名称
        /// </summary>
        public string EffectName { get; set; } = string.Empty;

        /// <summary>
        /// 颜色
        /// </summary>
        public string Color { get; set; } = string.Empty;

        /// <summary>
        /// 碰撞半径
        /// </summary>
        public double Range { get; set; } = 10; // 默认值 10

        /// <summary>
        /// 特效渲染速率
        /// </summary>
        public double Rate { get; set; } = 1; // 默认值 1

        /// <summary>
        /// 中心点所在的位置集合
        /// </summary>
        public List<double> CenterPoint { get; set; } = new List<double>();
    }
}
