/*
 * Six value formats, numbered 0 to 5 implicitly starting from Raw.
 */
using System;

namespace App
{
    enum ValueFormat
    {
        Raw,
        Integer,
        String,
        Date14,
        Date16,
        Date13,
    }
}
