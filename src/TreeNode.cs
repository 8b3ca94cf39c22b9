using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Robosync
{
    /// <summary>
    /// Checkable node of the restore tree. Every state change raises NodeChanged with the node's
    /// path, so the window can keep its selection list in step.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public ObservableCollection<TreeNode> Children { get; } = new ObservableCollection<TreeNode>();
        public TreeNode Parent { get; set; }

        private bool? _isChecked = false;
        private bool _isUpdatingFromChild;

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;

                // Don't allow indeterminate from user interaction or user override
                if (value == null && !_isUpdatingFromChild)
                    value = false; // Treat as simple toggle

                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                foreach (var child in Children)
                    child.SetIsChecked(value);

                // The parent is recomputed before this node raises NodeChanged, so listeners see
                // the ancestors' events first.
                Parent?.UpdateParent();
                OnNodeChanged(_isChecked, GetFullPath());
            }
        }

        /// <summary>
        /// Pushes the state down without recomputing the parent. Each node it touches still raises
        /// NodeChanged, so the listener sees every descendant change.
        /// </summary>
        private void SetIsChecked(bool? value)
        {
            if (_isChecked == value) return;
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));

            if (value.HasValue)
                foreach (var child in Children)
                    child.SetIsChecked(value);
            OnNodeChanged(_isChecked, GetFullPath());
        }

        public void UpdateParent()
        {
            // A leaf has no children to derive a state from and keeps its own.
            if (Children.Count == 0) return;

            bool? newState;
            if (Children.All(c => c.IsChecked == true))
                newState = true;
            else if (Children.All(c => c.IsChecked == false))
                newState = false;
            else
                newState = null;

            if (_isChecked != newState)
            {
                // This flag lets a null written back by the two-way binding through during the
                // notification, instead of it being turned into false.
                _isUpdatingFromChild = true;
                _isChecked = newState;
                OnPropertyChanged(nameof(IsChecked));
                _isUpdatingFromChild = false;
                Parent?.UpdateParent();
            }

            // Raised even when the state did not change, so listeners can get the same path and
            // state more than once.
            OnNodeChanged(_isChecked, GetFullPath());
        }

        /// <summary>
        /// Occurs when the IsChecked property changes.
        /// </summary>
        public event EventHandler<NodeChangedEventArgs> NodeChanged;

        /// <summary>
        /// Raises the NodeChanged event.
        /// </summary>
        protected virtual void OnNodeChanged(bool? isSelected, string FullPath)
        {
            NodeChanged?.Invoke(this, new NodeChangedEventArgs(isSelected, FullPath));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Joins the names from the root down with backslashes, and the root's name is the first
        /// segment, e.g. "Backup\html\css".
        /// </summary>
        private string GetFullPath()
        {
            if (Parent == null)
                return Name;
            return Parent.GetFullPath() + "\\" + Name;
        }
    }

    /// <summary>
    /// Provides data for the NodeChanged event.
    /// </summary>
    public class NodeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NodeChangedEventArgs"/> class.
        /// </summary>
        /// <param name="isSelected">The new value of the IsChecked property.</param>
        public NodeChangedEventArgs(bool? isSelected, string FullPath)
        {
            this.isSelected = isSelected;
            this.FullPath = FullPath;
        }

        /// <summary>
        /// Gets the new value of the IsChecked property.
        /// </summary>
        public bool? isSelected { get; }

        /// <summary>
        /// Gets the full path
        /// </summary>
        public string FullPath { get; }
    }
}
