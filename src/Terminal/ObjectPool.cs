using System;
using System.Collections.Concurrent;

namespace CyvaNor.Terminal;

/// <summary>
/// Generic object pool for reducing GC pressure by reusing objects.
/// Thread-safe implementation with configurable pool size.
/// </summary>
internal sealed class ObjectPool<T> where T : class
{
	private readonly ConcurrentBag<T> _pool = new();
	private readonly Func<T> _factory;
	private readonly Func<T, bool> _reset;
	private readonly int _maxSize;

	/// <summary>
	/// Creates a new object pool.
	/// </summary>
	/// <param name="factory">Factory function to create new instances.</param>
	/// <param name="reset">Optional function to reset an instance before reuse. Return false to discard.</param>
	/// <param name="maxSize">Maximum number of instances to keep in the pool.</param>
	public ObjectPool(Func<T> factory, Func<T, bool> reset = null, int maxSize = 32)
	{
		_factory = factory ?? throw new ArgumentNullException(nameof(factory));
		_reset = reset ?? (_ => true);
		_maxSize = maxSize;
	}

	/// <summary>
	/// Rents an instance from the pool, or creates a new one if pool is empty.
	/// </summary>
	public T Rent()
	{
		// Pooled items were already reset when returned. Items made by the factory never pass
		// through reset.
		if (_pool.TryTake(out var item))
		{
			return item;
		}
		return _factory();
	}

	/// <summary>
	/// Returns an instance to the pool for reuse.
	/// </summary>
	public void Return(T item)
	{
		if (item == null)
			return;

		// Reset runs only when there is room, so a full pool discards items without resetting
		// them. Count and Add are separate steps, so concurrent returns can slightly exceed
		// maxSize.
		if (_pool.Count < _maxSize && _reset(item))
		{
			_pool.Add(item);
		}
	}
}
