/*
 * Declares six named query modes, numbered zero through five by default.
 */
namespace JALVAVEL.QueryEngine
{
    public enum QueryMode
    {
        PreViewMode,
        EditMode,
        ReportMode,
        ExpMode,
        Distinct,
        FirstMode
    }
}
