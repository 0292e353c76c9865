/*
 * Holds the settings of a WASP device and converts them to and from one fixed binary layout. Parse
 * reads fields at fixed offsets after a start index into the properties and fills the four allow
 * and deny collections; GetBytes writes the same layout back. GetBytes pads strings and gaps with
 * zero bytes so that each field lands at the offset Parse reads it from. The constructor that
 * takes a product type changes the Browsable and ReadOnly attributes of properties through
 * TypeDescriptor, so a property grid shows only the settings that apply to that product. The
 * stored product also decides how Parse reads the Limited AP security type and whether GetBytes
 * appends the route and radio firmware fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalreVex.TypeConverters;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Reflection;

namespace CalreVex.WaspClassLibrary
{
  /// <summary>
  /// Every field in the serialized layout has a fixed offset, counted from the start index in Parse
  /// and from zero in GetBytes. For example, the operational mode flags are at offset 139 and the
  /// DNS server starts at offset 214.
  /// </summary>
  [Serializable]
  [DefaultProperty("SSIDName")]
  public class WaspConfiguration
  {
    protected IPAddress staticIP = IPAddress.None;
    protected IPAddress staticSubnet = IPAddress.None;
    private IPAddress staticGateway = IPAddress.None;
    private string securityPassphrase;
    private IPAddress dnsServer = IPAddress.None;
    private IPAddress remoteHostIP = IPAddress.None;
    private IPAddress streamingIP = IPAddress.None;
    private IPAddress route2IP = IPAddress.None;
    private IPAddress route3IP = IPAddress.None;
    protected IPAddress antFsIP = IPAddress.None;
    /// <summary>
    /// Parse appends to these four lists and never clears them, so parsing twice into the same
    /// instance adds entries after the earlier ones. GetBytes writes only the first eight entries
    /// of each list.
    /// </summary>
    public List<DeviceListItem> DeviceWhiteList = new List<DeviceListItem>();
    public List<DeviceListItem> DeviceBlackList = new List<DeviceListItem>();
    public List<AntFsIndex> AntFsWhiteList = new List<AntFsIndex>();
    public List<AntFsIndex> AntFsBlackList = new List<AntFsIndex>();
    /// <summary>
    /// Set only by the constructor that takes a product. The parameterless constructor leaves it at
    /// the enum's default value, which Parse and GetBytes then compare against.
    /// </summary>
    private ProductTypes product;
    /// <summary>
    /// The constructor sets this only for WASP_B, WASP_SIMULATOR and WASP_N. For every other
    /// product it stays 0 unless ConfigurationLength is assigned; Parse and GetBytes do not read
    /// it.
    /// </summary>
    private int configLength;

    [Category("Infrastructure Network")]
    [Browsable(true)]
    [DisplayName("Security Type")]
    [Description("Security type for joining primary infrastructure network.")]
    public SecType SecurityType { get; set; }

    [DisplayName("SSID")]
    [Browsable(true)]
    [Description("Name of wireless network to join.")]
    [Category("Infrastructure Network")]
    public string SSIDName { get; set; }

    [Category("Infrastructure Network")]
    [PasswordPropertyText(true)]
    [Browsable(true)]
    [DisplayName("Security Passphrase")]
    [Description("Security passphrase.")]
    public string SecurityPassphrase
    {
      get => this.securityPassphrase;
      set => this.securityPassphrase = value;
    }

    [Browsable(true)]
    [DisplayName("LimitedAP Security Type")]
    [Category("Limited AP Network")]
    [Description("Security type for joining Limited AP network.")]
    public LimitedApSecType LimitedApSecurityType { get; set; }

    [Category("Limited AP Network")]
    [PasswordPropertyText(true)]
    [Description("Limited AP security passphrase.")]
    [DisplayName("LimitedAP Passphrase")]
    [Browsable(true)]
    public string LimitedApPassphrase { get; set; }

    [Category("Infrastructure Network")]
    [Description("Static IP address used when joining an infrastructure network that has DHCP turned off.")]
    [Browsable(true)]
    [DisplayName("Static IP")]
    public string StaticIP
    {
      get => staticIP.ToString();
      // IPAddress.Parse throws on text that is not an address, so a bad value leaves the field
      // unchanged and the exception reaches the caller, such as a property grid edit.
      set => staticIP = IPAddress.Parse(value);
    }

    [Description("The static subnet mask that defines the modifiable portion of the IP address.")]
    [Category("Infrastructure Network")]
    [Browsable(true)]
    [DisplayName("Static Subnet")]
    public string StaticSubnet
    {
      get => staticSubnet.ToString();
      set => staticSubnet = IPAddress.Parse(value);
    }

    [Description("The default static gateway address that is used to send packets out of the local network.")]
    [Category("Infrastructure Network")]
    [DisplayName("Static Gateway")]
    [Browsable(true)]
    public string StaticGateway
    {
      get => staticGateway.ToString();
      set => staticGateway = IPAddress.Parse(value);
    }

    [DisplayName("LimitedAP Channel")]
    [Browsable(true)]
    [Category("Limited AP Network")]
    [Description("WiFi channel used when creating/joining the Limited AP network.")]
    public byte LimitedApChannel { get; set; }

    [DisplayName("DHCPEnable")]
    [Browsable(true)]
    [Category("Infrastructure Network")]
    [Description("Dynamic Host Control Protocol enable.")]
    public bool DHCPEnable { get; set; }

    [DisplayName("Infrastructure Network Enable")]
    [Category("Infrastructure Network")]
    [Browsable(true)]
    [Description("Infrastructure enable.")]
    public bool InfrastructureEnable { get; set; }

    [DisplayName("Provisioning Mode Select")]
    [Category("WASP")]
    [Browsable(true)]
    [Description("Provisioning startup mode.")]
    public Provisioning ProvisioningModeSelect { get; set; }

    [Category("WASP")]
    [Browsable(true)]
    [Description("RSSI enable.")]
    public bool RSSIEnable { get; set; }

    [Category("WASP")]
    [Description("Packet saver mode enable.")]
    [DisplayName("Packet Saver Enable")]
    public bool PacketSaverEnable { get; set; }

    [Description("ANT debug stream enable.")]
    [DisplayName("AntDebugStreamEnable")]
    [Category("WASP")]
    public bool AntDebugStreamEnable { get; set; }

    [Category("ANT-FS")]
    [Browsable(true)]
    [Description("Ignore the archive bit when building the directory download list.")]
    public bool IgnoreArchiveBit { get; set; }

    [Description("Allows the WASP to manage an ANT-FS session.")]
    [Browsable(true)]
    [Category("ANT-FS")]
    public bool EnableAntFS { get; set; }

    [Browsable(true)]
    [Description("Type of WASP.")]
    [Category("WASP")]
    public string Type { get; set; }

    [Description("Name of the WASP.")]
    [Browsable(true)]
    [Category("WASP")]
    public string Name { get; set; }

    [Description("Selects the network key used by the WASP when in ANT-FS mode.")]
    [Category("ANT")]
    [DisplayName("Network Key Select 1")]
    public NetKeySel NetworkKeySelect { get; set; }

    [Browsable(true)]
    [Category("ANT")]
    [DisplayName("Network Key Select 2")]
    [Description("Selects the network key used by ANT radio 2 when in ANT-FS mode.")]
    public NetKeySel NetworkKeySelect2 { get; set; }

    [Browsable(true)]
    [Description("Selects the network key used by ANT radio 3 when in ANT-FS mode.")]
    [Category("ANT")]
    [DisplayName("Network Key Select 3")]
    public NetKeySel NetworkKeySelect3 { get; set; }

    [DisplayName("Network Key Select 4")]
    [Category("ANT")]
    [Description("Selects the network key used by ANT radio 4 when in ANT-FS mode.")]
    [Browsable(true)]
    public NetKeySel NetworkKeySelect4 { get; set; }

    /// <summary>
    /// Unlike StaticIP, this setter uses TryParse. Text that is not a valid address is silently
    /// ignored and the previous address stays in place.
    /// </summary>
    [Category("Remote Host")]
    [Description("Remote host IP address to stream data. This would normally be an off premises server.")]
    [DisplayName("Remote Host IP")]
    public string RemoteHostIP
    {
      get => remoteHostIP.ToString();
      set
      {
        IPAddress result;
        if (!IPAddress.TryParse(value, out result))
          return;
        remoteHostIP = result;
      }
    }

    [Category("Remote Host")]
    [DisplayName("Remote Host Port")]
    [Description("Remote host port used when streaming data.")]
    public ushort RemoteHostPort { get; set; }

    [Description("Multicast IP address used when streaming data.")]
    [Category("Local Streaming")]
    [DisplayName("Multicast IP")]
    public string MulticastIP
    {
      get => streamingIP.ToString();
      set => streamingIP = IPAddress.Parse(value);
    }

    [DisplayName("Multicast Port")]
    [Description("Multicast port used when streaming data.")]
    [Category("Local Streaming")]
    public ushort MulticastPort { get; set; }

    [DisplayName("Route2IPAddress")]
    [Browsable(true)]
    [Description("Route 2 IP address.")]
    [Category("Remote Host")]
    public string Route2IPAddress
    {
      get => route2IP.ToString();
      set
      {
        IPAddress result;
        if (!IPAddress.TryParse(value, out result))
          return;
        route2IP = result;
      }
    }

    [DisplayName("Route2Port")]
    [Description("Route 2 streaming data port.")]
    [Category("Remote Host")]
    [Browsable(true)]
    public ushort Route2Port { get; set; }

    [DisplayName("")]
    [Browsable(true)]
    [Category("Remote Host")]
    [Description("Route 3 IP address.")]
    public string Route3IPAddress
    {
      get => route3IP.ToString();
      set
      {
        IPAddress result;
        if (!IPAddress.TryParse(value, out result))
          return;
        route3IP = result;
      }
    }

    [Category("Remote Host")]
    [DisplayName("")]
    [Description("Route 3 streaming data port.")]
    [Browsable(true)]
    public ushort Route3Port { get; set; }

    /// <summary>
    /// Parse always takes up to eight bytes from offset 187. GetBytes writes the whole array as it
    /// is, so only an eight-byte key keeps the later fields at their expected offsets.
    /// </summary>
    [Description("User defined ANT network key in hexadecimal.")]
    [TypeConverter(typeof(BinaryHexConverter))]
    [Category("ANT")]
    [DisplayName("Other Network Key")]
    public byte[] OtherNetworkKey { get; set; }

    [Description("Selected ANT channel.")]
    [DisplayName("Ant Channel 1")]
    [Category("ANT")]
    public byte AntChannel { get; set; }

    [Description("ANT-FS IP address.")]
    [Browsable(true)]
    [Category("ANT-FS")]
    public string AntFsIP
    {
      get => antFsIP.ToString();
      set => antFsIP = IPAddress.Parse(value);
    }

    [Browsable(true)]
    [Category("ANT-FS")]
    [Description("ANT-FS destination port.")]
    public ushort AntFsPort { get; set; }

    [Browsable(true)]
    [Description("ANT-FS application specific disconnect parameter.")]
    [Category("ANT-FS")]
    public byte AppSpecificDisconnect { get; set; }

    /// <summary>
    /// Stored as a signed byte. Parse reinterprets the raw byte, so 0xB0 (176) becomes -80.
    /// </summary>
    [Description("ANT-FS RSSI threshold in dBm.")]
    [Category("ANT-FS")]
    [Browsable(true)]
    public sbyte RssiThreshold { get; set; }

    [DisplayName("Ant Channel 2")]
    [Category("ANT")]
    [Description("Selected ANT channel radio 2.")]
    [Browsable(true)]
    public byte AntChannel2 { get; set; }

    [DisplayName("Ant Channel 3")]
    [Description("Selected ANT channel radio 3.")]
    [Category("ANT")]
    [Browsable(true)]
    public byte AntChannel3 { get; set; }

    [Description("Selected ANT channel radio 4.")]
    [DisplayName("Ant Channel 4")]
    [Browsable(true)]
    [Category("ANT")]
    public byte AntChannel4 { get; set; }

    [DisplayName("DNS Server IP")]
    [Category("Infrastructure Network")]
    [Description("The DNS server address for static IP assignments.")]
    [Browsable(true)]
    public string DNSServer
    {
      get => dnsServer.ToString();
      set => dnsServer = IPAddress.Parse(value);
    }

    [Description("ANT-FS disconnect duration (in 30 second intervals).")]
    [Browsable(true)]
    [Category("ANT-FS")]
    [DisplayName("Disconnect Time Duration")]
    public byte DisconnectTimeDuration { get; set; }

    [Browsable(true)]
    [Category("Radio")]
    [DisplayName("Radio 1 Firmware Type")]
    [ReadOnly(false)]
    [Description("Radio firmware type.")]
    public RadioFirmwareType Radio1FirmwareType { get; set; }

    [Category("Radio")]
    [Browsable(true)]
    [Description("Radio firmware type.")]
    [DisplayName("Radio 2 Firmware Type")]
    [ReadOnly(false)]
    public RadioFirmwareType Radio2FirmwareType { get; set; }

    [Description("Radio firmware type.")]
    [ReadOnly(true)]
    [Category("Radio")]
    [Browsable(true)]
    [DisplayName("Radio 3 Firmware Type")]
    public RadioFirmwareType Radio3FirmwareType { get; set; }

    [DisplayName("Radio 4 Firmware Type")]
    [Description("Radio firmware type.")]
    [Category("Radio")]
    [Browsable(true)]
    [ReadOnly(true)]
    public RadioFirmwareType Radio4FirmwareType { get; set; }

    [Browsable(false)]
    public int ConfigurationLength
    {
      get => configLength;
      set => configLength = value;
    }

    /// <summary>
    /// Selects which properties a property grid shows for the given product. Each branch fills a
    /// name list, passes it to SetBrowsableAttribute with true or false, and then clears or extends
    /// the list for the next call. A product with no matching case gets only Type and product set.
    /// </summary>
    public WaspConfiguration(ProductTypes product)
    {
      this.product = product;
      // Uses the type converter registered for ProductTypes, so Type holds that converter's
      // display text for the product rather than the enum member name.
      Type = TypeDescriptor.GetConverter(product).ConvertToString(product);
      StringCollection myProps = new StringCollection();
      switch (product)
      {
        // WASP_B and the simulator hide the multi-radio, route, provisioning and firmware fields
        // and show the Limited AP fields. The first SetBrowsableAttribute call runs on an empty
        // list and changes nothing.
        case ProductTypes.WASP_B:
        case ProductTypes.WASP_SIMULATOR:
          configLength = 321;
          SetBrowsableAttribute(myProps, false);
          myProps.AddRange(new string[]
          {
            "AntChannel2",
            "AntChannel3",
            "AntChannel4",
            "NetworkKeySelect2",
            "NetworkKeySelect3",
            "NetworkKeySelect4",
            "Route2IPAddress",
            "Route2Port",
            "Route3IPAddress",
            "Route3Port",
            "ProvisioningModeSelect",
            "Radio1FirmwareType",
            "Radio2FirmwareType",
            "Radio3FirmwareType",
            "Radio4FirmwareType"
          });
          SetBrowsableAttribute(myProps, false);
          myProps.Clear();
          myProps.AddRange(new string[]
          {
            "LimitedApSecurityType",
            "LimitedApPassphrase",
            "LimitedApChannel"
          });
          SetBrowsableAttribute(myProps, true);
          break;
        // The PoE products show the multi-radio, route and firmware fields and hide the Limited AP
        // and infrastructure network fields. They also mark the first two radio firmware types
        // read-only.
        case ProductTypes.WASP_POE:
        case ProductTypes.WASP_POE_VER2:
        case ProductTypes.WASP_POE_N550:
          myProps.AddRange(new string[]
          {
            "AntChannel2",
            "AntChannel3",
            "AntChannel4",
            "NetworkKeySelect2",
            "NetworkKeySelect3",
            "NetworkKeySelect4",
            "Route2IPAddress",
            "Route2Port",
            "Route3IPAddress",
            "Route3Port",
            "ProvisioningModeSelect",
            "Radio1FirmwareType",
            "Radio2FirmwareType",
            "Radio3FirmwareType",
            "Radio4FirmwareType"
          });
          SetBrowsableAttribute(myProps, true);
          myProps.Clear();
          myProps.AddRange(new string[]
          {
            "LimitedApSecurityType",
            "LimitedApPassphrase",
            "LimitedApChannel"
          });
          myProps.AddRange(new string[]
          {
            "SecurityType",
            "SSIDName",
            "SecurityPassphrase",
            "StaticIP",
            "StaticSubnet",
            "StaticGateway",
            "DHCPEnable"
          });
          myProps.AddRange(new string[]
          {
            "InfrastructureEnable",
            "DNSServer"
          });
          SetBrowsableAttribute(myProps, false);
          SetReadOnlyAttribute(new string[]
          {
            "Radio1FirmwareType",
            "Radio2FirmwareType"
          }, true);
          break;
        // WASP_N hides the fields for radios 3 and 4, the routes and the ANT-FS settings, and
        // shows both the Limited AP and infrastructure network fields.
        case ProductTypes.WASP_N:
          configLength = 349;
          myProps.AddRange(new string[]
          {
            "AntChannel3",
            "AntChannel4",
            "NetworkKeySelect3",
            "NetworkKeySelect4",
            "Route2IPAddress",
            "Route2Port",
            "Route3IPAddress",
            "Route3Port",
            "Radio3FirmwareType",
            "Radio4FirmwareType",
            "RSSIEnable",
            "IgnoreArchiveBit",
            "EnableAntFS",
            "AntFsPort",
            "AppSpecificDisconnect",
            "RssiThreshold",
            "AntFsIP",
            "DisconnectTimeDuration"
          });
          SetBrowsableAttribute(myProps, false);
          myProps.Clear();
          myProps.AddRange(new string[]
          {
            "LimitedApSecurityType",
            "LimitedApPassphrase",
            "LimitedApChannel"
          });
          myProps.AddRange(new string[]
          {
            "SecurityType",
            "SSIDName",
            "SecurityPassphrase",
            "StaticIP",
            "StaticSubnet",
            "StaticGateway",
            "DHCPEnable"
          });
          myProps.AddRange(new string[]
          {
            "InfrastructureEnable",
            "DNSServer"
          });
          SetBrowsableAttribute(myProps, true);
          break;
      }
    }

    /// <summary>
    /// Leaves product at its default value, the lists empty and all addresses at IPAddress.None,
    /// and changes no attributes.
    /// </summary>
    public WaspConfiguration()
    {
    }

    /// <summary>
    /// Looks up the BrowsableAttribute of each named property through TypeDescriptor and writes its
    /// private field named by the string below, using reflection. Because the attribute object
    /// comes from the type's descriptor, later lookups of that property see the new value. An
    /// unknown name makes the indexer return null, and the next line then throws.
    /// </summary>
    protected void SetBrowsableAttribute(StringCollection myProps, bool isBrowsable)
    {
      foreach (string name in myProps)
      {
        BrowsableAttribute attribute = (BrowsableAttribute) TypeDescriptor.GetProperties(GetType())[name].Attributes[typeof(BrowsableAttribute)];
        FieldInfo field = attribute.GetType().GetField("<Browsable>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        field.SetValue(attribute, isBrowsable);
      }
    }

    /// <summary>
    /// Works like SetBrowsableAttribute but on ReadOnlyAttribute, and takes the properties from
    /// this instance's descriptor rather than from its type.
    /// </summary>
    protected void SetReadOnlyAttribute(string[] properties, bool readOnly)
    {
      foreach (string name in properties)
      {
        ReadOnlyAttribute attribute = (ReadOnlyAttribute) TypeDescriptor.GetProperties(this)[name].Attributes[typeof(ReadOnlyAttribute)];
        FieldInfo field = attribute.GetType().GetField("<IsReadOnly>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        field.SetValue(attribute, readOnly);
      }
    }

    /// <summary>
    /// Reads the settings from offset 6 onward, leaving the first six bytes of the packet unread.
    /// </summary>
    public void Parse(byte[] packet)
    {
      Parse(packet, 6);
    }

    /// <summary>
    /// Each string is stored as one length byte followed by the text, inside a fixed-size slot. The
    /// next field's offset therefore never depends on the string's length; for example, the SSID's
    /// length is at startIndex+1 and the passphrase's length is always at startIndex+33. The packet
    /// must reach at least startIndex+314; the route and firmware fields are read only when the
    /// packet is long enough for them.
    /// </summary>
    public void Parse(byte[] packet, int startIndex)
    {
      SecurityType = (SecType) packet[startIndex];
      // The length byte at startIndex+1 is the number of bytes to decode with the system's default
      // code page, starting at startIndex+2; a length of 0 gives an empty name.
      SSIDName = Encoding.Default.GetString(packet, startIndex + 2, packet[startIndex + 1]);
      SecurityPassphrase = Encoding.Default.GetString(packet, startIndex + 34, packet[startIndex + 33]);
      LimitedApPassphrase = Encoding.Default.GetString(packet, startIndex + 99, packet[startIndex + 98]);
      // For the PoE products, byte 125 is not read and the Limited AP security type is forced to
      // None.
      if (product == ProductTypes.WASP_POE || product == ProductTypes.WASP_POE_VER2 || product == ProductTypes.WASP_POE_N550)
        LimitedApSecurityType = LimitedApSecType.None;
      else
        LimitedApSecurityType = (LimitedApSecType) packet[startIndex + 125];
      StaticIP = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 126], packet[startIndex + 127], packet[startIndex + 128], packet[startIndex + 129]);
      StaticSubnet = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 130], packet[startIndex + 131], packet[startIndex + 132], packet[startIndex + 133]);
      StaticGateway = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 134], packet[startIndex + 135], packet[startIndex + 136], packet[startIndex + 137]);
      LimitedApChannel = packet[startIndex + 138];
      // Byte 139 packs eight flags whose bit values match the OperationalMode enum. For example,
      // 0x41 (65) sets DHCPEnable (bit 1) and InfrastructureEnable (bit 64) and clears all the
      // others.
      DHCPEnable = (packet[startIndex + 139] & 1) != 0;
      PacketSaverEnable = (packet[startIndex + 139] & 4) != 0;
      RSSIEnable = (packet[startIndex + 139] & 8) != 0;
      IgnoreArchiveBit = (packet[startIndex + 139] & 32) != 0;
      EnableAntFS = (packet[startIndex + 139] & 128) != 0;
      // Masking with 2 can only give 0 or 2, so the result is always AdHoc or LimitedAP.
      ProvisioningModeSelect = (Provisioning) (packet[startIndex + 139] & 2);
      InfrastructureEnable = (packet[startIndex + 139] & 64) != 0;
      AntDebugStreamEnable = (packet[startIndex + 139] & 16) != 0;
      Name = Encoding.Default.GetString(packet, startIndex + 141, packet[startIndex + 140]);
      // Byte 173 holds four two-bit selectors, radio 1 in the low bits. For example, 0xE4 gives
      // Public, ANT_PLUS, ANT_FS and Other for radios 1 to 4. A two-bit field cannot produce
      // OemNetworkKey (4).
      NetworkKeySelect = (NetKeySel) (packet[startIndex + 173] & 3);
      NetworkKeySelect2 = (NetKeySel) ((packet[startIndex + 173] & 12) >> 2);
      NetworkKeySelect3 = (NetKeySel) ((packet[startIndex + 173] & 48) >> 4);
      NetworkKeySelect4 = (NetKeySel) ((packet[startIndex + 173] & 192) >> 6);
      RemoteHostIP = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 175], packet[startIndex + 176], packet[startIndex + 177], packet[startIndex + 178]);
      // BitConverter uses the machine's byte order, which on little-endian machines reads byte 179
      // as the low byte of the port.
      RemoteHostPort = BitConverter.ToUInt16(packet, startIndex + 179);
      MulticastIP = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 181], packet[startIndex + 182], packet[startIndex + 183], packet[startIndex + 184]);
      MulticastPort = BitConverter.ToUInt16(packet, startIndex + 185);
      // Skip and Take return fewer than eight bytes, without throwing, when the packet ends early.
      OtherNetworkKey = packet.Skip(startIndex + 187).Take(8).ToArray();
      AntChannel = packet[startIndex + 195];
      AntFsIP = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 196], packet[startIndex + 197], packet[startIndex + 198], packet[startIndex + 199]);
      AntFsPort = BitConverter.ToUInt16(packet, startIndex + 200);
      AppSpecificDisconnect = packet[startIndex + 202];
      RssiThreshold = (sbyte) packet[startIndex + 203];
      AntChannel2 = packet[startIndex + 204];
      AntChannel3 = packet[startIndex + 205];
      AntChannel4 = packet[startIndex + 206];
      DNSServer = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 214], packet[startIndex + 215], packet[startIndex + 216], packet[startIndex + 217]);
      // The lists start at offset 218: two blocks of eight four-byte device entries, then two
      // blocks of eight two-byte ANT-FS indexes, which together run through offset 313.
      using (MemoryStream memoryStream = new MemoryStream(packet.Skip(startIndex + 218).ToArray()))
      {
        using (BinaryReader binaryReader = new BinaryReader(memoryStream))
        {
          for (int index = 0; index < 8; ++index)
          {
            DeviceListItem deviceListItem = new DeviceListItem();
            deviceListItem.DeviceType = binaryReader.ReadByte();
            deviceListItem.DeviceNumber = binaryReader.ReadByte();
            // The device number is rebuilt from three little-endian bytes into 24 bits. For
            // example, bytes 0x45, 0x23, 0x01 give 0x012345.
            deviceListItem.DeviceNumber |= (uint) binaryReader.ReadByte() << 8;
            deviceListItem.DeviceNumber |= (uint) binaryReader.ReadByte() << 16;
            // A device type of 0 marks an empty slot, so that entry is skipped; the reader still
            // advances four bytes, keeping the next slot aligned.
            if (deviceListItem.DeviceType != 0)
              DeviceWhiteList.Add(deviceListItem);
          }
          for (int index = 0; index < 8; ++index)
          {
            DeviceListItem deviceListItem = new DeviceListItem();
            deviceListItem.DeviceType = binaryReader.ReadByte();
            deviceListItem.DeviceNumber = binaryReader.ReadByte();
            deviceListItem.DeviceNumber |= (uint) binaryReader.ReadByte() << 8;
            deviceListItem.DeviceNumber |= (uint) binaryReader.ReadByte() << 16;
            if (deviceListItem.DeviceType != 0)
              DeviceBlackList.Add(deviceListItem);
          }
          // An index of 0 marks an empty slot and is not added, but its two bytes are still
          // consumed.
          for (int index = 0; index < 8; ++index)
          {
            AntFsIndex antFsIndex = new AntFsIndex();
            antFsIndex.Index = binaryReader.ReadUInt16();
            if (antFsIndex.Index != 0)
              AntFsWhiteList.Add(antFsIndex);
          }
          for (int index = 0; index < 8; ++index)
          {
            AntFsIndex antFsIndex = new AntFsIndex();
            antFsIndex.Index = binaryReader.ReadUInt16();
            if (antFsIndex.Index != 0)
              AntFsBlackList.Add(antFsIndex);
          }
        }
      }
      // The byte right after the ANT-FS deny list. Bytes 315 to 330 are not read.
      DisconnectTimeDuration = packet[startIndex + 314];
      // Route fields occupy offsets 331 to 342, so they are read only when the packet reaches
      // startIndex+343; otherwise the route properties keep their earlier values.
      if (packet.Length >= startIndex + 343)
      {
        Route2IPAddress = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 331], packet[startIndex + 332], packet[startIndex + 333], packet[startIndex + 334]);
        Route2Port = BitConverter.ToUInt16(packet, startIndex + 335);
        Route3IPAddress = string.Format("{0}.{1}.{2}.{3}", packet[startIndex + 337], packet[startIndex + 338], packet[startIndex + 339], packet[startIndex + 340]);
        Route3Port = BitConverter.ToUInt16(packet, startIndex + 341);
      }
      // The four firmware bytes at 343 to 346 need the packet to reach startIndex+347; shorter
      // packets end parsing here with the firmware types unchanged.
      if (packet.Length < startIndex + 347)
        return;
      Radio1FirmwareType = (RadioFirmwareType) packet[startIndex + 343];
      Radio2FirmwareType = (RadioFirmwareType) packet[startIndex + 344];
      Radio3FirmwareType = (RadioFirmwareType) packet[startIndex + 345];
      Radio4FirmwareType = (RadioFirmwareType) packet[startIndex + 346];
    }

    /// <summary>
    /// Writes the layout Parse reads, starting at offset 0 with no leading header. The result is
    /// 347 bytes, or 315 bytes (ending after DisconnectTimeDuration) when the product is WASP_B and
    /// waspType is left at Unknown. Any value other than Unknown has the same effect; the specific
    /// product passed is not otherwise used.
    /// </summary>
    public byte[] GetBytes(ProductTypes waspType = ProductTypes.Unknown)
    {
      OperationalMode operationalMode = 0;
      if (DHCPEnable)
        operationalMode |= OperationalMode.DHCP;
      if (RSSIEnable)
        operationalMode |= OperationalMode.RSSI;
      if (PacketSaverEnable)
        operationalMode |= OperationalMode.PacketSaver;
      if (EnableAntFS)
        operationalMode |= OperationalMode.AntFsEnabled;
      if (IgnoreArchiveBit)
        operationalMode |= OperationalMode.AntFsArchiveIgnore;
      if (AntDebugStreamEnable)
        operationalMode |= OperationalMode.DebugStreamEnable;
      if (InfrastructureEnable)
        operationalMode |= OperationalMode.InfrastructureEnable;
      // Sets flag bit 2 only when the LimitedAP bit of the provisioning mode is set, mirroring
      // Parse's mask of 2.
      if ((ProvisioningModeSelect & Provisioning.LimitedAP) != Provisioning.AdHoc)
        operationalMode |= OperationalMode.ProvisioningStartupMode;
      using (MemoryStream memoryStream = new MemoryStream())
      {
        using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream, Encoding.Default))
        {
          binaryWriter.Write((byte) SecurityType);
          // BinaryWriter writes a length prefix before the text, which for short strings is one
          // byte. This matches the length byte Parse reads at offset 1.
          binaryWriter.Write(SSIDName);
          // Skips past the rest of the 32-byte SSID slot (one prefix byte plus 31). Writing after
          // a seek beyond the end of a MemoryStream fills the gap with zeros, so the passphrase
          // starts at offset 33. For example, a 5-character SSID seeks 26 bytes forward.
          binaryWriter.Seek(31 - SSIDName.Length, SeekOrigin.Current);
          binaryWriter.Write(securityPassphrase);
          binaryWriter.Seek(63 - securityPassphrase.Length, SeekOrigin.Current);
          // Fills offset 97 with zero, so the Limited AP passphrase's length byte lands at offset
          // 98.
          binaryWriter.Write((byte) 0);
          binaryWriter.Write(LimitedApPassphrase);
          // Pads the Limited AP passphrase slot to 27 bytes, so the Limited AP security type lands
          // at offset 125.
          binaryWriter.Seek(26 - LimitedApPassphrase.Length, SeekOrigin.Current);
          binaryWriter.Write((byte) LimitedApSecurityType);
          binaryWriter.Write(staticIP.GetAddressBytes());
          binaryWriter.Write(staticSubnet.GetAddressBytes());
          binaryWriter.Write(staticGateway.GetAddressBytes());
          binaryWriter.Write(LimitedApChannel);
          binaryWriter.Write((byte) operationalMode);
          binaryWriter.Write(Name);
          binaryWriter.Seek(32 - Name.Length, SeekOrigin.Current);
          // Packs the four key selectors two bits each, radio 1 in the low bits, the inverse of
          // Parse's unpacking of byte 173.
          binaryWriter.Write((byte) ((uint) NetworkKeySelect | (uint) NetworkKeySelect2 << 2 | (uint) NetworkKeySelect3 << 4 | (uint) NetworkKeySelect4 << 6));
          // Leaves offset 174 as zero so the remote host address starts at 175.
          binaryWriter.Seek(1, SeekOrigin.Current);
          binaryWriter.Write(remoteHostIP.GetAddressBytes());
          binaryWriter.Write(RemoteHostPort);
          binaryWriter.Write(streamingIP.GetAddressBytes());
          binaryWriter.Write(MulticastPort);
          binaryWriter.Write(OtherNetworkKey);
          binaryWriter.Write(AntChannel);
          binaryWriter.Write(antFsIP.GetAddressBytes());
          binaryWriter.Write(AntFsPort);
          binaryWriter.Write(AppSpecificDisconnect);
          binaryWriter.Write(RssiThreshold);
          binaryWriter.Write(AntChannel2);
          binaryWriter.Write(AntChannel3);
          binaryWriter.Write(AntChannel4);
          // Leaves bytes 207 to 213 as zeros so the DNS server lands at offset 214.
          binaryWriter.Seek(7, SeekOrigin.Current);
          binaryWriter.Write(dnsServer.GetAddressBytes());
          // Always writes exactly eight slots per list so the following blocks keep their offsets.
          // Entries past the eighth are dropped, and missing entries become empty slots that Parse
          // skips.
          for (int index = 0; index < 8; ++index)
          {
            if (DeviceWhiteList.Count <= index)
            {
              // A uint zero fills the whole four-byte slot with zero bytes.
              binaryWriter.Write(0U);
            }
            else
            {
              binaryWriter.Write(DeviceWhiteList[index].DeviceType);
              // One type byte plus the first three bytes of the number from BitConverter gives
              // four bytes per slot. On little-endian machines these are the low 24 bits, and any
              // higher bits are dropped.
              binaryWriter.Write(BitConverter.GetBytes(DeviceWhiteList[index].DeviceNumber), 0, 3);
            }
          }
          for (int index = 0; index < 8; ++index)
          {
            if (DeviceBlackList.Count <= index)
            {
              binaryWriter.Write(0U);
            }
            else
            {
              binaryWriter.Write(DeviceBlackList[index].DeviceType);
              binaryWriter.Write(BitConverter.GetBytes(DeviceBlackList[index].DeviceNumber), 0, 3);
            }
          }
          // Two bytes per ANT-FS slot; zero fills an empty slot.
          for (int index = 0; index < 8; ++index)
          {
            if (AntFsWhiteList.Count <= index)
              binaryWriter.Write((ushort) 0);
            else
              binaryWriter.Write(AntFsWhiteList[index].Index);
          }
          for (int index = 0; index < 8; ++index)
          {
            if (AntFsBlackList.Count <= index)
              binaryWriter.Write((ushort) 0);
            else
              binaryWriter.Write(AntFsBlackList[index].Index);
          }
          binaryWriter.Write(DisconnectTimeDuration);
          // The trailing block is omitted only when the product is WASP_B and no product type is
          // passed. Otherwise it seeks 16 bytes so the routes start at offset 331, matching Parse.
          if (product != ProductTypes.WASP_B || waspType != ProductTypes.Unknown)
          {
            binaryWriter.Seek(16, SeekOrigin.Current);
            binaryWriter.Write(route2IP.GetAddressBytes());
            binaryWriter.Write(Route2Port);
            binaryWriter.Write(route3IP.GetAddressBytes());
            binaryWriter.Write(Route3Port);
            binaryWriter.Write((byte) Radio1FirmwareType);
            binaryWriter.Write((byte) Radio2FirmwareType);
            binaryWriter.Write((byte) Radio3FirmwareType);
            binaryWriter.Write((byte) Radio4FirmwareType);
          }
          // ToArray returns only the bytes written up to the stream's length; a seek past the end
          // that is not followed by a write does not lengthen the result.
          return memoryStream.ToArray();
        }
      }
    }

    /// <summary>
    /// One device slot in the allow or deny list. A DeviceType of 0 means an empty slot.
    /// </summary>
    public class DeviceListItem
    {
      public byte DeviceType { get; set; }

      /// <summary>
      /// Only the low 24 bits survive a round trip through GetBytes and Parse.
      /// </summary>
      public uint DeviceNumber { get; set; }
    }

    /// <summary>
    /// One ANT-FS slot value; 0 is treated as an empty slot by both Parse and GetBytes.
    /// </summary>
    public class AntFsIndex
    {
      public ushort Index { get; set; }
    }

    /// <summary>
    /// Read from byte 125 of the layout, except on PoE products, where Parse always uses None.
    /// </summary>
    [TypeConverter(typeof(EnumToStringConverter<LimitedApSecType>))]
    public enum LimitedApSecType
    {
      [EnumString("None")] None,
      [EnumString("WEP Shared")] WEPShared,
    }

    /// <summary>
    /// Parse yields only values 0 to 3 from each two-bit selector; OemNetworkKey is 4 and does not
    /// fit in two bits.
    /// </summary>
    [TypeConverter(typeof(EnumToStringConverter<NetKeySel>))]
    public enum NetKeySel
    {
      [EnumString("Public")] Public,
      [EnumString("ANT+")] ANT_PLUS,
      [EnumString("ANT-FS")] ANT_FS,
      [EnumString("Other Network Key")] Other,
      [EnumString("OEM Network Key")] OemNetworkKey,
    }

    /// <summary>
    /// Bit values match the flags Parse reads from byte 139 and GetBytes writes there.
    /// </summary>
    [Flags]
    [TypeConverter(typeof(EnumToStringConverter<OperationalMode>))]
    public enum OperationalMode
    {
      [EnumString("DHCP enabled")] DHCP = 1,
      [EnumString("Provisioning startup mode")] ProvisioningStartupMode = 2,
      [EnumString("Packet saver enabled")] PacketSaver = 4,
      [EnumString("RSSI enabled")] RSSI = 8,
      [EnumString("ANT debug stream enabled")] DebugStreamEnable = 16,
      [EnumString("ANT-FS archive ignored")] AntFsArchiveIgnore = 32,
      [EnumString("Infrastructure enabled")] InfrastructureEnable = 64,
      [EnumString("ANT-FS enabled")] AntFsEnabled = 128,
    }

    /// <summary>
    /// The values are bit values: LimitedAP is the same bit as
    /// OperationalMode.ProvisioningStartupMode.
    /// </summary>
    public enum Provisioning
    {
      AdHoc = 0,
      LimitedAP = 2,
    }

    /// <summary>
    /// Stored as one byte per radio at offsets 343 to 346. Unknown and NotSupported are hidden from
    /// the property grid's choice list.
    /// </summary>
    [TypeConverter(typeof(EnumToStringConverter<RadioFirmwareType>))]
    public enum RadioFirmwareType
    {
      [EnumString("Not populated")] NotPopulated = 0,
      [EnumString("ANT")] Ant = 1,
      [EnumString("BLE passive and active scan modes")] BLEPassiveAndActive = 3,
      [EnumString("iBeacon or Eddystone")] Beacon = 5,
      [EnumString("Unknown")] [Browsable(false)] Unknown = 254,
      [EnumString("Not supported")] [Browsable(false)] NotSupported = 255,
    }

    /// <summary>
    /// Stored in the first byte of the layout and cast directly, so any byte value converts, even
    /// one with no named member.
    /// </summary>
    [TypeConverter(typeof(EnumToStringConverter<SecType>))]
    public enum SecType
    {
      [EnumString("None")] None,
      [EnumString("WPA")] WPA,
      [EnumString("WPA2")] WPA2,
      [EnumString("WEP Shared")] WEPShared,
      [EnumString("WEP Open")] WEPOpen,
      [EnumString("Invalid")] Invalid = 255,
    }
  }
}
