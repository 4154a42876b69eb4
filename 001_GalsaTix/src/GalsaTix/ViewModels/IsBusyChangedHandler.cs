/*
 * Delegate signature for callbacks that receive a boolean busy state.
 */
namespace GalsaTix.ViewModels {
    public delegate void IsBusyChangedHandler(bool state);
}
