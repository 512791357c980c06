/*
 * Reassembles H.264 NAL units from RTP packets into one Annex B byte stream per RTP timestamp. The
 * first packet that passes the header checks fixes the accepted SSRC, and also the payload type if
 * none was given. Push keeps the newest sequence number, the active timestamp and the damage and
 * open-fragment flags between calls. It appends single NAL, STAP-A (type 24) and FU-A (type 28)
 * payloads after 4-byte start codes. On a marker-bit packet it returns the buffer only if it is
 * intact, and otherwise raises FrameLost.
 */
using System.Buffers.Binary;

namespace Cydario.Core.Media;

/// Converts inbound RTP packets into framebuffer payloads of H.264 NAL units.
public sealed class H264RtpAssembler(byte? payloadType = null)
{
    private static readonly byte[] StartCode = [0, 0, 0, 1];

    private readonly MemoryStream _frame = new();
    private uint? _timestamp;
    private ushort? _sequence;
    private bool _damaged;
    private bool _fragment;
    private uint? _ssrc;
    private byte? _payloadType = payloadType;
    private long _rejectedPackets;

    /// Raised when an RTP discontinuity could affect reference frames.
    public event Action? FrameLost;

    /// Packets whose RTP identity belongs to no admitted media description.
    public long RejectedPackets => Interlocked.Read(ref _rejectedPackets);

    /// Returns a complete framebuffer payload when the current frame has a valid last-packet boundary.
    public (uint Stamp, byte[] Frame)? Push(ReadOnlySpan<byte> packet)
    {
        // Rejects packets that are shorter than the fixed 12-byte header or whose version is not
        // 2. It also rejects a second byte of 192–223, the range RTCP packet types occupy when
        // they share the port. A payload type other than the pinned one is rejected too.
        if (packet.Length < 12 || packet[0] >> 6 != 2 || packet[1] is >= 192 and <= 223 ||
            _payloadType is { } expected && (packet[1] & 0x7f) != expected)
        {
            Interlocked.Increment(ref _rejectedPackets);
            return null;
        }

        uint ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);
        if (_ssrc is { } admitted && admitted != ssrc)
        {
            Interlocked.Increment(ref _rejectedPackets);
            return null;
        }

        // The low nibble is the CSRC count, at 4 bytes each. With the extension bit set, the
        // 4-byte extension header plus its length in 32-bit words is skipped. For example, CC=2
        // with extension length 3 gives 12+8+4+12=36.
        int offset = 12 + ((packet[0] & 0x0f) * 4);
        // These truncation returns do not count toward RejectedPackets.
        if (packet.Length < offset) return null;
        if ((packet[0] & 0x10) != 0)
        {
            if (packet.Length < offset + 4) return null;
            offset += 4 + BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]) * 4;
        }
        int length = packet.Length - offset;
        if ((packet[0] & 0x20) != 0)
        {
            byte padding = packet[^1];
            // The last byte counts itself among the padding bytes, so zero is malformed, and so is
            // a count that leaves no payload.
            if (padding == 0 || padding >= length)
            {
                Interlocked.Increment(ref _rejectedPackets);
                return null;
            }
            length -= padding;
        }
        if (length <= 0) return null;
        // Pinning happens only after every header check, so a malformed first packet cannot fix
        // the stream identity.
        _ssrc ??= ssrc;
        byte headerPayloadType = (byte)(packet[1] & 0x7f);
        _payloadType ??= headerPayloadType;

        uint timestamp = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        ushort sequence = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        // The difference is compared as a signed 16-bit value so that wraparound is handled. With
        // newest 65535, sequence 0 gives +1 and is kept. Sequence 65530 gives -5 and is dropped,
        // as is a duplicate.
        if (_sequence is { } newest && unchecked((short)(sequence - newest)) <= 0) return null;
        bool gap = _sequence is { } previous && unchecked((ushort)(previous + 1)) != sequence;
        // Loss is reported on any sequence gap. It is also reported when a new timestamp arrives
        // while bytes from an unterminated frame are still buffered.
        if (gap || (_timestamp is { } current && current != timestamp && _frame.Length > 0L))
            FrameLost?.Invoke();
        // A new timestamp discards the partial frame. A gap inside the same timestamp only marks
        // the frame damaged.
        if (_timestamp is not { } activeTimestamp || activeTimestamp != timestamp)
        {
            _frame.SetLength(0);
            _damaged = false;
            _fragment = false;
            _timestamp = timestamp;
        }
        else if (gap) _damaged = true;
        _sequence = sequence;

        var rtpPayload = packet.Slice(offset, length);
        int type = rtpPayload[0] & 0x1f;
        if (type is >= 1 and <= 23)
        {
            _frame.Write(StartCode);
            _frame.Write(rtpPayload);
        }
        else if (type == 24)
        {
            int cursor = 1;
            // Each STAP-A unit is preceded by a 2-byte big-endian size.
            while (cursor + 2 <= rtpPayload.Length) // RFC 6184 §5.7.1
            {
                ushort nalLength = BinaryPrimitives.ReadUInt16BigEndian(rtpPayload[cursor..]);
                cursor += 2;
                if (nalLength == 0 || cursor + nalLength > rtpPayload.Length)
                {
                    _damaged = true;
                    break;
                }
                _frame.Write(StartCode);
                _frame.Write(rtpPayload.Slice(cursor, nalLength));
                cursor += nalLength;
            }
            // Leftover bytes too short for a size field leave the cursor short of the end.
            if (cursor != rtpPayload.Length) _damaged = true;
        }
        else if (type == 28 && rtpPayload.Length >= 3)
        {
            byte indicator = rtpPayload[0], fragmentHeader = rtpPayload[1];
            // On the start fragment, the NAL header is rebuilt from the indicator's F/NRI bits and
            // the header's type. For example, 0x7C and 0x85 give 0x65.
            if ((fragmentHeader & 0x80) != 0) // RFC 6184 §5.8
            {
                _fragment = true;
                _frame.Write(StartCode);
                _frame.WriteByte((byte)((indicator & 0xe0) | (fragmentHeader & 0x1f)));
            }
            else if (!_fragment) _damaged = true;
            _frame.Write(rtpPayload[2..]);
            if ((fragmentHeader & 0x40) != 0) _fragment = false;
        }
        else _damaged = true;
        // Caps a frame at 8 MiB by dropping its bytes and marking it damaged.
        if (_frame.Length > 8 * 1024 * 1024)
        {
            _frame.SetLength(0);
            _damaged = true;
        }
        // Only the marker bit completes a frame.
        if ((packet[1] & 0x80) == 0) return null;
        (uint Stamp, byte[] Frame)? frame = _damaged || _fragment || _frame.Length <= 0L ? null : (timestamp, _frame.ToArray());
        if (frame is null) FrameLost?.Invoke();
        _frame.SetLength(0);
        // Clearing the timestamp makes the next packet start a fresh frame, even if it has the
        // same timestamp.
        _timestamp = null;
        return frame;
    }
}
