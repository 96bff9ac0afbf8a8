/*
 * Holds display data for one network interface: its alias, description, GUID, up state and IPv4
 * addresses, each address rendered as address/prefix text.
 */
using System;

namespace Syravan
{
	public class NetworkInterfaceInfo
	{
		public class AddressInfo
		{
			public uint address { get; set; }
			public byte prefixLength { get; set; }

			public string addressStr { get { return $"{norveRio.wCommon.ipUIntToString( this.address )}/{this.prefixLength}"; } }
		}

		public string? alias { get; set; }
		public string? description { get; set; }
		public string? interfaceGuid { get; set; }
		public bool isUp { get; set; }
		/// <summary>
		/// ToString gives an empty string when alias is null.
		/// </summary>
		public override string ToString() { return this.alias ?? ""; }
		public AddressInfo[] ipv4Addresses { get; set; } = Array.Empty<AddressInfo>();
	}
}
