/*
 * Holds analytics payloads in a fixed-capacity ring buffer that overwrites the oldest entry when
 * full and counts how many were overwritten. Dispatch snapshots and empties the buffer under the
 * lock, then sends the snapshot in batches through the caller's delegate, first adding an event
 * that reports the overwritten count. If a batch throws, the unsent rest is put back ahead of
 * newer entries, and whatever no longer fits is counted as overwritten. Save and Load persist live
 * entries, oldest first, to a versioned file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK
{
	public class PayloadsBuffer
	{
		private const string Version = "V2";

		/// <summary>
		/// Circular storage: _end is the next write slot, _size the live count, and the oldest live
		/// entry sits _size slots before _end, wrapping around.
		/// </summary>
		private Payload[] _buffer;
		private readonly object _lock = new object();
		private int _end;
		private int _size;
		/// <summary>
		/// Entries overwritten since the last dispatch, later reported as a separate event.
		/// </summary>
		private int _trimmed;

		public long LastTimestampPrevious { get; set; }
		public bool IsFull => _size == _buffer.Length;
		public int Capacity => _buffer.Length;

		private int Start => _size >= _end
			? _end - _size + _buffer.Length
			: _end - _size;

		public PayloadsBuffer(int capacity)
		{
			_buffer = new Payload[capacity];

			_end = 0;
			_size = 0;
			_trimmed = 0;
		}

		private void CopyTo(Payload[] buffer, int destinationIndex)
		{
			// Reads from oldest to newest; with capacity 4, _end 1 and _size 3, it starts at slot
			// 2 and reads slots 2, 3, 0.
			int index = (_size <= _end) ? _end - _size : _end - _size + _buffer.Length;
			for (int i = destinationIndex; i < _size + destinationIndex; ++i)
			{
				buffer[i] = _buffer[index];
				index = (index + 1) % _buffer.Length;
			}
		}

		public bool SetCapacity(int capacity)
		{
			lock (_lock)
			{
				// Shrinking below the live count would drop entries, so it is refused.
				if (capacity < _size)
					return false;

				var newBuffer = new Payload[capacity];
				CopyTo(newBuffer, 0);
				_buffer = newBuffer;
				// Entries now fill slots 0 to _size-1; if they fill the whole array, the next
				// write wraps to slot 0.
				_end = (_size == capacity) ? 0 : _size;
			}

			return true;
		}

		public void Add(Payload payload)
		{
			lock (_lock)
			{
				_buffer[_end] = payload;

				_end = (_end + 1) % _buffer.Length;
				// When full, the slot just written held the oldest entry, so the count stays and
				// the loss is recorded.
				if (_size == _buffer.Length)
					_trimmed++;
				else
					_size++;

				if (payload != null)
					LastTimestampPrevious = payload.Timestamp;
			}
		}

		public void Dispatch(long sessionId, int batchSize, int? newCapacity, Action<List<Payload>> dispatcher)
		{
			if (_size == 0)
				return;

			if (batchSize > 20)
				batchSize = 20;

			Payload[] buffer;
			int trimmed;
			lock (_lock)
			{
				// Slot 0 is kept for the trim event; live entries follow, oldest first.
				buffer = new Payload[_size + 1];
				trimmed = _trimmed;

				CopyTo(buffer, 1);

				if (newCapacity != null)
					_buffer = new Payload[newCapacity.Value];

				_end = 0;
				_size = 0;
				_trimmed = 0;
			}

			int i = (trimmed <= 0) ? 1 : 0;
			if (i == 0)
			{
				buffer[0] = new Payload(sessionId, UsageEventCategory.Features, "GATrimEvents", null, null,
					trimmed.ToString()
					, ts: LastTimestampPrevious);
			}

			var dispatched = new List<Payload>();
			while (i < buffer.Length)
			{
				// Adds entries while under the batch size and a 16384-character budget (query
				// length plus 2 each); an oversize first entry is still sent alone. With
				// 8000-character queries, two fit (16004) and the third (24006) waits for the next
				// batch.
				for (int uriLength = 0, j = i; j < buffer.Length && (dispatched.Count < batchSize && uriLength < 16384); ++j)
				{
					uriLength += (buffer[j].ToUriQuery().Length + 2);
					if (uriLength <= 16384 || dispatched.Count == 0)
						dispatched.Add(buffer[j]);
				}

				try
				{
					dispatcher.Invoke(dispatched);
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLine("Failed to dispatch payload to analytics service. Exception: " + e);
					// Stops at the first failure, leaving i on the first unsent entry.
					break;
				}

				i += dispatched.Count;
				dispatched.Clear();
			}

			if (i < buffer.Length)
			{
				lock (_lock)
				{
					// The trim event itself was not sent, so its count is restored.
					if (i == 0)
						_trimmed += trimmed;

					int j = buffer.Length - 1;
					int first = Math.Max(i, 1);
					// Writes backward from the slot before the current oldest entry, newest unsent
					// first, so old payloads end up ahead of ones added since the reset.
					int index = _end - _size - 1;
					if (index < 0)
						index += _buffer.Length;

					while (_size < _buffer.Length && j >= first)
					{
						_buffer[index--] = buffer[j--];
						if (index == -1)
							index = _buffer.Length - 1;

						_size++;
					}

					// Unsent payloads from first to j did not fit back in; they become trimmed.
					_trimmed += j - first + 1;
				}
			}
		}

		public void Load(string file)
		{
			lock (_lock)
			{
				try
				{
					if (!Configuration.Instance.FileExists(file))
						return;

					using (Stream fileStream = Configuration.Instance.OpenFile(file, FileMode.Open))
					using (var reader = new StreamReader(fileStream))
					{
						// Add re-enters the same lock, which Monitor allows; entries past capacity
						// count as overwritten.
						if (reader.ReadLine() == Version)
							while (reader.Peek() != -1)
								Add(Payload.Load(reader));
					}

					Configuration.Instance.DeleteFile(file);
				}
				finally
				{
					// Cleared even on failure, so the value Add set while loading does not
					// survive.
					LastTimestampPrevious = 0;
				}
			}
		}

		public void Save(string file)
		{
			lock (_lock)
			{
				// An empty buffer leaves no file behind.
				if (_size == 0)
				{
					if (Configuration.Instance.FileExists(file))
						Configuration.Instance.DeleteFile(file);
					return;
				}

				using (Stream fileStream = Configuration.Instance.OpenFile(file, FileMode.Create))
				using (var writer = new StreamWriter(fileStream))
				{
					writer.WriteLine(Version);
					int index = _end - _size;
					if (index < 0)
						index += _buffer.Length;

					for (int i = 0; i < _size; ++i)
					{
						_buffer[index].Save(writer);
						index = (index + 1) % _buffer.Length;
					}
				}
			}
		}
	}
}
