using System;

namespace Valnetra.Test
{
    public class TestMethodAttribute : Attribute
    {
        /// <summary>
        /// The run order: tests run in ascending Val.
        /// </summary>
        public int Val { get; set; }
    }
}
