/*
 * Reorders audio packets keyed by 16-bit sequence numbers unwrapped into a 64-bit count. Push
 * stores packets and resynchronizes on overflow or large jumps. TryPop releases packets in order,
 * reporting a gap as a successful pop with a null packet and the following packet as recovery
 * data. Depth adapts between 3 and 6 packets of 20 ms, and every member locks the dictionary.
 */
namespace Cydario.Core.Media;

public sealed class AudioJitterBuffer
{
	private readonly SortedDictionary<long, byte[]> _packets = [];
	private long? _latest, _next;
	private int _target = 3, _misses, _stable;
	private bool _buffering;
	public ushort? LastPoppedSequence { get; private set; }

	public int TargetMilliseconds { get { lock (_packets) return _target * 20; } }

	public void Push(ushort sequence, byte[] payload)
	{
		lock (_packets)
		{
			// Adds the signed 16-bit distance to the latest key: latest 65535 and sequence 2 give
			// 65535 + 3 = 65538.
			long unwrapped = unchecked(_latest is { } old ? old + unchecked((short)(sequence - (ushort)old)) : sequence);
			if (_next is { } next && unwrapped < next) return;
			if (_latest is not { } latest || unwrapped > latest) _latest = unwrapped;
			_packets.TryAdd(unwrapped, payload);
			// On overflow, or a jump of more than 15 past the next key, drops keys below latest −
			// target + 1 and restarts from the oldest kept key.
			if (_packets.Count > _target + 3 || (_next is { } current && unwrapped - current > 15))
			{
				long floor = _latest.Value - _target + 1;
				foreach (long late in _packets.Keys.TakeWhile(key => key < floor).ToArray()) _packets.Remove(late);
				_next = _packets.Keys.First();
				_misses = 0;
			}
		}
	}

	public bool TryPop(out byte[]? packet) { return TryPop(out packet, out _); }

	public bool TryPop(out byte[]? packet, out byte[]? recovery)
	{
		lock (_packets)
		{
			packet = null;
			recovery = null;
			if (_next is null || _buffering)
			{
				if (_packets.Count < _target) return false;
				_next = _packets.Keys.First();
				_buffering = false;
				_misses = 0;
			}
			if (_packets.Remove(_next.Value, out packet))
			{
				_misses = 0;
				if (++_stable >= 250) { _target = Math.Max(3, _target - 1); _stable = 0; }
			}
			else if (++_misses > 3)
			{
				_target = Math.Min(6, _target + 1);
				_stable = 0;
				_buffering = true;
				if (_packets.Count < _target) return false;
				_next = _packets.Keys.First();
				_packets.Remove(_next.Value, out packet);
				_misses = 0;
				_buffering = false;
			}
			if (packet is null) _packets.TryGetValue(_next.Value + 1, out recovery);
			LastPoppedSequence = (ushort)_next.Value;
			_next++;
			return true;
		}
	}
}
