namespace PacketTranslator
{
    //
    // Summary:
    //     Represents the EtherType field, which indicates which protocol is encapsulated
    //     in the payload of an Ethernet frame, vLAN tagged Ethernet frame (IEEE 802.1Q),
    //     or Maintenance association Endpoint domain Ethernet frame (IEEE 802.1ag).
    //     Based on http://en.wikipedia.org/wiki/EtherType
    public enum EtherType
    {
        /// <summary>
        /// All values are at least 0x0600, as a field below that is read as a frame length.
        /// </summary>
        IPv4 = 0x0800,
        ARP = 0x0806,
        WakeOnLAN = 0x0842,
        AVTP = 0x22F0,
        IETF = 0x6559,
        DECnetPhaseIV = 0x6003,
        ReverseARP = 0x8035,
        AppleTalk = 0x809B,
        AppleTalkARP = 0x80F3,
        /// <summary>
        /// A frame with 0x8100 holds a four-byte 802.1Q tag here, and the EtherType of the payload
        /// follows that tag.
        /// </summary>
        VLAN_tds = 0x8100,
        NovellIPX = 0x8137,
        IPv6 = 0x86DD,
        EthernetFlowControl = 0x8808,
        IEEE802_3_slow = 0x8809,
        MPLSunicast = 0x8847,
        MPLSmulticast = 0x8848,
        PPPoEdiscoveryStage = 0x8863,
        PPPoEsessionStage = 0x8864,
        HomePlug10 = 0x887B,
        EAP = 0x888E,
        PROFINET = 0x8892,
        HyperSCSI = 0x889A,
        AoE = 0x88A2,
        /// <summary>
        /// Shares 0x6003 with DECnetPhaseIV, so a frame carrying that value matches both names, and
        /// ToString may return either one.
        /// </summary>
        DECnetPhaseIV1 = 0x6003,
        EthernetPowerLink = 0x88AB,
        LLDP = 0x88CC,
        SERCOS = 0x88CD,
        MediaRedundancyProtocol = 0x88E3,
        MAC_in_MAC = 0x88E5,
        CFM = 0x8902,
        FCoE = 0x8906,
        FCoE1 = 0x9000,
        Provider_backbone_bridges_B_tag = 0x88A8,
        Provider_backbone_bridges_I_tag = 0x88E7,
    }
}
