/*
 * Splits 100 percent across a numbered list of levels, starting with four and allowing one to
 * twenty. Adding a level, removing the last one and editing any level all end in DistributeEvenly.
 * It rewrites every percentage to an equal share rounded to hundredths, then recomputes the status
 * text and asks WPF's CommandManager to re-query command state.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace ModularEngineer.ViewModel
{
    public class LevelSplitterViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<LevelSplitterItem> _levels = new ObservableCollection<LevelSplitterItem>();
        private string _statusMessage = "";

        public ObservableCollection<LevelSplitterItem> Levels
        {
            get => _levels;
            set { _levels = value; OnPropertyChanged(nameof(Levels)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        /// <summary>
        /// Recomputed from the current items on every read. It raises no change notice of its own.
        /// </summary>
        public double TotalPercentage => Levels.Sum(l => l.Percentage);

        public ICommand AddLevelCommand { get; }
        public ICommand RemoveLastLevelCommand { get; }

        public LevelSplitterViewModel()
        {
            AddLevelCommand = new RelayCommand(AddLevel, CanAddLevel);
            RemoveLastLevelCommand = new RelayCommand(RemoveLastLevel, CanRemoveLastLevel);
            // Levels are created at zero percent and only receive shares from DistributeEvenly, so
            // these two calls must stay in this order.
            InitializeDefaultLevels();
            DistributeEvenly();
        }

        private void InitializeDefaultLevels()
        {
            Levels.Clear();
            for (int i = 1; i <= 4; i++)
            {
                Levels.Add(new LevelSplitterItem { Level = i, LevelName = $"{i}级", Percentage = 0 });
            }
        }

        private void AddLevel()
        {
            int nextLevel = Levels.Count + 1;
            Levels.Add(new LevelSplitterItem
            {
                Level = nextLevel,
                LevelName = $"{nextLevel}级",
                Percentage = 0
            });
            DistributeEvenly();
        }

        private bool CanAddLevel() => Levels.Count < 20;

        private void RemoveLastLevel()
        {
            // Mirrors CanRemoveLastLevel, so a direct call never empties the list.
            if (Levels.Count > 1)
            {
                Levels.RemoveAt(Levels.Count - 1);

                // Renumbers from 1 so that Level keeps matching the item's position.
                for (int i = 0; i < Levels.Count; i++)
                {
                    Levels[i].Level = i + 1;
                }

                DistributeEvenly();
            }
        }

        private bool CanRemoveLastLevel() => Levels.Count > 1;

        public void DistributeEvenly()
        {
            if (Levels.Count == 0) return;

            // With 7 levels, exactShare is 14.2857..., each level is floored to 14.28 and the
            // floors sum to 99.96. The second loop then adds 0.01 to the first four levels,
            // leaving four at 14.29 and three at 14.28, for a total of 100.00.
            double exactShare = 100.0 / Levels.Count;
            double totalFloored = 0;

            for (int i = 0; i < Levels.Count; i++)
            {
                double floored = Math.Floor(exactShare * 100) / 100;
                Levels[i].Percentage = floored;
                totalFloored += floored;
            }

            double remainder = 100.0 - totalFloored;

            // The 0.005 threshold absorbs floating-point error in remainder. Each level gets at
            // most one extra hundredth, taken from the front of the list.
            for (int i = 0; i < Levels.Count && remainder > 0.005; i++)
            {
                if (Levels[i].Percentage < exactShare)
                {
                    Levels[i].Percentage += 0.01;
                    remainder -= 0.01;
                }
            }

            UpdateStatus();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The edited value is replaced, because the whole list is redistributed evenly whichever
        /// item changed.
        /// </summary>
        public void RecalculateAfterEdit(LevelSplitterItem changedItem)
        {
            DistributeEvenly();
        }

        private void UpdateStatus()
        {
            double total = TotalPercentage;

            // Tolerances absorb rounding: a total within 0.01 of 100 counts as full, and anything
            // below that shows the remaining share to two decimals.
            if (total > 100.001)
            {
                StatusMessage = "错误：超过100%";
            }
            else if (Math.Abs(total - 100.0) < 0.01)
            {
                StatusMessage = "已满额 100%";
            }
            else
            {
                StatusMessage = $"剩余 {100 - total:F2}% 可分配";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
