using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace CyvaNor.Terminal;

/// <summary>
/// Attributes for a character in the terminal buffer.
/// Includes interning support for memory efficiency.
/// </summary>
public class CharAttributes : IEquatable<CharAttributes>
{
	// Cache for interned attributes to reduce memory allocations
	private static readonly Dictionary<int, CharAttributes> _internCache = new();
	private static readonly object _internLock = new();
	/// <summary>
	/// Returned for the all-unset combination without using the cache or the lock.
	/// </summary>
	private static readonly CharAttributes _default = new();

	/// <summary>
	/// Color of the foreground.
	/// </summary>
	public Color? Foreground { get; set; }

	/// <summary>
	/// Color of the background.
	/// </summary>
	public Color? Background { get; set; }

	/// <summary>
	/// True if this character is bold.
	/// </summary>
	public bool Bold { get; set; }

	/// <summary>
	/// True if this character is italic.
	/// </summary>
	public bool Italic { get; set; }

	/// <summary>
	/// True if this character is underlined.
	/// </summary>
	public bool Underline { get; set; }

	/// <summary>
	/// True if foreground and background should be reversed.
	/// </summary>
	public bool Reverse { get; set; }

	/// <summary>
	/// Returns an interned version of these attributes.
	/// Reduces memory usage for repeated attribute combinations.
	/// </summary>
	public CharAttributes GetInterned()
	{
		// Quick check for default attributes
		if (!Foreground.HasValue && !Background.HasValue && !Bold && !Italic && !Underline && !Reverse)
			return _default;

		var hash = GetHashCode();
		lock (_internLock)
		{
			// Different sets can share a hash, so Equals confirms the match. An unequal set with
			// the same hash falls through and replaces that slot.
			if (_internCache.TryGetValue(hash, out var cached) && cached.Equals(this))
				return cached;

			// Clear the cache if it grows too large (simple memory management)
			if (_internCache.Count > 1000)
			{
				_internCache.Clear();
			}

			// A clone is cached so later changes to this instance do not alter the stored copy.
			// The returned object is shared by every caller interning an equal set.
			var interned = Clone();
			_internCache[hash] = interned;
			return interned;
		}
	}

	/// <summary>
	/// Creates a copy of these attributes.
	/// </summary>
	public CharAttributes Clone()
	{
		return new CharAttributes
		{
			Foreground = Foreground,
			Background = Background,
			Bold = Bold,
			Italic = Italic,
			Underline = Underline,
			Reverse = Reverse
		};
	}

	/// <summary>
	/// Determines whether these attributes equal another instance.
	/// </summary>
	public bool Equals(CharAttributes? other)
	{
		if (other == null)
			return false;

		return Foreground == other.Foreground &&
			   Background == other.Background &&
			   Bold == other.Bold &&
			   Italic == other.Italic &&
			   Underline == other.Underline &&
			   Reverse == other.Reverse;
	}

	public override bool Equals(object? obj) => Equals(obj as CharAttributes);

	public override int GetHashCode() => HashCode.Combine(Foreground, Background, Bold, Italic, Underline, Reverse);
}
