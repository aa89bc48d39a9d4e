/*
 * Outcome that a dialog window reports back: nothing yet, success, or failure.
 */
namespace TorveBex.Helpers.Enums
{
    public enum DialogResult
    {
        None,
        Ok,
        Error
    }
}
