using System.Collections.ObjectModel;
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
    /// <summary>
    /// An account grid with the leaf tree beside it: the tree is built from the host's leaf paths,
    /// filtered by the tree search text and marks the branch of the selected account.
    /// </summary>
    public class PasswordsTreeViewModel<RowClass> : RSDataGridViewModel<RowClass> where RowClass : IdRow
    {
        private ObservableCollection<AccountNode> tree = new ObservableCollection<AccountNode>();
        public ObservableCollection<AccountNode> Tree
        {
            get { return tree; }
            set { SetProperty(ref tree, value); }
        }

        private double treeViewWidth = 200;
        public double TreeViewWidth
        {
            get { return treeViewWidth; }
            set { SetProperty(ref treeViewWidth, value); }
        }

        private string treeSearchText = "";
        public string TreeSearchText
        {
            get { return treeSearchText; }
            set { SetProperty(ref treeSearchText, value); }
        }

        private bool showHiddenAccounts = false;
        public bool ShowHiddenAccounts
        {
            get { return showHiddenAccounts; }
            set { SetProperty(ref showHiddenAccounts, value); }
        }

        /// <summary>
        /// Rebuilds the tree under one root from the leaf paths; a node's Path is the (unescaped)
        /// leaf path up to and including its own name, so an account is on a node's branch when its leaf starts
        /// with that Path. Expansion and selection of nodes that are still there are kept.
        /// </summary>
        public void ComputeTree(List<RESTData.AccountLeaf> leafs)
        {
            var before = Flatten(Tree).GroupBy(node => node.Path).ToDictionary(group => group.Key, group => group.First());

            var root = new RootNode { Name = "All", IsExpanded = true };
            var nodes = new Dictionary<string, AccountNode> { [""] = root };

            foreach (var leaf in leafs ?? new List<RESTData.AccountLeaf>())
            {
                AccountNode parent = root;
                string nodePath = "";
                foreach (var name in SplitLeafPath(leaf?.Path ?? ""))
                {
                    nodePath = nodePath == "" ? name : nodePath + "." + name;
                    if (!nodes.TryGetValue(nodePath, out var node))
                    {
                        node = new AccountNode { Name = name, Path = nodePath, ParentPath = parent.Path };
                        if (before.TryGetValue(nodePath, out var old))
                        {
                            node.UserExpanded = old.UserExpanded;
                            node.IsExpanded = old.UserExpanded;
                            node.IsSelected = old.IsSelected;
                        }
                        nodes[nodePath] = node;
                        parent.Children.Add(node);
                    }
                    parent = node;
                }
            }

            if (before.TryGetValue("", out var oldRoot))
            {
                root.IsSelected = oldRoot.IsSelected;
            }

            Tree = new ObservableCollection<AccountNode> { root };
            FilterTree();
        }

        /// <summary>
        /// The names along a leaf path: dot-separated, a dot inside a name escaped as "\." (the
        /// vault grid unescapes leaves the same way before it compares them with a node's Path).
        /// </summary>
        private static IEnumerable<string> SplitLeafPath(string path)
        {
            return System.Text.RegularExpressions.Regex.Split(path, @"(?<!\\)\.")
                .Where(part => part != "")
                .Select(part => part.Replace(@"\.", "."));
        }

        /// <summary>
        /// Marks the nodes on the branch of the given leaf; an empty leaf clears the marks.
        /// </summary>
        public void MarkLeaf(string leaf)
        {
            foreach (var node in Flatten(Tree))
            {
                node.IsCorresponding = !string.IsNullOrEmpty(leaf) && !node.IsRoot && leaf.StartsWith(node.Path);
            }
        }

        /// <summary>
        /// Shows the nodes whose path contains one of the words of the tree search text, with their
        /// parents; an empty search shows every node.
        /// </summary>
        public void FilterTree()
        {
            var search = (TreeSearchText ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            foreach (var node in Tree)
            {
                node.IsPathSearchMatch(search);
            }
        }

        private static IEnumerable<AccountNode> Flatten(IEnumerable<AccountNode> nodes)
        {
            return nodes.SelectMany(node => Flatten(node.Children).Prepend(node));
        }
    }
}
