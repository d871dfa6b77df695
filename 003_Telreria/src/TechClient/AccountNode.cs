/*
 * Models one node of an account tree for a bindable tree view, with UI flags that raise change
 * notifications. IsPathSearchMatch recurses through the tree to mark matches and expand their
 * ancestors, and FlattenExpanded recurses to collect the paths of expanded nodes.
 */
using System.Collections.ObjectModel;

namespace Telreria.TechClient
{
    public class AccountNode : ViewModelBase
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string ParentPath { get; set; } = "";
        public ObservableCollection<AccountNode> Children { get; set; } = new ObservableCollection<AccountNode>();

        public bool IsRoot { get; set; } = false;
        public bool IsPrimary { get; set; } = false;
        public bool IsLeafy => Children.Count == 0;

        private bool isExpanded = false;
        public bool IsExpanded { get => isExpanded; set => SetProperty(ref isExpanded, value); }
        private bool userExpanded = false;
        public bool UserExpanded { get => userExpanded; set => SetProperty(ref userExpanded, value); }
        private bool isSelected = false;
        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
        private bool isFocused = false;
        public bool IsFocused { get => isFocused; set => SetProperty(ref isFocused, value); }
        private bool isSearchedFor = true;
        public bool IsSearchedFor { get => isSearchedFor; set => SetProperty(ref isSearchedFor, value); }
        private bool isCorresponding = false;
        public bool IsCorresponding { get => isCorresponding; set => SetProperty(ref isCorresponding, value); }

        public IEnumerable<string> FlattenExpanded()
        {
            // A collapsed node yields nothing and its subtree is skipped, so an expanded
            // grandchild under it is left out too.
            if (Children.Count == 0 || (!IsExpanded && !UserExpanded))
                return Enumerable.Empty<string>();

            // Child paths come before the node's own, and blank paths, such as the default empty
            // Path, are dropped.
            return Children
                .SelectMany(c => c.FlattenExpanded())
                .Append(Path)
                .Where(path => !string.IsNullOrWhiteSpace(path));
        }

        public bool IsPathSearchMatch(List<string> search)
        {
            IsSearchedFor = false;
            // Count rather than Any, so every child is visited and all descendants update their
            // flags even after a first match.
            if (0 < Children.Count(c => c.IsPathSearchMatch(search)))
                IsSearchedFor = true;
            bool emptySearch = search.Count == 0;
            if (emptySearch)
                IsSearchedFor = true;

            // A term matches as a case-insensitive substring, so the term "net" matches the path
            // "Corp/Network".
            if (!IsSearchedFor && search.Any(s => Path.Contains(s, StringComparison.CurrentCultureIgnoreCase)))
                IsSearchedFor = true;

            // An empty search matches everything but opens only user-expanded nodes and the root;
            // otherwise matching nodes and their ancestors open.
            IsExpanded = UserExpanded || IsRoot || (!emptySearch && IsSearchedFor);
            return IsSearchedFor;
        }
    }

    public class RootNode : AccountNode
    {
        public RootNode() : base()
        {
            IsRoot = true;
        }
    }
}
