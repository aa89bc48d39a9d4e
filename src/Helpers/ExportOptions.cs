/*
 * Lists the output formats an export can be set to produce.
 */
namespace TorveBex.Helpers
{
    public enum ExportOptions
    {
        PST,
        MSG,
        EML,
        EMLX,
        HTML,
        MHTML,
        SingleMBOX,
        SeparateMBOX,
    } 
}
