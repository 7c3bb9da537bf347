/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
namespace Valdano.WusbLite
{
    public delegate void AnonymousDelegate();
}
