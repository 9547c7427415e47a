/*
 * Signature for writing text in a console color, which defaults to white.
 */
using System;
using System.Collections.Concurrent;

namespace de.fenletec.RFIDTaster
{
    public delegate void WriteOutputDelegate(string text, ConsoleColor color = ConsoleColor.White);
}
