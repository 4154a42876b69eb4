/*
 * Delegate signature for callbacks that receive a dialog's boolean result.
 */
namespace GalsaTix.ViewModels {
    public delegate void DialogResultHandler(bool dialogResult);
}
