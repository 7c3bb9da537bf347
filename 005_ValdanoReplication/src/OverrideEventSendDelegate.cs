/*
 * Defines a public callback type that receives any delegate along with an object argument array.
 */
using System;

namespace Valdano.Replication
{
	public delegate void OverrideEventSendDelegate(Delegate del, object[] args);
}
