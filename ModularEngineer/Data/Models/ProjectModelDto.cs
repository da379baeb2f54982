/*
 * A model-list row that the list binds to directly. ModelName, Status, LightweightProgress,
 * ErrMsg, LastModificationTime and Selected each keep a backing field and call OnPropertyChanged
 * from their setter, so a refresh can update an existing row in place. The remaining
 * auto-properties raise nothing when changed.
 */
using System;
using System.ComponentModel;

namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// Project model row of the model list; filled from ProjectModel by Select. The properties the
    /// list refreshes in place raise PropertyChanged, the others update the UI only on rebind.
    /// </summary>
    public class ProjectModelDto : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string OriginalName { get; set; } = string.Empty;
        public string OriginalFilePath { get; set; } = string.Empty;
        public string ConvertType { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        public string ConfigJson { get; set; } = string.Empty;
        public string LightweightName { get; set; } = string.Empty;
        public double ModelSize { get; set; }
        public DateTime? UploadTime { get; set; }
        /// <summary>
        /// Holds ProjectModel.LightweightType: 1 for local conversion, 2
        /// (LightweightType.InProgress) for a file uploaded to the conversion station.
        /// </summary>
        public int LightweightType { get; set; }
        public bool IsPay { get; set; }
        public int ShowCount { get; set; }

        /// <summary>
        /// Unlike the string auto-properties above, this starts null, so ModelName reads null until
        /// it is assigned.
        /// </summary>
        private string _modelName;
        public string ModelName
        {
            get => _modelName;
            set
            {
                // The equality check means assigning the current value raises nothing; a refresh
                // that rewrites unchanged values causes no rebinding.
                if (_modelName != value)
                {
                    _modelName = value;
                    OnPropertyChanged(nameof(ModelName));
                }
            }
        }

        private int _status;
        public int Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    // Status carries ProjectModel.Status, where 0 is waiting, 100 is done and
                    // below 0 is failed.
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        private double _lightweightProgress;
        public double LightweightProgress
        {
            get => _lightweightProgress;
            set
            {
                // The doubles are compared exactly, so even a tiny step such as 42.0 to 42.01
                // raises a notice.
                if (_lightweightProgress != value)
                {
                    _lightweightProgress = value;
                    OnPropertyChanged(nameof(LightweightProgress));
                }
            }
        }

        private string _errMsg = string.Empty;
        public string ErrMsg
        {
            get => _errMsg;
            set
            {
                if (_errMsg != value)
                {
                    _errMsg = value;
                    OnPropertyChanged(nameof(ErrMsg));
                }
            }
        }

        private DateTime? _lastModificationTime;
        public DateTime? LastModificationTime
        {
            get => _lastModificationTime;
            set
            {
                // Nullable comparison: null to null raises nothing, while null to a time or a time
                // to null does raise.
                if (_lastModificationTime != value)
                {
                    _lastModificationTime = value;
                    OnPropertyChanged(nameof(LastModificationTime));
                }
            }
        }

        // 界面交互属性 - 必须支持属性变更通知
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged(nameof(Selected));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters pass nameof explicitly. A call without an argument would get the calling
        /// member's name from CallerMemberName.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // With no subscribers, PropertyChanged is null and the call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
