/*
 * Declares two callback delegates: one receives an exception, the other takes no arguments.
 */
using System;

namespace App
{
    internal delegate void ErrorCallback(Exception ex);

    internal delegate void ActionCallback();
}
