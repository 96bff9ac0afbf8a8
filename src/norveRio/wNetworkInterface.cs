/*
 * Collects network adapters with their unicast addresses, gateways, DNS servers and neighbor-table
 * rows, and defines a framed binary packet built on wMemoryStream. wNetworkInterface.get fills one
 * wNetworkInterfaceEntry per adapter from .NET's NetworkInterface data. It then attaches the rows
 * read through the Windows GetIpNetTable2 API whose interface index matches the adapter's IPv4
 * index. Those rows are native MIB_IPNET_ROW2 records, copied out of unmanaged memory through the
 * marshaling structs declared here. wPacket2 writes or parses a packet made of caller-chosen sign
 * bytes, a version byte, an id byte and a little-endian 32-bit total size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace norveRio
{
	/// <summary>
	/// Holds one adapter's data as filled by wNetworkInterface.get. The string properties format
	/// these fields for display and read them without null checks.
	/// </summary>
	public class wNetworkInterfaceEntry
	{
		public NetworkInterface networkInterface;
		public uint? networkInterfaceIndex = null;
		public PhysicalAddress physicalAddress;
		public IPInterfaceProperties ipProperties;

		public List<UnicastIPAddressInformation> unicastIps;
		public List<GatewayIPAddressInformation> gatewayIps;
		public List<wNetworkInterface.MIB_IPNET_ROW2> mibIpNetRows;
		public List<IPAddress> nameServers;

		public string description { get { return this.networkInterface.Description; } }
		public string gatewayIpsStr { get { return wCommon.arrayConcatenate( this.gatewayIps, ", ", i => i.Address.ToString() ); } }
		public string nameServersStr { get { return wCommon.arrayConcatenate( this.nameServers, ", ", i => i.ToString() ); } }
		/// <summary>
		/// Formats each byte as two uppercase hex digits joined by dashes, such as
		/// 0A-1B-2C-3D-4E-5F.
		/// </summary>
		public string physicalAddressStr { get { return wCommon.arrayConcatenate( this.physicalAddress.GetAddressBytes(), "-", i => $"{i:X2}" ); } }

		/// <summary>
		/// Speed is in bits per second and is shown with integer division: 100000000 gives "100
		/// Mbps" and 2500000000 gives "2 Gbps". A negative speed gives "-".
		/// </summary>
		public string speedStr
		{
			get
			{
				if( this.networkInterface.Speed >= 0 )
				{
					if( this.networkInterface.Speed < 1000000000 )
					{
						return $"{this.networkInterface.Speed / 1000 / 1000} Mbps";
					}
					else
					{
						return $"{this.networkInterface.Speed / 1000 / 1000 / 1000} Gbps";
					}
				}
				else
				{
					return "-";
				}
			}
		}

		public string unicastIpsStr { get { return wCommon.arrayConcatenate( this.unicastIps, ", ", i => i.Address.ToString() ); } }

		public override string ToString()
		{
			return this.toString( this );
		}

		/// <summary>
		/// ToString calls this delegate, so a caller can replace the format per entry. The default
		/// shows the index, description, MAC, speed and operational status.
		/// </summary>
		public Func<wNetworkInterfaceEntry, string> toString = ( wNetworkInterfaceEntry entry ) =>
		{
			return $"[{entry.networkInterfaceIndex}] {entry.networkInterface.Description} ({entry.physicalAddressStr}) ({entry.speedStr}) ({entry.networkInterface.OperationalStatus})";
		};
	}

	/// <summary>
	/// The class is itself the list of entries that get returns.
	/// </summary>
	public class wNetworkInterface : List<wNetworkInterfaceEntry>
	{
		#region Structure

		public struct IN_ADDR
		{
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 4 )]
			public byte[] Byte;
		}

		public struct IN6_ADDR
		{
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 16 )]
			public byte[] Byte;
		}

		// https://learn.microsoft.com/en-us/windows/win32/api/nldef/ne-nldef-nl_neighbor_state
		public enum NL_NEIGHBOR_STATE
		{
			NlnsUnreachable,
			NlnsIncomplete,
			NlnsProbe,
			NlnsDelay,
			NlnsStale,
			NlnsReachable,
			NlnsPermanent,
			NlnsMaximum,
		}

		// https://learn.microsoft.com/en-us/windows/win32/api/winsock2/ns-winsock2-sockaddr_in
		public struct SOCKADDR_IN
		{
			public Int16 sin_family;
			public UInt16 sin_port;
			public IN_ADDR sin_addr;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 8 )]
			public byte[] sin_zero;

			public override string ToString()
			{
				return ( new IPAddress( this.sin_addr.Byte ) ).ToString();
			}
		}

		// https://learn.microsoft.com/en-us/windows/win32/api/ws2ipdef/ns-ws2ipdef-sockaddr_in6_lh
		public struct SOCKADDR_IN6
		{
			public Int16 sin6_family;
			public UInt16 sin6_port;
			public UInt32 sin6_flowinfo;
			public IN6_ADDR sin6_addr;
			public UInt32 sin6_scope_id;

			public override string ToString()
			{
				return ( new IPAddress( this.sin6_addr.Byte ) ).ToString();
			}
		}

		// https://learn.microsoft.com/en-us/windows/win32/api/netioapi/ns-netioapi-mib_ipnet_row2
		public struct MIB_IPNET_ROW2
		{
			/// <summary>
			/// Address is the native address field, sized for either socket address form. address4
			/// and address6 read it as IPv4 or IPv6, and addressFamily tells which applies. Only
			/// the first PhysicalAddressLength bytes of PhysicalAddress are meaningful.
			/// </summary>
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 28 )]
			public byte[] Address;
			public UInt32 InterfaceIndex;
			public UInt64 InterfaceLuid;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 32 )]
			public byte[] PhysicalAddress;
			public UInt32 PhysicalAddressLength;
			public NL_NEIGHBOR_STATE State;
			public byte Flags;
			public UInt32 LastReachable;

			/// <summary>
			/// Copies the leading 16 bytes of Address into a temporary unmanaged block, marshals
			/// them as SOCKADDR_IN and frees the block. Each access repeats this copy.
			/// </summary>
			public SOCKADDR_IN address4
			{
				get
				{
					SOCKADDR_IN @in = new SOCKADDR_IN();

					int size = Marshal.SizeOf( @in );
					IntPtr intPtr = Marshal.AllocHGlobal( size );

					Marshal.Copy( this.Address, 0, intPtr, size );
					@in = (SOCKADDR_IN) Marshal.PtrToStructure( intPtr, @in.GetType() );
					Marshal.FreeHGlobal( intPtr );

					return @in;
				}
			}

			/// <summary>
			/// Same as address4, but reads all 28 bytes as SOCKADDR_IN6.
			/// </summary>
			public SOCKADDR_IN6 address6
			{
				get
				{
					SOCKADDR_IN6 @in = new SOCKADDR_IN6();

					int size = Marshal.SizeOf( @in );
					IntPtr intPtr = Marshal.AllocHGlobal( size );

					Marshal.Copy( this.Address, 0, intPtr, size );
					@in = (SOCKADDR_IN6) Marshal.PtrToStructure( intPtr, @in.GetType() );
					Marshal.FreeHGlobal( intPtr );

					return @in;
				}
			}

			/// <summary>
			/// Both layouts begin with the 16-bit family, so reading it through address4 also works
			/// for IPv6 rows. For example, 2 is InterNetwork and 23 is InterNetworkV6.
			/// </summary>
			public AddressFamily addressFamily
			{
				get
				{
					return (AddressFamily) this.address4.sin_family;
				}
			}

			public override string ToString()
			{
				switch( this.addressFamily )
				{
					case AddressFamily.InterNetwork: return $"{this.address4} -> {wCommon.arrayConcatenate( this.PhysicalAddress?.Take( (int) this.PhysicalAddressLength ), "-", i => $"{i:X2}" )}";
					case AddressFamily.InterNetworkV6: return $"{this.address6} -> {wCommon.arrayConcatenate( this.PhysicalAddress?.Take( (int) this.PhysicalAddressLength ), "-", i => $"{i:X2}" )}";
				}

				return "?";
			}
		}

		public struct MIB_IPNET_TABLE2
		{
			public UInt32 NumEntries;
			public MIB_IPNET_ROW2[] Table;

			/// <summary>
			/// The rows start 8 bytes in, after the entry count and its alignment padding (a row
			/// holds a 64-bit LUID, so in a 32-bit process too). Example: row 0 is at offset 8 and
			/// row i at 8 + i * size.
			/// </summary>
			public static MIB_IPNET_TABLE2 get( IntPtr intPtr )
			{
				// The first 4 bytes hold the entry count.
				MIB_IPNET_TABLE2 value = new MIB_IPNET_TABLE2() { NumEntries = (UInt32) Marshal.PtrToStructure( intPtr, typeof( UInt32 ) ) };
				value.Table = new MIB_IPNET_ROW2[ value.NumEntries ];

				int size = Marshal.SizeOf( typeof( MIB_IPNET_ROW2 ) );

				for( int i = 0; i < value.NumEntries; i++ )
				{
					value.Table[ i ] = (MIB_IPNET_ROW2) Marshal.PtrToStructure( new IntPtr( intPtr.ToInt64() + 8L + i * size ), typeof( MIB_IPNET_ROW2 ) );
				}

				return value;
			}
		}

		#endregion

		#region DLL

		// https://learn.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-freemibtable
		[DllImport( "iphlpapi.dll", SetLastError = true, CharSet = CharSet.Unicode )]
		public static extern void FreeMibTable( IntPtr memory );

		// https://learn.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-getipnettable2
		[DllImport( "iphlpapi.dll", SetLastError = true, CharSet = CharSet.Unicode )]
		public static extern uint GetIpNetTable2( AddressFamily Family, out IntPtr Table );

		#endregion

		#region Function

		/// <summary>
		/// Builds the adapter list. filterVirtualMac drops adapters whose MAC is flagged by
		/// wCommon.isVirtualMac. addressFamily, where Unspecified means all, filters the neighbor
		/// rows and the unicast, gateway and DNS addresses. filterNotPreferred keeps only unicast
		/// addresses in the Preferred duplicate-detection state. Exceptions are swallowed, so the
		/// result holds whatever was gathered and may be empty.
		/// </summary>
		public static wNetworkInterface get( bool filterVirtualMac = false, AddressFamily addressFamily = AddressFamily.Unspecified, bool filterNotPreferred = false )
		{
			wNetworkInterface networkInterfaces = new wNetworkInterface();
			List<MIB_IPNET_ROW2> mibIpNetRows = new List<MIB_IPNET_ROW2>();

			// IP Net Entry Retrieve
			try
			{
				// Rows for both families are requested and filtered below. A nonzero result leaves
				// the row list empty, and adapters are still enumerated. If iphlpapi.dll cannot be
				// loaded, the call throws and the outer catch has the same effect.
				uint result = wNetworkInterface.GetIpNetTable2( AddressFamily.Unspecified, out IntPtr ipTable );
				if( result == 0 )
				{
					try
					{
						mibIpNetRows = wNetworkInterface.MIB_IPNET_TABLE2.get( ipTable ).Table.
							Where(
								i =>
								{
									// Keeps rows that are not unreachable and whose hardware
									// address is non-empty and neither all 00 nor all FF bytes.
									if( i.State != wNetworkInterface.NL_NEIGHBOR_STATE.NlnsUnreachable && i.PhysicalAddressLength > 0 )
									{
										if( addressFamily == AddressFamily.Unspecified || i.addressFamily == addressFamily )
										{
											if( !i.PhysicalAddress.Take( (int) i.PhysicalAddressLength ).All( j => j == 0 ) )
											{
												if( !i.PhysicalAddress.Take( (int) i.PhysicalAddressLength ).All( j => j == 255 ) )
												{
													return true;
												}
											}
										}
									}

									return false;
								}
							).ToList();
					}
					catch
					{
					}

					// The table is freed even when parsing threw, because the inner catch runs
					// first. The rows were already copied into managed structs, so they stay
					// usable after this.
					wNetworkInterface.FreeMibTable( ipTable );
				}
			}
			catch
			{
			}

			// Network Adapter Retrieve
			try
			{
				foreach( NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces() )
				{
					// Adapters without a physical address are left out entirely.
					PhysicalAddress physicalAddress = networkInterface.GetPhysicalAddress();
					if( physicalAddress == null )
					{
						continue;
					}

					if( filterVirtualMac && wCommon.isVirtualMac( physicalAddress.GetAddressBytes() ) )
					{
						continue;
					}

					wNetworkInterfaceEntry entry = new wNetworkInterfaceEntry();

					entry.networkInterface = networkInterface;
					entry.physicalAddress = physicalAddress;
					entry.ipProperties = networkInterface.GetIPProperties();

					try
					{
						// This throws for adapters without IPv4 properties, and the index then
						// stays null.
						entry.networkInterfaceIndex = (uint) entry.ipProperties.GetIPv4Properties().Index;
					}
					catch
					{
					}

					{
						// A null index equals no row's InterfaceIndex, so such adapters get an
						// empty neighbor list.
						entry.mibIpNetRows = mibIpNetRows.Where( i => i.InterfaceIndex == entry.networkInterfaceIndex ).ToList();
					}

					{
						entry.unicastIps = new List<UnicastIPAddressInformation>();
						foreach( UnicastIPAddressInformation unicastIp in entry.ipProperties.UnicastAddresses )
						{
							if( addressFamily == AddressFamily.Unspecified || unicastIp.Address.AddressFamily == addressFamily )
							{
								try
								{
									// Reading the detection state may throw
									// PlatformNotSupportedException, and the catch then keeps the
									// address. The continue skips the Add because this try has no
									// finally.
									if( filterNotPreferred && unicastIp.DuplicateAddressDetectionState != DuplicateAddressDetectionState.Preferred )
									{
										continue;
									}
								}
								catch
								{
								}

								entry.unicastIps.Add( unicastIp );
							}
						}
					}

					{
						entry.gatewayIps = new List<GatewayIPAddressInformation>();
						foreach( GatewayIPAddressInformation gatewayIp in entry.ipProperties.GatewayAddresses )
						{
							if( addressFamily == AddressFamily.Unspecified || gatewayIp.Address.AddressFamily == addressFamily )
							{
								entry.gatewayIps.Add( gatewayIp );
							}
						}
					}

					{
						entry.nameServers = new List<IPAddress>();
						foreach( IPAddress nameServer in entry.ipProperties.DnsAddresses )
						{
							if( addressFamily == AddressFamily.Unspecified || nameServer.AddressFamily == addressFamily )
							{
								entry.nameServers.Add( nameServer );
							}
						}
					}

					// An exception anywhere in this loop ends enumeration; the entries already
					// added are kept.
					networkInterfaces.Add( entry );
				}
			}
			catch
			{
			}

			return networkInterfaces;
		}

		#endregion
	}

	/// <summary>
	/// Packet layout: the sign bytes, a version byte, an id byte, then a 4-byte little-endian total
	/// size that also counts the sign and header. With a 2-byte sign, for example, the size field
	/// is at byte 4 and the body starts at byte 8.
	/// </summary>
	public class wPacket2 : wMemoryStream
	{
		#region Structure

		/// <summary>
		/// Counts the version, id and size bytes, but not the sign.
		/// </summary>
		public const int headerSize = 6;

		#endregion

		#region Function

		/// <summary>
		/// Builds an outgoing packet positioned after the header, so later writes append the body.
		/// 0xFFFFFFFF is a placeholder size that getSpan overwrites.
		/// </summary>
		public wPacket2( byte[] sign, byte version, byte id )
		{
			this.write( sign, 0, sign.Length );
			this.write( version );
			this.write( id );
			this.write( 0xFFFFFFFF );
			this.sign = sign;
			this.version = version;
			this.id = id;
		}

		/// <summary>
		/// Used only by createFromBytes to view received bytes. The view is not writable, so
		/// writing a body to a parsed packet throws.
		/// </summary>
		private wPacket2( byte[] bytes, int offset, int size ) : base( bytes, offset, size )
		{
			this.sign = Array.Empty<byte>();
		}

		#endregion

		#region Static

		/// <summary>
		/// Returns false when the bytes are not a valid packet start. Returns true with a null
		/// packet when more bytes are needed. Returns true with a packet when a complete packet of
		/// size bytes starts at offset. For example, with a 2-byte sign and a size field of 20, a
		/// count of 12 gives true and null, while a count of 20 gives a packet.
		/// </summary>
		public static bool createFromBytes( out wPacket2? packet, byte[] sign, byte[] bytes, int offset, int count, uint maxPacketSize )
		{
			packet = null;

			if( count == 0 || count < ( sign.Length + headerSize ) )
			{
				return true;
			}

			if( !bytes.AsSpan( offset, sign.Length ).SequenceEqual( sign ) )
			{
				return false;
			}

			// Locates the size field at offset plus the sign length plus 2.
			int offsetSize = offset + sign.Length + headerSize - 4;

			uint size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian( bytes.AsSpan( offsetSize, 4 ) );

			// A size smaller than the header or above maxPacketSize is rejected before waiting for
			// more data.
			if( size > maxPacketSize || size < (uint) ( sign.Length + headerSize ) )
			{
				return false;
			}

			// Fewer bytes than the declared size means the packet is incomplete, so the caller
			// should retry later.
			if( (uint) count < size )
			{
				return true;
			}

			// The packet views the caller's array without copying and is left positioned just
			// after the header. It keeps the sign, so getSpan finds its length field.
			packet = new wPacket2( bytes, offset, (int) size ) { sign = sign };
			// Reads version, id and the size from the header into the public fields.
			packet.seek( sign.Length );
			packet.read( out packet.version );
			packet.read( out packet.id );
			packet.read( out packet._size );

			return true;
		}

		/// <summary>
		/// Parses the stream's unread bytes in place. On a complete packet the stream moves past
		/// it, so repeated calls walk consecutive packets; otherwise its position is unchanged. The
		/// packet shares the stream's array, so calling pull on the stream afterwards moves bytes
		/// beneath it.
		/// </summary>
		public static bool createFromStream( out wPacket2? packet, byte[] sign, wMemoryStream stream, uint maxPacketSize )
		{
			byte[] bytes = stream.data();
			int offset = (int) stream.pos();
			int count = (int) stream.available();

			bool ret = createFromBytes( out packet, sign, bytes, offset, count, maxPacketSize );

			if( ret && packet != null )
			{
				stream.seek( stream.pos() + packet._size );
			}

			return ret;
		}

		#endregion

		#region Property

		/// <summary>
		/// Writes the current size into the header on every call. The segment shares the live
		/// buffer, so later writes change it. A parsed packet's segment starts where the packet
		/// starts in the received array.
		/// </summary>
		public ArraySegment<byte> getSpan()
		{
			MemoryMarshal.TryGetArray<byte>( this.memory(), out ArraySegment<byte> segment );
			byte[] bytes = segment.Array!;

			int packetSize = (int) this.size();

			int offsetSize = segment.Offset + this.sign.Length + headerSize - 4;
			System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian( bytes.AsSpan( offsetSize, 4 ), (uint) packetSize );

			return new ArraySegment<byte>( bytes, segment.Offset, packetSize );
		}

		/// <summary>
		/// Returns a copy that does not follow later writes, though getSpan still writes the size
		/// into the live header first.
		/// </summary>
		public byte[] getVector()
		{
			ArraySegment<byte> segment = this.getSpan();

			byte[] bytes = new byte[ segment.Count ];
			Array.Copy( segment.Array!, segment.Offset, bytes, 0, segment.Count );

			return bytes;
		}

		#endregion

		#region Variable

		/// <summary>
		/// The sign is kept so that getSpan can locate the size field.
		/// </summary>
		public byte[] sign;
		public byte version;
		public byte id;
		/// <summary>
		/// Holds the size parsed from the header. Only createFromBytes sets it, and
		/// createFromStream advances the stream by it.
		/// </summary>
		public uint _size;

		#endregion
	}
}
