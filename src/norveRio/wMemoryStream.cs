/*
 * Wraps a MemoryStream as a binary buffer. Writes store little-endian integers, raw bytes and
 * UTF-8 strings, and reads consume them from the current position, returning false instead of
 * throwing when too few bytes remain. Byte arrays and strings carry a size prefix of one, two or
 * four bytes, written by writeVSize and parsed by readVSize. Reads and writes share the stream's
 * single position, so a write after a read lands at that position rather than at the end. A
 * receiver can read the complete items it holds and then call pull, which drops the consumed bytes
 * and keeps the unread tail.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace norveRio
{
	public class wMemoryStream : IDisposable
	{
		/// <summary>
		/// Every member works on this stream.
		/// </summary>
		MemoryStream stream;

		public wMemoryStream()
		{
			this.stream = new MemoryStream();
		}

		public wMemoryStream( MemoryStream memoryStream )
		{
			this.stream = memoryStream;
		}

		/// <summary>
		/// Views bytes from offset for size bytes without copying; a size of -1 means up to the end
		/// of the array. For example, a 10-byte array with offset 4 gives a 6-byte stream. The view
		/// is not writable and cannot grow, but its buffer is exposed, so data, memory and span
		/// still work.
		/// </summary>
		public wMemoryStream( byte[] bytes, int offset = 0, int size = -1 )
		{
			this.stream = new MemoryStream( bytes, offset, ( size != -1 ) ? size : ( bytes.Length - offset ), false, true );
		}

		public void Dispose()
		{
			this.stream?.Dispose();
		}

		/// <summary>
		/// Counts the unread bytes between the position and the length.
		/// </summary>
		public long available() { return this.stream.Length - this.stream.Position; }
		public long capacity() { return this.stream.Capacity; }
		public void clear() { this.stream.SetLength( 0 ); this.stream.Position = 0; }
		/// <summary>
		/// Returns the whole underlying array, which can be longer than size(). For a view, index 0
		/// is the start of the caller's array, not the view's offset.
		/// </summary>
		public byte[] data() { return this.stream.GetBuffer(); }
		public bool empty() { return ( this.stream.Length == 0 ); }
		/// <summary>
		/// A growable stream reaches full when its length equals its capacity; the next write then
		/// reallocates the buffer.
		/// </summary>
		public bool full() { return ( this.stream.Length == this.capacity() ); }

		/// <summary>
		/// Covers only the written bytes, from the stream's origin. It shares the buffer rather
		/// than copying it.
		/// </summary>
		public Memory<byte> memory()
		{
			this.stream.TryGetBuffer( out ArraySegment<byte> segment );
			return segment.AsMemory( 0, segment.Count );
		}

		public long pos() { return this.stream.Position; }

		/// <summary>
		/// Moves the unread tail to the front. For example, with length 10 and position 4, bytes 4
		/// to 9 move to 0 to 5, the length becomes 6 and the position becomes 0. When nothing is
		/// unread, the stream is emptied.
		/// </summary>
		public void pull()
		{
			long alloc = this.available();

			if( alloc <= 0 )
			{
				this.resize( 0 );
				return;
			}

			byte[] bytes = this.stream.GetBuffer();
			// The source and target ranges overlap here; Array.Copy handles this as if the source
			// were copied to a temporary array first.
			Array.Copy( bytes, (int) this.stream.Position, bytes, 0, (int) alloc );

			this.resize( alloc );
			this.seek( 0 );
		}

		public long remaining() { return this.capacity() - this.stream.Length; }

		/// <summary>
		/// Only grows the capacity and never shrinks it.
		/// </summary>
		public void reserve( long required )
		{
			if( required > this.stream.Capacity )
			{
				this.stream.Capacity = (int) required;
			}
		}

		/// <summary>
		/// Growth is zero-filled by MemoryStream, and the position is kept within the new length.
		/// </summary>
		public void resize( long count )
		{
			this.reserve( count );
			this.stream.SetLength( count );

			if( this.stream.Position > count )
			{
				this.stream.Position = count;
			}
		}

		/// <summary>
		/// Seeking to exactly Length, the end, is allowed; any position past it throws.
		/// </summary>
		public void seek( long pos )
		{
			if( pos > this.stream.Length )
			{
				throw new ArgumentOutOfRangeException( nameof( pos ) );
			}

			this.stream.Position = pos;
		}

		public long size() { return this.stream.Length; }

		public Span<byte> span()
		{
			this.stream.TryGetBuffer( out ArraySegment<byte> segment );
			return segment.AsSpan();
		}

		/// <summary>
		/// Works all-or-nothing: when fewer than size bytes remain, it returns false without
		/// reading, so the position is unchanged.
		/// </summary>
		public bool read( byte[] buffer, int offset, int size )
		{
			if( this.available() < size )
			{
				return false;
			}

			this.stream.Read( buffer, offset, size );
			return true;
		}

		public bool read( Span<byte> buffer )
		{
			if( this.available() < buffer.Length )
			{
				return false;
			}

			this.stream.Read( buffer );
			return true;
		}

		/// <summary>
		/// Any nonzero byte reads as true. On false, value stays false and the position is
		/// unchanged.
		/// </summary>
		public bool read( out bool value )
		{
			value = false;

			Span<byte> buffer = stackalloc byte[1];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = ( buffer[ 0 ] != 0 );
			return true;
		}

		public bool read( out sbyte value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[1];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = (sbyte) buffer[ 0 ];
			return true;
		}

		public bool read( out byte value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[1];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = buffer[ 0 ];
			return true;
		}

		/// <summary>
		/// Multi-byte values are little-endian, matching the write overloads. For example, the
		/// bytes 34 12 read as 0x1234.
		/// </summary>
		public bool read( out short value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[2];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = BinaryPrimitives.ReadInt16LittleEndian( buffer );
			return true;
		}

		public bool read( out ushort value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[2];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = BinaryPrimitives.ReadUInt16LittleEndian( buffer );
			return true;
		}

		public bool read( out int value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[4];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = BinaryPrimitives.ReadInt32LittleEndian( buffer );
			return true;
		}

		public bool read( out uint value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[4];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = BinaryPrimitives.ReadUInt32LittleEndian( buffer );
			return true;
		}

		public bool read( out long value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[8];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = BinaryPrimitives.ReadInt64LittleEndian( buffer );
			return true;
		}

		public bool read( out ulong value )
		{
			value = 0;

			Span<byte> buffer = stackalloc byte[8];
			if( !this.read( buffer ) )
			{
				return false;
			}

			value = BinaryPrimitives.ReadUInt64LittleEndian( buffer );
			return true;
		}

		/// <summary>
		/// Reads a size prefix and then that many bytes. maxSize is checked before allocating. If
		/// it returns false after the prefix was read, the position stays just past the prefix.
		/// </summary>
		public bool readBytes( out byte[] bytes, uint maxSize = uint.MaxValue )
		{
			bytes = Array.Empty<byte>();

			if( !this.readVSize( out uint size ) )
			{
				return false;
			}

			if( size > maxSize )
			{
				return false;
			}

			if( this.available() < size )
			{
				return false;
			}

			bytes = new byte[ size ];
			return this.read( bytes, 0, (int) size );
		}

		/// <summary>
		/// Same steps as readBytes, then decodes the bytes as UTF-8. An oversized or truncated
		/// string also leaves the prefix consumed.
		/// </summary>
		public bool readString( out string str, uint maxSize = uint.MaxValue )
		{
			str = "";

			if( !this.readVSize( out uint size ) )
			{
				return false;
			}

			if( size > maxSize )
			{
				return false;
			}

			if( this.available() < size )
			{
				return false;
			}

			byte[] bytes = new byte[ size ];
			if( !this.read( bytes, 0, (int) size ) )
			{
				return false;
			}

			str = Encoding.UTF8.GetString( bytes );
			return true;
		}

		/// <summary>
		/// The top bits of the first byte choose the width: 0 gives 1 byte with 7 bits, 10 gives 2
		/// bytes with 14 bits, and 11 gives 4 bytes with 30 bits, big-endian. For example, 81 2C
		/// decodes as ((0x81 &amp; 0x3F) &lt;&lt; 8) | 0x2C = 300.
		/// </summary>
		public bool readVSize( out uint size )
		{
			size = 0;

			if( this.available() < 1 )
			{
				return false;
			}

			long start = this.stream.Position;
			byte buffer = (byte) this.stream.ReadByte();

			// Read the size
			if( ( buffer & 0x80 ) == 0 )
			{
				size = buffer;
			}
			else if( ( buffer & 0x40 ) == 0 )
			{
				if( this.available() < 1 )
				{
					// Restoring the position lets a later call retry once more bytes have arrived.
					this.stream.Position = start;
					return false;
				}

				byte previousByte = buffer;
				buffer = (byte) this.stream.ReadByte();

				size = ( (uint) previousByte & 0x3F ) << 8 | buffer;
			}
			else
			{
				if( this.available() < 3 )
				{
					this.stream.Position = start;
					return false;
				}

				byte previousByte = buffer;
				buffer = (byte) this.stream.ReadByte();

				byte firstPreviousByte = previousByte;
				previousByte = buffer;
				buffer = (byte) this.stream.ReadByte();

				// For example, C0 01 00 00 decodes to 0x010000, which is 65536.
				size = ( (uint) firstPreviousByte & 0x3F ) << 24 | (uint) previousByte << 16 | (uint) buffer << 8;

				buffer = (byte) this.stream.ReadByte();
				size |= buffer;
			}

			return true;
		}

		public void write( byte[] buffer, int offset, int size )
		{
			this.stream.Write( buffer, offset, size );
		}

		public void write( ReadOnlySpan<byte> buffer )
		{
			this.stream.Write( buffer );
		}

		public void write( bool value )
		{
			this.stream.WriteByte( (byte) ( value ? 1 : 0 ) );
		}

		public void write( sbyte value )
		{
			this.stream.WriteByte( (byte) value );
		}

		public void write( byte value )
		{
			this.stream.WriteByte( value );
		}

		public void write( short value )
		{
			Span<byte> buffer = stackalloc byte[2];
			BinaryPrimitives.WriteInt16LittleEndian( buffer, value );
			this.stream.Write( buffer );
		}

		public void write( ushort value )
		{
			Span<byte> buffer = stackalloc byte[2];
			BinaryPrimitives.WriteUInt16LittleEndian( buffer, value );
			this.stream.Write( buffer );
		}

		public void write( int value )
		{
			Span<byte> buffer = stackalloc byte[4];
			BinaryPrimitives.WriteInt32LittleEndian( buffer, value );
			this.stream.Write( buffer );
		}

		public void write( uint value )
		{
			Span<byte> buffer = stackalloc byte[4];
			BinaryPrimitives.WriteUInt32LittleEndian( buffer, value );
			this.stream.Write( buffer );
		}

		public void write( long value )
		{
			Span<byte> buffer = stackalloc byte[8];
			BinaryPrimitives.WriteInt64LittleEndian( buffer, value );
			this.stream.Write( buffer );
		}

		public void write( ulong value )
		{
			Span<byte> buffer = stackalloc byte[8];
			BinaryPrimitives.WriteUInt64LittleEndian( buffer, value );
			this.stream.Write( buffer );
		}

		/// <summary>
		/// Writes a size prefix and then the raw bytes, the form that readBytes parses.
		/// </summary>
		public void writeBytes( ReadOnlySpan<byte> bytes )
		{
			this.writeVSize( bytes.Length );
			this.stream.Write( bytes );
		}

		public void writeString( string str )
		{
			byte[] bytes = Encoding.UTF8.GetBytes( str );
			this.writeVSize( bytes.Length );
			this.stream.Write( bytes );
		}

		/// <summary>
		/// Encodes sizes as readVSize expects. For example, 300 becomes 0x80 | 0x01, then 0x2C.
		/// Values of 0x40000000 and above throw.
		/// </summary>
		public void writeVSize( long size )
		{
			if( size < 0x80 )
			{
				this.write( (byte) size );
			}
			else if( size < 0x4000 )
			{
				Span<byte> buffer = stackalloc byte[2];
				buffer[ 0 ] = (byte) ( 0x80 | ( size >> 8 ) );
				buffer[ 1 ] = (byte) ( size & 0xFF );
				this.stream.Write( buffer );
			}
			else if( size < 0x40000000 )
			{
				Span<byte> buffer = stackalloc byte[4];
				buffer[ 0 ] = (byte) ( 0xC0 | ( size >> 24 ) );
				buffer[ 1 ] = (byte) ( ( size >> 16 ) & 0xFF );
				buffer[ 2 ] = (byte) ( ( size >> 8 ) & 0xFF );
				buffer[ 3 ] = (byte) ( size & 0xFF );
				this.stream.Write( buffer );
			}
			else
			{
				throw new ArgumentOutOfRangeException( nameof( size ) );
			}
		}
	}
}
