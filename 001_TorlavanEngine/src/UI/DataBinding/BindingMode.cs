/*
 * Declares the two binding modes, OneWay and TwoWay, used by the data-binding types.
 */
namespace Torlavan.Engine.UI.DataBinding;

public enum BindingMode
{
    OneWay,
    TwoWay
}
