using System;

namespace ZugAPIExample
{
    /// <summary>
    /// Does a test script's part: ZugAPIExample.exe name value, run under the ZUG harness.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var oZugApi = new ZugAPI.ZugAPI();
            oZugApi.SetContextVar(args[0], args[1]);
            Console.WriteLine(args[0] + " = " + oZugApi.GetContextVar(args[0]));
            oZugApi.Log("info", "set " + args[0]);
        }
    }
}
