/*
 * Exposes a window of another stream that starts at a fixed offset and has its own length and
 * position. Reads and writes are forwarded, so callers work in offsets relative to the window. The
 * inner stream is moved only when Position is set, so set it before the first read.
 */
using System;
using System.IO;
using System.Linq;

namespace DmgMounter
{
	internal class SubStream : Stream
	{
		private readonly Stream _inner;
		private readonly bool _leaveOpen;
		private readonly long _offset;
		private long _size;
		private long _position;

		/// <summary>
		/// This overload leaves the inner stream open on dispose.
		/// </summary>
		public SubStream(Stream inner, long offset, long size)
			: this(inner, offset, size, true) { }

		public SubStream(Stream inner, long offset, long size, bool leaveOpen)
		{
			_inner = inner;
			_offset = offset;
			_size = size;
			_leaveOpen = leaveOpen;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (!_leaveOpen) _inner.Dispose();
		}

		public override bool CanRead => _inner.CanRead;
		public override bool CanSeek => _inner.CanSeek;
		public override bool CanWrite => _inner.CanWrite;

		public override long Length => _size;

		public override void Flush()
		{
			_inner.Flush();
		}

		public override long Position
		{
			get
			{
				return _position;
			}
			set
			{
				if (_position < 0 || _position > _size) throw new ArgumentException();
				_position = value;
				// With window offset 0x8000, setting Position 0x10 moves the inner stream to
				// 0x8010.
				_inner.Position = _offset + _position;
			}
		}

		public override void SetLength(long value)
		{
			// Resizes the inner stream to offset + value, so the window still ends where the inner
			// stream ends.
			_inner.SetLength(_offset + value);
			_size = value;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin: Position = offset; break;
				// End is relative to the window's size, not the inner stream's length.
				case SeekOrigin.End: Position = _size + offset; break;
				case SeekOrigin.Current: Position = Position + offset; break;
				default: throw new ArgumentException();
			}
			return Position;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Clamps count to what remains in the window: size 100, position 90 and count 20 give
			// 10, and at or past the end 0.
			count = (int)Math.Max(0, Math.Min(_position + count, _size) - _position);
			var read = _inner.Read(buffer, offset, count);
			_position += read;
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			count = (int)Math.Max(0, Math.Min(_position + count, _size) - _position);
			_inner.Write(buffer, offset, count);
			_position += count;
		}
	}
}
