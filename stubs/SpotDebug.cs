/*
 * Stand-in for the NETMF Microsoft.SPOT.Debug class (the board's debug output), for running the
 * code off the device: Print goes to standard output.
 */
namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            System.Console.WriteLine(text);
        }

        public static void EnableGCMessages(bool enable)
        {
        }
    }
}
