/*
 * Internal callback type that delivers one RemoteScriptMessage to its handler.
 */
namespace Valdano.Utility.Script.Remote
{
    internal delegate void ScriptMessageRecieved(RemoteScriptMessage msg);
}
