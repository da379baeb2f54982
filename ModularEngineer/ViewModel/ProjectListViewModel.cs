/*
 * Exposes the project list and the selected project for binding, with an eagerly created shared
 * Instance. The public constructor still allows separate instances. Both setters notify on every
 * assignment, and assigning ProjectData swaps the collection that bindings observe.
 */
using ModularEngineer.Data.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ModularEngineer.ViewModel
{
    public class ProjectListViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<ProjectDto> ProjectData
        {
            get { return _projectData; }
            set { _projectData = value; OnPropertyChanged(nameof(ProjectData)); }
        }
        public ProjectDto SelectProject
        {
            get { return _selectProject; }
            set { _selectProject = value; OnPropertyChanged(nameof(SelectProject)); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        ObservableCollection<ProjectDto> _projectData = new ObservableCollection<ProjectDto>();
        ProjectDto _selectProject = new ProjectDto();
        /// <summary>
        /// Created when the type is initialized. Like any instance, it starts with an empty
        /// collection and an empty, non-null selected project.
        /// </summary>
        public static ProjectListViewModel Instance { get; } = new ProjectListViewModel();

        public ProjectListViewModel() { }
    }
}
