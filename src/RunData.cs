/*
 * A text run; a null flag means unset, so OdtExport writes no attribute for it.
 */
using System.Text.Json.Serialization;
using static ValvoLor.OdtExport;

namespace ValvoLor;

public sealed class RunData
{
    public string Text { get; set; } = "";
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
}
