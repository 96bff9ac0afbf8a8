/*
 * Hand-declared COM interfaces and enumerations for the Windows Firewall API, covering enough to
 * reach a policy's rule collection and to build, add and remove rules. TypeIdentifier marks each
 * type for type equivalence, so the runtime matches it to the registered type by GUID or name.
 * Calls go through each interface's vtable by position, and every gap_method entry only holds the
 * slot of a member not used here. Removing or reordering any member moves every later call onto
 * the wrong function.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), ComImport]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface INetFwRules : IEnumerable
    {
        /// <summary>
        /// Holds the first member slot, so Add and Remove land on the second and third.
        /// </summary>
        [DispId(1)]
        void gap_method1();

        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

        [DispId(3)]
        void Remove([In, MarshalAs(UnmanagedType.BStr)] string Name);

        /// <summary>
        /// Holds the slot between Remove and the enumerator.
        /// </summary>
        void gap_method2();

        /// <summary>
        /// DispId -4 is the standard enumerator id. The custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator, so foreach works over the collection, and new hides
        /// IEnumerable.GetEnumerator with this COM-bound version.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [Guid("98325047-c671-4174-8d81-defcd3f03186"), ComImport]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// gap_method1 through gap_method11 fill the eleven slots before Rules, and the count must
        /// stay exactly eleven.
        /// </summary>
        void gap_method1();

        void gap_method2();

        void gap_method3();

        void gap_method4();

        void gap_method5();

        void gap_method6();

        void gap_method7();

        void gap_method8();

        void gap_method9();

        void gap_method10();

        void gap_method11();

        /// <summary>
        /// Add and Remove are called on the collection this returns.
        /// </summary>
        [DispId(7)]
        INetFwRules Rules { [return: MarshalAs(UnmanagedType.Interface)] [DispId(7)] get; }
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
    public enum NET_FW_RULE_DIRECTION_
    {
        /// <summary>
        /// Starts at 1: in is 1 and out is 2, while MAX (3) is a bound, not a direction.
        /// </summary>
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT,
        NET_FW_RULE_DIR_MAX
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
    public enum NET_FW_ACTION_
    {
        /// <summary>
        /// Block is 0 and allow is 1; MAX (2) is only a bound.
        /// </summary>
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_MAX = 2
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_PROFILE_TYPE2_")]
    public enum NET_FW_PROFILE_TYPE2_
    {
        /// <summary>
        /// Bit flags that combine, for example DOMAIN | PRIVATE = 3. ALL is int.MaxValue, which
        /// sets every bit except the sign bit, and INetFwRule2.Profiles takes the combined value as
        /// an int.
        /// </summary>
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4,
        NET_FW_PROFILE2_ALL = 2147483647
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
    public enum NET_FW_IP_PROTOCOL_
    {
        /// <summary>
        /// TCP 6 and UDP 17 are IP protocol numbers. ANY is 256, outside the 0–255 protocol range,
        /// so it cannot equal a real protocol, and INetFwRule2.Protocol takes the value as an int.
        /// </summary>
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17,
        NET_FW_IP_PROTOCOL_ANY = 256
    }

    /// <summary>
    /// Base of INetFwRule2, which redeclares every member; only its IID is needed, for Add.
    /// </summary>
    [Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), ComImport]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface INetFwRule
    {
    }

    /// <summary>
    /// Strings cross as BSTR, and an INetFwRule2 is passed to INetFwRules.Add through its
    /// INetFwRule base.
    /// </summary>
    [Guid("9C27C8DA-189B-4DDE-89F7-8B39A316782C"), ComImport]
    [System.Runtime.InteropServices.TypeIdentifier]
    public interface INetFwRule2 : INetFwRule
    {
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(1)] set; }

        [DispId(2)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(2)] set; }

        [DispId(3)]
        string ApplicationName { [return: MarshalAs(UnmanagedType.BStr)] [DispId(3)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(3)] set; }

        [DispId(4)]
        string serviceName { [return: MarshalAs(UnmanagedType.BStr)] [DispId(4)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(4)] set; }

        [DispId(5)]
        int Protocol { [DispId(5)] get; [param: In] [DispId(5)] set; }

        [DispId(6)]
        string LocalPorts { [return: MarshalAs(UnmanagedType.BStr)] [DispId(6)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(6)] set; }

        [DispId(7)]
        string RemotePorts { [return: MarshalAs(UnmanagedType.BStr)] [DispId(7)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(7)] set; }

        [DispId(8)]
        string LocalAddresses { [return: MarshalAs(UnmanagedType.BStr)] [DispId(8)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(8)] set; }

        [DispId(9)]
        string RemoteAddresses { [return: MarshalAs(UnmanagedType.BStr)] [DispId(9)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(9)] set; }

        [DispId(10)]
        string IcmpTypesAndCodes { [return: MarshalAs(UnmanagedType.BStr)] [DispId(10)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(10)] set; }

        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction { [DispId(11)] get; [param: In] [DispId(11)] set; }

        /// <summary>
        /// Four slots separate Direction from Enabled. Each property getter and setter takes its
        /// own slot, so all four must stay.
        /// </summary>
        void gap_method1();

        void gap_method2();

        void gap_method3();

        void gap_method4();

        [DispId(14)]
        bool Enabled { [DispId(14)] get; [param: In] [DispId(14)] set; }

        [DispId(15)]
        string Grouping { [return: MarshalAs(UnmanagedType.BStr)] [DispId(15)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(15)] set; }

        [DispId(16)]
        int Profiles { [DispId(16)] get; [param: In] [DispId(16)] set; }

        [DispId(17)]
        bool EdgeTraversal { [DispId(17)] get; [param: In] [DispId(17)] set; }

        [DispId(18)]
        NET_FW_ACTION_ Action { [DispId(18)] get; [param: In] [DispId(18)] set; }

        [DispId(19)]
        int EdgeTraversalOptions { [DispId(19)] get; [param: In] [DispId(19)] set; }
    }
}
