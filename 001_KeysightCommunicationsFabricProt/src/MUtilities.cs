/*
 * Pre-hashes a password by handing it to one AuthScram instance, created on the first call and
 * kept in a static field for later calls.
 */
using System.Text.RegularExpressions;

namespace Keysight.CommunicationsFabric.Protocol
{
    public static class MUtilities
    {
        public static string PreHashPassword(string password)
        {
            if (scram == null)
                scram = new AuthScram();
            return scram.PreHashPassword(password);
        }

        #region Regular expressions for parsing message dump strings
        /// <summary>
        /// Captures the word after the first equals sign, before a bracket, and the digits ending
        /// the line.
        /// </summary>
        static Regex arrSpecRE = new Regex(@"^... \w+\=(\w+)\[.+\=(\d+)$", RegexOptions.CultureInvariant);
        #endregion

        static AuthScram scram = null;
    }
}
