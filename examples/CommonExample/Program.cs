using System;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Email;

namespace CommonExample
{
    /// <summary>
    /// Prints each argument with its masked card track form and whether it is a valid e-mail address.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                Console.WriteLine("{0}\tmasked: {1}\temail: {2}", arg, CardUtils.MaskCardTrack(arg), EmailUtils.IsValid(arg));
            }
        }
    }
}
