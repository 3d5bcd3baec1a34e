/*
 * Debug output hooks whose calls the compiler drops unless the DEBUG symbol is defined.
 */
using System.Diagnostics;

public static class Debugger
{
    public static bool Verbose = false;

    [Conditional("DEBUG")]
    public static void Print(string text)
    { }

    [Conditional("DEBUG")]
    public static void VerbosePrint(string text)
    {
        if (Verbose)
        {

        }
    }
}
