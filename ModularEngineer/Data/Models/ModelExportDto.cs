/*
 * Holds one model export record for data binding. It pairs plain identifying and descriptive
 * fields with properties the UI watches. Only ExportDate, Status, ExportFilePath, ErrMsg,
 * LastModificationTime, Selected and ModelName raise PropertyChanged. The auto-properties above
 * them change silently, so a bound view does not refresh when they are set.
 */
using System;
using System.ComponentModel;

namespace ModularEngineer.Data.Models
{
    public class ModelExportDto : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public int ModelId { get; set; }
        public DateTime? CreateTime { get; set; }
        public string ExportType { get; set; } = string.Empty;
        public int LightweightType { get; set; }
        public string OriginalFormat { get; set; } = string.Empty;
        public string ConvertUnit { get; set; } = string.Empty;
        public string OriginalName { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        public bool IsPay { get; set; }
        public string LightweightName { get; set; } = string.Empty;
        public double ModelSize { get; set; }
        private DateTime? _exportDate;
        public DateTime? ExportDate
        {
            get => _exportDate;
            set
            {
                // Each notifying setter compares before assigning, so writing an unchanged value
                // raises no event.
                if (_exportDate != value)
                {
                    _exportDate = value;
                    OnPropertyChanged(nameof(ExportDate));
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
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        private string _exportFilePath = string.Empty;
        public string ExportFilePath 
        { 
            get => _exportFilePath; 
            set 
            { 
                if (_exportFilePath != value)
                {
                    _exportFilePath = value;
                    OnPropertyChanged(nameof(ExportFilePath));
                }
            }
        }
        /// <summary>
        /// Starts empty, which the ErrorToStatus converters read as success; any non-empty text
        /// reads as failure there.
        /// </summary>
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
                if (_lastModificationTime != value)
                {
                    _lastModificationTime = value;
                    OnPropertyChanged(nameof(LastModificationTime));
                }
            }
        }


        // 界面交互属性 - 必须支持属性变更通知
        private bool _selected;
        /// <summary>
        /// Raises a change so that view state bound to it follows changes made from code.
        /// </summary>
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

        // 界面交互属性 - 必须支持属性变更通知
        private string _modelName;
        /// <summary>
        /// Unlike the other string members, starts as null rather than empty.
        /// </summary>
        public string ModelName
        {
            get => _modelName;
            set
            {
                if (_modelName != value)
                {
                    _modelName = value;
                    OnPropertyChanged(nameof(ModelName));
                }
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Callers pass nameof explicitly; CallerMemberName would supply the calling property's
        /// name if the argument were omitted. The ?. reads the event once, so a handler removed
        /// meanwhile causes no null call.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
