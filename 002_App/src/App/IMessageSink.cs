/*
 * Generic interface for a sink that takes one TMessage per Deliver call.
 */
using System.Net.Sockets;

namespace App
{
    interface IMessageSink<TMessage>
    {
        void Deliver ( TMessage message );
    }
}
