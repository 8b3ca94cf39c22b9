/*
 * Holds one folder in a tri-state checkbox tree and keeps check marks consistent in both
 * directions. Setting IsChecked pushes the value down to every real child, and the parent then
 * recomputes its own state from its children, up to the root. Children named "Laden..." are
 * dummies, and both propagation and selection skip them. GetSelectedPaths walks the tree and
 * returns the smallest set of fully checked folder paths.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Robosync
{
    public class FolderNode : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public ObservableCollection<FolderNode> Children { get; } = new ObservableCollection<FolderNode>();
        public FolderNode Parent { get; set; }

        private bool _isUpdatingFromChild;

        public bool IsDummy => Name == "Laden...";
        public bool HasDummyChild => Children.Count == 1 && Children[0].IsDummy;

        private bool? _isChecked = false;
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;

                // A null set from outside, such as clicking an indeterminate box, becomes true, so
                // the click checks the whole subtree; only UpdateFromChild leaves a null in place.
                if (value == null && !_isUpdatingFromChild)
                    value = true;

                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                if (value.HasValue)
                    foreach (var child in Children)
                        if (!child.IsDummy)
                            child.SetIsChecked(value.Value);

                Parent?.UpdateFromChild();
            }
        }

        /// <summary>
        /// Sets the subtree without calling UpdateFromChild, because the public setter updates the
        /// ancestors once after the whole subtree has been set.
        /// </summary>
        private void SetIsChecked(bool? value)
        {
            if (_isChecked == value) return;
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
            if (value.HasValue)
                foreach (var child in Children)
                    if (!child.IsDummy)
                        child.SetIsChecked(value);
        }

        private void UpdateFromChild()
        {
            // Dummies are ignored, so a folder whose only child is the dummy keeps its own state.
            var realChildren = Children.Where(c => !c.IsDummy).ToList();
            if (realChildren.Count == 0) return;

            bool? newState;
            // Example: children true and false give null, while two true children give true.
            if (realChildren.All(c => c.IsChecked == true))
                newState = true;
            else if (realChildren.All(c => c.IsChecked == false))
                newState = false;
            else
                newState = null;

            if (_isChecked != newState)
            {
                _isUpdatingFromChild = true;
                _isChecked = newState;
                OnPropertyChanged(nameof(IsChecked));
                _isUpdatingFromChild = false;
                Parent?.UpdateFromChild();
            }
        }

        public void AddChild(FolderNode child)
        {
            child.Parent = this;
            // A child added under a checked folder starts checked; the value is written to the
            // field, so no event fires and nothing propagates.
            if (_isChecked == true)
                child._isChecked = true;
            Children.Add(child);
        }

        public List<string> GetSelectedPaths()
        {
            var result = new List<string>();
            CollectSelected(result);
            return result;
        }

        private void CollectSelected(List<string> result)
        {
            // A checked folder adds its own path and stops, so its descendants are not listed
            // separately. Unchecked folders add nothing, and a checked node with a null FullPath
            // adds nothing and is not descended into.
            if (IsChecked == true && FullPath != null)
            {
                result.Add(FullPath);
                return;
            }
            if (IsChecked == null)
                foreach (var child in Children)
                    if (!child.IsDummy)
                        child.CollectSelected(result);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
