/*
 * Callback type that carries one untyped event object to its subscribers.
 */
namespace Valdano.Utility.Script
{
    public delegate void IScriptDriverMonitorEventDelegate(object eventObject);
}
