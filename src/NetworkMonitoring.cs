using System.Collections.Generic;

namespace AlveNix.Cag.Common.NetworkMonitoring
{
  /// <summary>
  /// The monitoring document that Api.scan reads and returns: groups of devices, each device with
  /// the monitors to ask it for.
  /// </summary>
  public class SnmpDocumentStruct
  {
    public List<SnmpGroupStruct> Groups { get; set; }
  }

  public class SnmpGroupStruct
  {
    public string Name { get; set; }

    public List<SnmpDeviceStruct> Devices { get; set; }
  }

  public class SnmpDeviceStruct
  {
    public string Name { get; set; }

    public bool IsEnabled { get; set; }

    public string Community { get; set; }

    public string IPAddress { get; set; }

    public List<SnmpMonitorStruct> Monitors { get; set; }
  }

  public class SnmpMonitorStruct
  {
    public string Name { get; set; }

    public string OID { get; set; }

    public SnmpRuleStruct Rule { get; set; }
  }

  /// <summary>
  /// Description and AlertIf come from the input; a scan fills Current with the value's text and
  /// either InAlert or Error.
  /// </summary>
  public class SnmpRuleStruct
  {
    public string Description { get; set; }

    public string AlertIf { get; set; }

    public bool InAlert { get; set; }

    public string Error { get; set; }

    public string Current { get; set; }
  }
}
