namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// One change of a Graph delta page: an item to create or update, or (with only its id) a removal.
	/// </summary>
	public class GraphItemChange<T> where T : Microsoft.Graph.Models.Entity
	{
		public GraphItemChange(string removedId)
		{
			Id = removedId;
			ChangeType = GraphChangeType.Delete;
		}

		public GraphItemChange(T item, GraphChangeType changeType)
		{
			Item = item;
			Id = item.Id;
			ChangeType = changeType;
		}

		public string Id { get; private set; }
		public T Item { get; private set; }
		public GraphChangeType ChangeType { get; private set; }
	}
}
