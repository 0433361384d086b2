// Stands in for the M2Mqtt library: MqttSslProtocols and MqttProtocolVersion (uPLibrary.Networking.M2Mqtt).
namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// The TLS version asked for when the client is secure. This replacement opens plain TCP only.
    /// </summary>
    public enum MqttSslProtocols
    {
        None,
        SSLv3,
        TLSv1_0,
        TLSv1_1,
        TLSv1_2
    }

    /// <summary>
    /// The value is the protocol level byte of CONNECT: 3 is MQTT 3.1 ("MQIsdp"), 4 is MQTT 3.1.1 ("MQTT").
    /// </summary>
    public enum MqttProtocolVersion
    {
        Version_3_1 = 0x03,
        Version_3_1_1 = 0x04
    }
}
