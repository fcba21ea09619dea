using System.Text.Json.Serialization;

namespace Dravodex.Core.Protocol;

/// <summary>Printer languages we know / can handle. Snake_case on the wire.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PrinterLanguage>))]
public enum PrinterLanguage
{
    /// <summary>
    /// Each value is written as its lowercase name, so an unlisted language needs a new member and
    /// string.
    /// </summary>
    [JsonStringEnumMemberName("zpl")]
    Zpl,
    [JsonStringEnumMemberName("tspl2")]
    Tspl2,
    [JsonStringEnumMemberName("dymo_raster")]
    DymoRaster,
    [JsonStringEnumMemberName("pdf")]
    Pdf,
    /// <summary>
    /// Clients match these strings, so a renamed member keeps its wire name while a changed string
    /// breaks it.
    /// </summary>
    [JsonStringEnumMemberName("unknown")]
    Unknown,
}

/// <summary>Physical transport to the printer. Snake_case on the wire.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PrinterTransport>))]
public enum PrinterTransport
{
    /// <summary>
    /// Wire strings are fixed here; renaming members keeps them stable.
    /// </summary>
    [JsonStringEnumMemberName("network")]
    Network,
    [JsonStringEnumMemberName("cups")]
    Cups,
    [JsonStringEnumMemberName("usb")]
    Usb,
}
