namespace MobileCrm
{
	/// <summary>
	/// A node of a tree shown in a list: its first child, its next sibling and whether its
	/// children are shown.
	/// </summary>
	public interface ITreeNode
	{
		ITreeNode Child { get; }
		ITreeNode Sibling { get; }
		bool IsExpanded { get; set; }
	}
}
