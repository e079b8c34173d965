/*
 * Exposes a server name, a timeout, a ManualResetEvent and a DateTime result, and BeginSync takes
 * an object state in the WaitCallback shape.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace App
{
    interface ITimeSync
    {
        String TimeServer { get; }
        int Timeout { get; }
        ManualResetEvent DoneEvent { get; }
        DateTime DateTimeResult { get; }

        void BeginSync ( object state );
    }
}
