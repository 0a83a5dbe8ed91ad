using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;

namespace Renvaren.Controls
{
	/// <summary>
	/// Work queued for the UI thread and run a few items per dispatcher turn, so a large form is
	/// built step by step and the window stays responsive.
	/// </summary>
	public class RenderQueue
	{
		readonly Queue<Action> m_queue = new Queue<Action>();
		readonly DispatcherQueue m_dispatcher;
		bool m_scheduled;

		public RenderQueue(DispatcherQueue dispatcher)
		{
			m_dispatcher = dispatcher;
		}

		public int BatchSize { get; set; } = 8;

		public void Enqueue(Action action)
		{
			m_queue.Enqueue(action);
			Schedule();
		}

		void Schedule()
		{
			if (m_scheduled || m_queue.Count == 0)
				return;
			m_scheduled = m_dispatcher.TryEnqueue(DispatcherQueuePriority.Low, RunBatch);
		}

		void RunBatch()
		{
			m_scheduled = false;
			for (int i = 0; i < BatchSize && m_queue.Count > 0; i++)
				m_queue.Dequeue()();
			Schedule();
		}
	}
}
