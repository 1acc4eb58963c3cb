using System.Collections.Generic;

namespace Valnetra.Test
{
    public class TestBase
    {
        /// <summary>
        /// Every command-line option, set by the driver before the class is initialized.
        /// </summary>
        public Dictionary<string, string> CmdlineArgs { get; set; }
    }
}
