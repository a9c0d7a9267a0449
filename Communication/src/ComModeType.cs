namespace Communication
{
    /// <summary>
    /// The kind of link Connection.ComOpen opens; saved in CurrentConfiguration.ComMode.
    /// </summary>
    public enum ComModeType
    {
        Serial,
        TCPUDP,
        BACnetIP
    }

    /// <summary>
    /// The role of this side on a TCP/UDP link; saved in CurrentConfiguration.TcpUdpMode.
    /// </summary>
    public enum TCPUDPModeType
    {
        TCP_Server,
        TCP_Client,
        UDP
    }
}
