using System.ComponentModel;

namespace MobileCrm
{
	/// <summary>
	/// List data source showing a tree as rows: the first node and its siblings, and below each
	/// expanded node its children. Expanding or collapsing a node (IsExpanded raised through
	/// INotifyPropertyChanged) inserts or removes the rows of its subtree.
	/// </summary>
	public class TreeModel : BindingList<ITreeNode>
	{
		public TreeModel(ITreeNode first)
		{
			int index = 0;
			InsertVisible(ref index, first);
		}

		void InsertVisible(ref int index, ITreeNode node)
		{
			for (; node != null; node = node.Sibling)
			{
				Insert(index++, node);
				var notify = node as INotifyPropertyChanged;
				if (notify != null)
				{
					notify.PropertyChanged -= OnNodeChanged;
					notify.PropertyChanged += OnNodeChanged;
				}
				if (node.IsExpanded)
					InsertVisible(ref index, node.Child);
			}
		}

		static int CountVisible(ITreeNode node)
		{
			int count = 0;
			for (; node != null; node = node.Sibling)
				count += 1 + (node.IsExpanded ? CountVisible(node.Child) : 0);
			return count;
		}

		void OnNodeChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "IsExpanded")
				return;
			var node = (ITreeNode)sender;
			int index = IndexOf(node);
			if (index < 0)
				return;
			if (node.IsExpanded)
			{
				index++;
				InsertVisible(ref index, node.Child);
			}
			else
			{
				// The children keep their own expanded state, so the rows below them are counted as shown.
				for (int n = CountVisible(node.Child); n > 0 && index + 1 < Count; n--)
				{
					var notify = this[index + 1] as INotifyPropertyChanged;
					if (notify != null)
						notify.PropertyChanged -= OnNodeChanged;
					RemoveAt(index + 1);
				}
			}
		}
	}
}
